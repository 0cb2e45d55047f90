namespace SyleZo.Core.RateLimiting;

/// <summary>
/// 禁用限流属性，标记在 Controller 或 Action 上禁用限流。
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class DisableRateLimitingAttribute : Attribute
{
}
