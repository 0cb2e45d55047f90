/*
 * Carries a policy name that the partition selector in RateLimitingExtensions maps to a configured
 * policy; with no argument it selects the per-user policy.
 */
namespace SyleZo.Core.RateLimiting;

/// <summary>
/// 限流属性，标记在 Controller 或 Action 上应用特定限流策略。
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class RateLimitAttribute : Attribute
{
    public string Policy { get; }

    public RateLimitAttribute(string policy = "by-user")
    {
        if (string.IsNullOrWhiteSpace(policy))
            throw new ArgumentException("策略名称不能为空", nameof(policy));

        Policy = policy;
    }
}
