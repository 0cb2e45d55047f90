namespace SyleZo.Core.MultiTenancy;

/// <summary>
/// 租户上下文接口
/// </summary>
/// <remarks>
/// 用于在请求处理过程中保存当前租户信息，支持 AsyncLocal 跨异步传播。
/// </remarks>
public interface ITenantContext
{
    /// <summary>
    /// 当前租户 ID
    /// </summary>
    string? TenantId { get; }

    /// <summary>
    /// 当前租户名称
    /// </summary>
    string? TenantName { get; }

    /// <summary>
    /// 是否为宿主模式（平台级管理，不属于任何具体租户）
    /// </summary>
    bool IsHost { get; }

    /// <summary>
    /// 租户是否已解析
    /// </summary>
    bool IsResolved { get; }

    /// <summary>
    /// 租户数据库连接字符串
    /// </summary>
    string? ConnectionString { get; }

    /// <summary>
    /// 当前租户完整信息
    /// </summary>
    TenantInfo? CurrentTenant { get; }

    /// <summary>
    /// 设置当前租户
    /// </summary>
    void SetTenant(TenantInfo tenant);

    /// <summary>
    /// 设置当前租户（简化版本）
    /// </summary>
    void SetTenant(string tenantId, string? tenantName = null, string? connectionString = null);

    /// <summary>
    /// 清除当前租户
    /// </summary>
    void Clear();

    /// <summary>
    /// 切换租户（临时切换，返回的 IDisposable 用于恢复）
    /// </summary>
    IDisposable ChangeTenant(string tenantId);
}
