namespace SyleZo.Core.RateLimiting.Configuration;

/// <summary>
/// 分布式限流回退策略
/// </summary>
public enum DistributedRateLimitFallback
{
    /// <summary>
    /// 允许请求（返回Allow结果）
    /// </summary>
    Allow,

    /// <summary>
    /// 拒绝请求（返回Reject结果）
    /// </summary>
    Reject,

    /// <summary>
    /// 抛出异常
    /// </summary>
    Throw
}
