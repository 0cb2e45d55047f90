using System.ComponentModel.DataAnnotations;
using System.Threading.RateLimiting;

namespace SyleZo.Core.RateLimiting;

/// <summary>
/// 限流策略定义。
/// </summary>
public class RateLimitPolicy
{
    /// <summary>许可数量（必填，必须大于 0）</summary>
    [Range(1, int.MaxValue, ErrorMessage = "许可数量必须大于 0")]
    public int PermitLimit { get; set; } = DefaultPermitLimit;

    /// <summary>时间窗口（单位：秒）</summary>
    [Range(1, 3600, ErrorMessage = "时间窗口必须在 1-3600 秒之间")]
    public int WindowSeconds { get; set; } = DefaultWindowSeconds;

    /// <summary>分段数</summary>
    [Range(1, 60, ErrorMessage = "分段数必须在 1-60 之间")]
    public int SegmentsPerWindow { get; set; } = 4;

    /// <summary>队列限制</summary>
    [Range(0, int.MaxValue, ErrorMessage = "队列限制不能为负数")]
    public int QueueLimit { get; set; } = DefaultQueueLimit;

    /// <summary>队列处理顺序</summary>
    public QueueProcessingOrder QueueProcessingOrder { get; set; } = QueueProcessingOrder.OldestFirst;

    /// <summary>
    /// 转换为滑动窗口选项。
    /// </summary>
    public SlidingWindowRateLimiterOptions ToSlidingWindowOptions() => new()
    {
        PermitLimit = PermitLimit,
        Window = TimeSpan.FromSeconds(WindowSeconds),
        SegmentsPerWindow = SegmentsPerWindow,
        QueueLimit = QueueLimit,
        QueueProcessingOrder = QueueProcessingOrder
    };

    /// <summary>
    /// 预定义的全局限流策略。
    /// </summary>
    public static RateLimitPolicy Global() => new RateLimitPolicy
    {
        PermitLimit = 1000
    };

    /// <summary>
    /// 预定义的 IP 限流策略。
    /// </summary>
    public static RateLimitPolicy ByIp() => new RateLimitPolicy
    {
        PermitLimit = DefaultPermitLimit
    };

    /// <summary>
    /// 预定义的用户限流策略。
    /// </summary>
    public static RateLimitPolicy ByUser() => new RateLimitPolicy
    {
        PermitLimit = 200
    };

    /// <summary>
    /// 预定义的严格策略（敏感操作）。
    /// </summary>
    public static RateLimitPolicy Strict() => new RateLimitPolicy
    {
        PermitLimit = 5,
        WindowSeconds = DefaultWindowSeconds,
        QueueLimit = 0
    };

    /// <summary>
    /// 预定义的宽松策略（内部服务）。
    /// </summary>
    public static RateLimitPolicy Relaxed() => new RateLimitPolicy
    {
        PermitLimit = 1000,
        WindowSeconds = DefaultWindowSeconds,
        QueueLimit = DefaultPermitLimit
    };

    // 常量定义
    /// <summary>默认许可数量</summary>
    public const int DefaultPermitLimit = 100;
    /// <summary>默认窗口时间（秒）</summary>
    public const int DefaultWindowSeconds = 60;
    /// <summary>默认队列限制</summary>
    public const int DefaultQueueLimit = 0;
}
