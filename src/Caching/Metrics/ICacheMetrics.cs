namespace SyleZo.Core.Caching.Metrics;

/// <summary>
/// 缓存指标收集器接口
/// </summary>
public interface ICacheMetrics
{
    /// <summary>
    /// 命中次数
    /// </summary>
    long HitCount { get; }

    /// <summary>
    /// 未命中次数
    /// </summary>
    long MissCount { get; }

    /// <summary>
    /// 命中率 (0-1)
    /// </summary>
    double HitRate { get; }

    /// <summary>
    /// 总请求数
    /// </summary>
    long TotalOperations { get; }

    /// <summary>
    /// 平均延迟
    /// </summary>
    TimeSpan AverageLatency { get; }

    /// <summary>
    /// 错误次数
    /// </summary>
    long ErrorCount { get; }

    /// <summary>
    /// 记录命中（携带延迟）
    /// </summary>
    void RecordHit(TimeSpan latency);

    /// <summary>
    /// 记录未命中（携带延迟）
    /// </summary>
    void RecordMiss(TimeSpan latency);

    /// <summary>
    /// 记录错误
    /// </summary>
    void RecordError();

    /// <summary>
    /// 重置指标
    /// </summary>
    void Reset();

    /// <summary>
    /// 获取指标快照
    /// </summary>
    CacheMetricsSnapshot GetSnapshot();

    /// <summary>
    /// 获取当前 EMA 延迟值（Exponential Moving Average，毫秒）
    /// </summary>
    double GetEmaLatencyMs();

    /// <summary>
    /// 启动计时器（用于测量操作延迟）
    /// </summary>
    ICacheTimer StartTimer();
}
