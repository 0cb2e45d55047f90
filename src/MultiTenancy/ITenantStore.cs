namespace SyleZo.Core.MultiTenancy;

/// <summary>
/// 租户信息存储接口
/// </summary>
public interface ITenantStore
{
    /// <summary>
    /// 根据租户 ID 获取租户信息
    /// </summary>
    Task<TenantInfo?> GetByIdAsync(string tenantId);

    /// <summary>
    /// 根据租户编码获取租户信息
    /// </summary>
    Task<TenantInfo?> GetByCodeAsync(string code);

    /// <summary>
    /// 检查租户是否激活
    /// </summary>
    Task<bool> IsActiveAsync(string tenantId);
}
