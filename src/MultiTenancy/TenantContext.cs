/*
 * Exposes the tenant held in TenantAccessor's async-local slot through ITenantContext. Every
 * property reads that slot when it is called, and SetTenant, Clear and ChangeTenant write to it.
 * Because the slot is static, all instances in the same async flow see one tenant. ChangeTenant
 * saves the current tenant and returns a scope that puts it back when disposed.
 */
namespace SyleZo.Core.MultiTenancy;

/// <summary>
/// 租户上下文实现
/// </summary>
sealed class TenantContext : ITenantContext
{
    public string? TenantId => TenantAccessor.Current?.Id.ToString();

    public string? TenantName => TenantAccessor.Current?.Name;

    public bool IsHost => TenantAccessor.Current is null;

    public bool IsResolved => TenantAccessor.Current is not null;

    public string? ConnectionString => TenantAccessor.Current?.ConnectionString;

    /// <summary>
    /// 当前租户信息
    /// </summary>
    public TenantInfo? CurrentTenant => TenantAccessor.Current;

    public void SetTenant(TenantInfo? tenant)
    {
        TenantAccessor.Current = tenant;
    }

    public void SetTenant(string? tenantId, string? tenantName = null, string? connectionString = null)
    {
        // A null or blank id means Host mode, so the slot is cleared instead of throwing.
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            TenantAccessor.Current = null;
            return;
        }
        // Only Guid ids are accepted; "tenant1" throws here before the slot is touched. When no
        // name is given, the name falls back to the id text.
        if (!Guid.TryParse(tenantId, out var tenantGuid))
        {
            throw new ArgumentException($"无效的租户ID格式: {tenantId}", nameof(tenantId));
        }

        TenantAccessor.Current = new TenantInfo
        {
            Id = tenantGuid,
            Name = tenantName ?? tenantId,
            ConnectionString = connectionString
        };
    }

    public void Clear()
    {
        TenantAccessor.Current = null;
    }

    /// <summary>
    /// 临时切换到指定租户（用于 Host 管理已有租户数据）
    /// </summary>
    /// <remarks>
    /// 使用 `using` 语句确保租户作用域正确释放，无论是否发生异常都会恢复到原始租户上下文
    /// 适用于 Host 管理已有租户数据的场景，例如管理员切换到指定租户查看或修改租户数据
    /// </remarks>
    public IDisposable ChangeTenant(string tenantId)
    {
        // The current tenant is captured before switching, so disposal can restore it. If
        // SetTenant throws on a non-Guid id, no scope is returned and the tenant stays unchanged.
        var previousTenant = TenantAccessor.Current;

        // 直接切换到指定租户
        SetTenant(tenantId);

        return new TenantScope(previousTenant);
    }

    /// <summary>
    /// 租户作用域
    /// </summary>
    sealed class TenantScope(TenantInfo? previous) : IDisposable
    {
        public void Dispose()
        {
            // Restores the tenant, possibly null, that was current when this scope was made,
            // whatever was set inside it. Nested scopes must be disposed in reverse order, or an
            // outer tenant is restored too early.
            TenantAccessor.Current = previous;
        }
    }
}
