/*
 * Sends cache-key invalidations between instances over one Redis pub/sub channel and passes
 * messages from other instances to registered handlers. Each publisher tags its messages with a
 * random 8-character id, and its subscribers drop messages carrying that id, so a publisher never
 * reacts to its own events. Both sides use CacheEventArgs serialized as JSON with
 * JsonDefaults.Cache. Publish failures are logged and swallowed. Disposing unsubscribes the
 * channel once, and later calls do nothing.
 */
using SyleZo.Core.Caching;
using SyleZo.Core.Caching.Events;
using StackExchange.Redis;
using SyleZo.Core.Serialization;
using System.Text.Json;
using SyleZo.Core.DependencyInjection.Interfaces;
using SyleZo.Core.Logging;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Caching.Events;

/// <summary>
/// Redis 缓存事件发布者实现
/// <para>通过 Redis Pub/Sub 发布和订阅缓存失效事件</para>
/// <para>支持分布式环境下的多实例缓存同步</para>
/// </summary>
internal sealed class RedisCacheEventPublisher : ICacheEventPublisher, ISingleton
{
    private readonly IConnectionMultiplexer _connection;
    private readonly ISubscriber _subscriber;
    private readonly string _instanceId;
    private readonly string _channelPrefix;
    private bool _disposed;

        private const string InvalidationChannel = "cache:invalidation";

    /// <summary>
    /// 创建新的 Redis 缓存事件发布者
    /// </summary>
    /// <param name="connection">Redis 连接复用器</param>
    /// <param name="channelPrefix">频道前缀</param>
    public RedisCacheEventPublisher(IConnectionMultiplexer connection, string channelPrefix = "sylezo")
    {
        _connection = Ensure.NotNull(connection, nameof(connection));
        _subscriber = connection.GetSubscriber();
        // Takes the first 8 hex characters of a fresh GUID; the "N" format has no dashes. The id
        // is unique per publisher object and is used only to filter out self-sent messages.
        _instanceId = Guid.NewGuid().ToString("N")[..8];
        // Only instances sharing a prefix see each other's events. For example, "sylezo" gives the
        // channel "sylezo:cache:invalidation".
        _channelPrefix = channelPrefix;
        
        Log.Debug("[CacheEventPublisher] 已初始化, 实例ID: {InstanceId}", _instanceId);
    }

        /// <summary>
    /// 获取完整的频道名称
    /// </summary>
    private RedisChannel GetChannel() => RedisChannel.Literal($"{_channelPrefix}:cache:invalidation");

    /// <inheritdoc />
    public async Task PublishInvalidationAsync(string key, CancellationToken cancellationToken = default)
    {
        // A null or empty key throws before anything is sent.
        Ensure.NotNullOrEmpty(key, nameof(key));

        var eventArgs = new CacheEventArgs
        {
            Key = key,
            EventType = CacheEventType.Invalidation,
            SourceInstanceId = _instanceId
        };

        var message = JsonSerializer.Serialize(eventArgs, JsonDefaults.Cache);

        try
        {
            // Failures are caught so a Redis outage does not fail the caller that invalidated. The
            // event is lost and not retried.
            await _subscriber.PublishAsync(GetChannel(), message);
            Log.Debug("[CacheEventPublisher] 发布失效事件: {Key}", key);
        }
        catch (Exception ex)
        {
            Log.Warning("[CacheEventPublisher] 发布失效事件失败（Redis 可能断连），降级跳过: {Key}, {Error}", key, ex.Message);
        }
    }

        /// <inheritdoc />
    public async Task PublishInvalidationManyAsync(IEnumerable<string> keys, CancellationToken cancellationToken = default)
    {
        Ensure.NotNull(keys, nameof(keys));

        // Materialized once, so the caller's sequence is enumerated only a single time for both
        // the count and the publishing.
        var keyList = keys.ToList();
        if (keyList.Count == 0)
        {
            return;
        }

        // Publishes one message per key concurrently. Each call swallows its own Redis errors, so
        // WhenAll only faults on a null or empty key. The logged count is keys attempted, not keys
        // delivered.
        await Task.WhenAll(keyList.Select(key => PublishInvalidationAsync(key, cancellationToken)));

        Log.Debug("[CacheEventPublisher] 批量发布失效事件: {Count} 个", keyList.Count);
    }

        /// <inheritdoc />
    public async Task SubscribeInvalidationAsync(Action<CacheEventArgs> handler, CancellationToken cancellationToken = default)
    {
        Ensure.NotNull(handler, nameof(handler));

        await _subscriber.SubscribeAsync(GetChannel(), (channel, message) =>
        {
            try
            {
                // Casting the RedisValue gives the raw JSON. A malformed payload throws
                // JsonException and is logged as a warning.
                var eventArgs = JsonSerializer.Deserialize<CacheEventArgs>((string)message!, JsonDefaults.Cache);
                // Skips a null result and events from this same publisher.
                if (eventArgs != null && eventArgs.SourceInstanceId != _instanceId)
                {
                    handler(eventArgs);
                    Log.Debug("[CacheEventPublisher] 收到失效事件: {Key}", eventArgs.Key);
                }
            }
            catch (JsonException ex)
            {
                Log.Warning("[CacheEventPublisher] 解析事件失败: {Error}", ex.Message);
            }
            catch (Exception ex)
            {
                // Handler exceptions are caught here so they never escape into the subscriber
                // callback.
                Log.Error("[CacheEventPublisher] 处理事件失败: {Error}", ex.Message);
            }
        });

        Log.Information("[CacheEventPublisher] 已订阅失效事件");
    }

        /// <inheritdoc />
    public async Task SubscribeInvalidationAsync(Func<CacheEventArgs, Task> handler, CancellationToken cancellationToken = default)
    {
        Ensure.NotNull(handler, nameof(handler));

        // The callback is an Action, so this async lambda runs as async void. The try/catch inside
        // is what keeps exceptions from an awaited handler from escaping.
        await _subscriber.SubscribeAsync(GetChannel(), async (channel, message) =>
        {
            try
            {
                var eventArgs = JsonSerializer.Deserialize<CacheEventArgs>((string)message!, JsonDefaults.Cache);
                if (eventArgs != null && eventArgs.SourceInstanceId != _instanceId)
                {
                    await handler(eventArgs);
                    Log.Debug("[CacheEventPublisher] 收到失效事件（异步）: {Key}", eventArgs.Key);
                }
            }
            catch (JsonException ex)
            {
                Log.Warning("[CacheEventPublisher] 解析事件失败: {Error}", ex.Message);
            }
            catch (Exception ex)
            {
                Log.Error("[CacheEventPublisher] 处理事件失败: {Error}", ex.Message);
            }
        });

        Log.Information("[CacheEventPublisher] 已订阅失效事件（异步）");
    }

        /// <inheritdoc />
    public void Dispose()
    {
        // The flag makes repeated Dispose or DisposeAsync calls no-ops.
        if (!_disposed)
        {
            // This unsubscribes this subscriber from the channel, which covers handlers added by
            // either Subscribe overload.
            _subscriber.Unsubscribe(GetChannel());
            _disposed = true;
            Log.Debug("[CacheEventPublisher] 已释放");
        }
    }

        /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            await _subscriber.UnsubscribeAsync(GetChannel());
            _disposed = true;
            Log.Debug("[CacheEventPublisher] 已异步释放");
        }
    }
}
