using StackExchange.Redis;

namespace SyleZo.Core.Caching.Events;

/// <summary>
/// 缓存事件发布器接口（用于分布式缓存同步）
/// </summary>
/// <remarks>
/// 典型使用场景：
/// <code>
/// // 服务 A：用户服务
/// public class UserService
/// {
///     private readonly ICache _cache;
///     private readonly ICacheEventPublisher _eventPublisher;
///     
///     public async Task UpdateUserAsync(User user)
///     {
///         // 更新数据库
///         await _repository.UpdateAsync(user);
///         
///         // 失效缓存
///         await _cache.RemoveAsync($"user:{user.Id}");
///         
///         // 发布事件通知其他服务
///         await _eventPublisher.PublishInvalidationAsync($"user:{user.Id}");
///     }
/// }
/// 
/// // 服务 B：权限服务（订阅事件）
/// public class PermissionCacheHandler : IHostedService
/// {
///     private readonly ICache _cache;
///     private readonly ICacheEventPublisher _eventPublisher;
///     
///     public async Task StartAsync(CancellationToken ct)
///     {
///         await _eventPublisher.SubscribeInvalidationAsync(async args =>
///         {
///             // 失效本地缓存
///             await _cache.RemoveAsync(args.Key);
///         });
///     }
/// }
/// </code>
/// </remarks>
public interface ICacheEventPublisher
{
    /// <summary>
    /// 发布缓存失效事件
    /// </summary>
    /// <param name="key">失效的缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task PublishInvalidationAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 发布批量缓存失效事件
    /// </summary>
    /// <param name="keys">失效的缓存键列表</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task PublishInvalidationManyAsync(
        IEnumerable<string> keys,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 订阅缓存失效事件
    /// </summary>
    /// <param name="handler">事件处理器（同步）</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task SubscribeInvalidationAsync(
        Action<CacheEventArgs> handler,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 订阅缓存失效事件（异步）
    /// </summary>
    /// <param name="handler">事件处理器（异步）</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task SubscribeInvalidationAsync(
        Func<CacheEventArgs, Task> handler,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// 缓存事件类型
/// </summary>
public enum CacheEventType
{
    /// <summary>
    /// 缓存失效
    /// </summary>
    Invalidation = 0,

    /// <summary>
    /// 缓存更新
    /// </summary>
    Update = 1,

    /// <summary>
    /// 缓存删除
    /// </summary>
    Delete = 2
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
