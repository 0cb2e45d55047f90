namespace SyleZo.Core.Auth;

/// <summary>
/// 应用信息（App Token 中携带的调用方信息）
/// </summary>
public class AppInfo
{
    /// <summary>
    /// 应用 ID
    /// </summary>
    public string AppId { get; set; } = string.Empty;

    /// <summary>
    /// 应用名称
    /// </summary>
    public string? AppName { get; set; }

    /// <summary>
    /// 应用类型
    /// </summary>
    public string? AppType { get; set; }

    /// <summary>
    /// 租户 ID
    /// </summary>
    public string? TenantId { get; set; }

    /// <summary>
    /// 授权范围
    /// </summary>
    public string[]? Scopes { get; set; }

    /// <summary>
    /// IP 白名单（为空表示不限制）
    /// </summary>
    public string[]? AllowedIps { get; set; }

    /// <summary>
    /// 限流值（0 表示不限制）
    /// </summary>
    public int RateLimit { get; set; }

    /// <summary>
    /// 判断 IP 是否在白名单中
    /// </summary>
    public bool IsIpAllowed(string ip) =>
        AllowedIps is not { Length: > 0 } || AllowedIps.Any(x => string.Equals(x.Trim(), ip, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 是否拥有指定范围
    /// </summary>
    public bool HasScope(string scope) =>
        Scopes?.Any(x => string.Equals(x, scope, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// 是否拥有任一范围
    /// </summary>
    public bool HasAnyScope(params string[] scopes) => scopes.Any(HasScope);
}
