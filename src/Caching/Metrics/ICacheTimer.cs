namespace SyleZo.Core.Caching.Metrics;

/// <summary>
/// 缓存操作计时器接口（用于内部延迟追踪）
/// </summary>
public interface ICacheTimer : IDisposable
{
    /// <summary>
    /// 标记为命中
    /// </summary>
    void MarkHit();

    /// <summary>
    /// 标记为未命中
    /// </summary>
    void MarkMiss();

    /// <summary>
    /// 标记为错误
    /// </summary>
    void MarkError();

    /// <summary>
    /// 获取已经过的时间
    /// </summary>
    TimeSpan Elapsed { get; }
}
