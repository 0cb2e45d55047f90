/*
 * Collects cache hit, miss and error counts and latency figures, using atomic operations so many
 * threads can record at once. Each hit or miss adds its latency to a running total, which is
 * averaged on read, and to an exponential moving average kept under a lock. Errors only raise
 * their own count. Snapshots read each value separately, and Reset zeroes every counter and the
 * average.
 */
namespace SyleZo.Core.Caching.Metrics;

using SyleZo.Core.DependencyInjection.Interfaces;

/// <summary>
/// 缓存指标收集器实现
/// </summary>
internal sealed class CacheMetrics : ICacheMetrics, ISingleton, IPrivateDependency
{
    private long _hitCount;
    private long _missCount;
    private long _errorCount;
    /// <summary>
    /// Sum of recorded latencies in ticks. AverageLatency divides it by _operationCount.
    /// </summary>
    private long _totalLatencyTicks;
    private long _operationCount;

    // EMA (指数移动平均) 相关字段
    private const double Alpha = 0.1; // EMA 衰减系数，值越小收敛越慢，越平滑 (0.0-1.0)
    /// <summary>
    /// Starts at 0, so early samples pull it up gradually: a first sample of 20 ms gives 2 ms.
    /// </summary>
    private double _emaLatencyMs;
    private readonly object _emaLock = new();

    /// <summary>
    /// 命中次数
    /// </summary>
    public long HitCount => Volatile.Read(in _hitCount);

    /// <summary>
    /// 未命中次数
    /// </summary>
    public long MissCount => Volatile.Read(in _missCount);

    /// <summary>
    /// 命中率
    /// </summary>
    public double HitRate
    {
        get
        {
            var total = TotalOperations;
            // Errors are not part of the total. With no hits or misses the rate is 0, which avoids
            // a division by zero.
            return total > 0 ? (double)HitCount / total : 0;
        }
    }

    /// <summary>
    /// 总操作数
    /// </summary>
    public long TotalOperations => Volatile.Read(in _hitCount) + Volatile.Read(in _missCount);

    /// <summary>
    /// 平均延迟
    /// </summary>
    public TimeSpan AverageLatency
    {
        get
        {
            var count = Volatile.Read(in _operationCount);
            if (count == 0)
                return TimeSpan.Zero;
            // Integer division truncates to whole ticks: 10 ticks over 3 operations give 3.
            var ticks = Volatile.Read(in _totalLatencyTicks) / count;
            return TimeSpan.FromTicks(ticks);
        }
    }

    /// <summary>
    /// 错误次数
    /// </summary>
    public long ErrorCount => Volatile.Read(in _errorCount);

    /// <summary>
    /// 记录命中
    /// </summary>
    public void RecordHit(TimeSpan latency)
    {
        Interlocked.Increment(ref _hitCount);
        RecordLatency(latency);
    }

    /// <summary>
    /// 记录未命中
    /// </summary>
    public void RecordMiss(TimeSpan latency)
    {
        Interlocked.Increment(ref _missCount);
        RecordLatency(latency);
    }

    /// <summary>
    /// 记录错误
    /// </summary>
    public void RecordError()
    {
        Interlocked.Increment(ref _errorCount);
    }

    /// <summary>
    /// 重置指标
    /// </summary>
    public void Reset()
    {
        Interlocked.Exchange(ref _hitCount, 0);
        Interlocked.Exchange(ref _missCount, 0);
        Interlocked.Exchange(ref _errorCount, 0);
        Interlocked.Exchange(ref _totalLatencyTicks, 0);
        Interlocked.Exchange(ref _operationCount, 0);

        // The double is updated in several steps, so reads and writes share this lock instead of
        // using Interlocked.
        lock (_emaLock)
        {
            _emaLatencyMs = 0;
        }
    }

    /// <summary>
    /// 获取指标快照
    /// </summary>
    public CacheMetricsSnapshot GetSnapshot()
    {
        return new CacheMetricsSnapshot
        {
            HitCount = HitCount,
            MissCount = MissCount,
            HitRate = HitRate,
            TotalOperations = TotalOperations,
            AverageLatency = AverageLatency,
            EmaLatencyMs = GetEmaLatencyMs(),
            ErrorCount = ErrorCount,
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// 获取 EMA 平滑后的延迟
    /// </summary>
    public double GetEmaLatencyMs()
    {
        lock (_emaLock)
        {
            return _emaLatencyMs;
        }
    }

    /// <summary>
    /// 记录延迟 - 支持大量并发调用
    /// </summary>
    private void RecordLatency(TimeSpan latency)
    {
        Interlocked.Add(ref _totalLatencyTicks, latency.Ticks);
        Interlocked.Increment(ref _operationCount);

        // 更新 EMA 延迟 (Exponential Moving Average)
        lock (_emaLock)
        {
            // With Alpha 0.1, an average of 10 ms and a new 20 ms sample give 0.1 × 20 + 0.9 × 10
            // = 11 ms.
            var latencyMs = latency.TotalMilliseconds;
            // EMA 公式: EMA_new = (α * currentValue) + ((1 - α) * EMA_old)
            _emaLatencyMs = (Alpha * latencyMs) + ((1 - Alpha) * _emaLatencyMs);
        }
    }

    /// <summary>
    /// 开始计时
    /// </summary>
    public CacheTimer StartTimer()
    {
        return new CacheTimer(this);
    }

    /// <summary>
    /// 开始计时 (接口实现)
    /// </summary>
    ICacheTimer ICacheMetrics.StartTimer() => StartTimer();
}
