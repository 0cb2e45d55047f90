namespace SyleZo.Core.RateLimiting;

/// <summary>
/// IP 限流属性，标记在 Controller 或 Action 上应用 IP 限流策略。
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class IpRateLimitAttribute : RateLimitAttribute
{
    /// <summary>
    /// This fixes the policy name to "by-ip", the same value as RateLimitPolicies.ByIp.
    /// </summary>
    public IpRateLimitAttribute()
        : base("by-ip")
    {
    }
}
