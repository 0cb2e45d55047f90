namespace SyleZo.Core.RateLimiting;

/// <summary>
/// 限流策略常量。
/// </summary>
public static class RateLimitPolicies
{
    /// <summary>全局限流（保护整个系统）</summary>
    public const string Global = "global";

    /// <summary>IP 限流（限制单个 IP）</summary>
    public const string ByIp = "by-ip";

    /// <summary>用户限流（限制单个用户）</summary>
    public const string ByUser = "by-user";

    /// <summary>严格限流（敏感操作）</summary>
    public const string Strict = "strict";

    /// <summary>宽松限流（内部服务）</summary>
    public const string Relaxed = "relaxed";

    /// <summary>
    /// 获取所有策略名称。
    /// </summary>
    public static string[] GetAll() => new[] { Global, ByIp, ByUser, Strict, Relaxed };

    /// <summary>
    /// 验证策略名称是否有效。
    /// </summary>
    public static bool IsValid(string policyName) => policyName switch
    {
        Global or ByIp or ByUser or Strict or Relaxed => true,
        _ => false
    };
}
