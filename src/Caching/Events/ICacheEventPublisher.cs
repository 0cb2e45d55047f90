using StackExchange.Redis;

namespace SyleZo.Core.Caching.Events;

/// <summary>
/// 缓存事件发布器
/// 分布式缓存失效事件发布/订阅
/// </summary>
public interface ICacheEventPublisher
{
    /// <summary>
    /// 发布失效事件
    /// </summary>
    Task PublishInvalidationAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 发布批量失效事件
    /// </summary>
    Task PublishInvalidationManyAsync(IEnumerable<string> keys, CancellationToken cancellationToken = default);

    /// <summary>
    /// 订阅失效事件
    /// </summary>
    Task SubscribeInvalidationAsync(Action<CacheEventArgs> handler, CancellationToken cancellationToken = default);

    /// <summary>
    /// 订阅失效事件（异步处理器）
    /// </summary>
    Task SubscribeInvalidationAsync(Func<CacheEventArgs, Task> handler, CancellationToken cancellationToken = default);
}

/// <summary>
/// 缓存事件参数
/// </summary>
public class CacheEventArgs
{
    /// <summary>
    /// 事件类型
    /// </summary>
    public CacheEventType EventType { get; init; }

    /// <summary>
    /// 缓存键
    /// </summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>
    /// 发布者实例标识
    /// </summary>
    public string? SourceInstanceId { get; init; }

    /// <summary>
    /// 时间戳
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// 附加数据
    /// </summary>
    public string? Value { get; init; }

    /// <summary>
    /// 相关的标签（用于标签级联失效）
    /// </summary>
    public string[]? Tags { get; init; }
}

/// <summary>
/// 空缓存事件发布器（无 Redis 时的降级实现）
/// </summary>
internal class NullCacheEventPublisher : ICacheEventPublisher
{
    /// <summary>
    /// No-op implementation: publishing and subscribing all complete immediately and no handler is
    /// ever invoked.
    /// </summary>
    public Task PublishInvalidationAsync(string key, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public Task PublishInvalidationManyAsync(IEnumerable<string> keys, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public Task SubscribeInvalidationAsync(Action<CacheEventArgs> handler, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public Task SubscribeInvalidationAsync(Func<CacheEventArgs, Task> handler, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }
}
