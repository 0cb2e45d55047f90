namespace SyleZo.Core.Auth;

/// <summary>
/// 应用声明类型常量
/// </summary>
public static class AppClaimTypes
{
    /// <summary>
    /// 应用ID
    /// </summary>
    public const string AppId = "app_id";

    /// <summary>
    /// 应用名称
    /// </summary>
    public const string AppName = "app_name";

    /// <summary>
    /// 应用类型
    /// </summary>
    public const string AppType = "app_type";

    /// <summary>
    /// 租户ID
    /// </summary>
    public const string TenantId = "tenant_id";

    /// <summary>
    /// 权限范围
    /// </summary>
    public const string Scopes = "scopes";

    /// <summary>
    /// 允许的IP地址
    /// </summary>
    public const string AllowedIps = "allowed_ips";

    /// <summary>
    /// 频率限制
    /// </summary>
    public const string RateLimit = "rate_limit";
}
