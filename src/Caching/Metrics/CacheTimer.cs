/*
 * Measures one cache operation from construction to Dispose and records it in the metrics
 * collector as a hit, a miss or an error. Callers mark the outcome before disposing.
 */
namespace SyleZo.Core.Caching.Metrics;

using System.Diagnostics;
using SyleZo.Core.Exceptions;

/// <summary>
/// 缓存计时器 - 使用 IDisposable 自动记录
/// </summary>
internal sealed class CacheTimer : ICacheTimer
{
    private readonly ICacheMetrics _metrics;
    private readonly Stopwatch _stopwatch;
    private bool _recorded;
    private bool _isHit;
    private bool _isError;

    /// <summary>
    /// 兼容旧调用方 — 保留具体类型构造入口，内部转为接口调用。
    /// </summary>
    internal CacheTimer(CacheMetrics metrics) : this((ICacheMetrics)metrics) { }

    /// <summary>
    /// 构造计时器（接口入口）
    /// </summary>
    internal CacheTimer(ICacheMetrics metrics)
    {
        _metrics = Ensure.NotNull(metrics, nameof(metrics));
        _stopwatch = Stopwatch.StartNew();
    }

    /// <summary>
    /// 标记为命中
    /// </summary>
    public void MarkHit() => _isHit = true;

    /// <summary>
    /// 标记为未命中
    /// </summary>
    public void MarkMiss() => _isHit = false;

    /// <summary>
    /// 标记为错误
    /// </summary>
    public void MarkError() => _isError = true;

    /// <summary>
    /// 已用时间
    /// </summary>
    public TimeSpan Elapsed => _stopwatch.Elapsed;

    /// <summary>
    /// 释放并记录指标
    /// </summary>
    public void Dispose()
    {
        // Repeated Dispose calls record nothing further.
        if (_recorded) return;
        _recorded = true;

        _stopwatch.Stop();

        // An error mark wins over a hit mark, and an error records no latency. With no mark at
        // all, the operation counts as a miss.
        if (_isError)
        {
            _metrics.RecordError();
        }
        else if (_isHit)
        {
            _metrics.RecordHit(_stopwatch.Elapsed);
        }
        else
        {
            _metrics.RecordMiss(_stopwatch.Elapsed);
        }
    }
}
