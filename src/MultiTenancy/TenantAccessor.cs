namespace SyleZo.Core.MultiTenancy;

/// <summary>
/// 当前异步上下文中的租户访问器
/// </summary>
public static class TenantAccessor
{
    /// <summary>
    /// AsyncLocal flows a value set by a caller into the async calls it makes. A value set inside
    /// an awaited callee does not flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<TenantInfo?> _current = new();

    /// <summary>
    /// 当前租户信息
    /// </summary>
    internal static TenantInfo? Current
    {
        get => _current.Value;
        set => _current.Value = value;
    }

    /// <summary>
    /// 是否为 Host 模式（未设置租户）
    /// </summary>
    public static bool IsHost => _current.Value == null;

    /// <summary>
    /// 当前租户 ID
    /// </summary>
    public static Guid? TenantGuid => _current.Value?.Id;

    /// <summary>
    /// 获取当前租户 ID 的字符串形式
    /// </summary>
    /// <returns>租户 ID；Host 模式下返回 null</returns>
    public static string? GetCurrentTenantId()
    {
        return _current.Value?.Id.ToString();
    }
}
