namespace SyleZo.Core.Caching.Metrics;

/// <summary>
/// 缓存指标快照 - 不可变数据载体
/// </summary>
public class CacheMetricsSnapshot
{
    /// <summary>
    /// 命中次数
    /// </summary>
    public long HitCount { get; init; }

    /// <summary>
    /// 未命中次数
    /// </summary>
    public long MissCount { get; init; }

    /// <summary>
    /// 命中率
    /// </summary>
    public double HitRate { get; init; }

    /// <summary>
    /// 总操作数
    /// </summary>
    public long TotalOperations { get; init; }

    /// <summary>
    /// 平均延迟
    /// </summary>
    public TimeSpan AverageLatency { get; init; }

    /// <summary>
    /// EMA 平滑延迟 (毫秒)
    /// </summary>
    public double EmaLatencyMs { get; init; }

    /// <summary>
    /// 错误次数
    /// </summary>
    public long ErrorCount { get; init; }

    /// <summary>
    /// 快照时间
    /// </summary>
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// 空快照
    /// </summary>
    public static CacheMetricsSnapshot Empty => new()
    {
        Timestamp = DateTimeOffset.UtcNow
    };
}
