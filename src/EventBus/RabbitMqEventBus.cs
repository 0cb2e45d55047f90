/*
 * Publishes integration events to one RabbitMQ exchange as UTF-8 JSON, using the event type's full
 * name as the routing key. The constructor opens one connection and one publish channel and blocks
 * until both exist. Every publish on that channel goes through _publishLock, and the exchange is
 * declared lazily, at most once, under that lock. A single event is retried with exponential
 * backoff, while a batch is sent in one pass with no retry. The consumer hosted service reuses the
 * connection for its own channel and reads the options through the internal members.
 */
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using SyleZo.Core.Serialization;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;
using System.Text;

namespace SyleZo.Core.EventBus;

/// <summary>
/// RabbitMQ 事件总线实现
/// </summary>
internal sealed class RabbitMqEventBus : IEventBus, IAsyncDisposable
{
    /// <summary>
    /// Read by both the publish path and the consumer service, so the exchange and queue settings
    /// come from one place.
    /// </summary>
    private readonly EventBusOptions _options;
    /// <summary>
    /// Owned by this instance and disposed in DisposeAsync; consume channels created from it belong
    /// to their callers.
    /// </summary>
    private readonly IConnection _connection;
    /// <summary>
    /// The single publish channel; it is only used while _publishLock is held.
    /// </summary>
    private readonly IChannel _channel;
    /// <summary>
    /// Read and written only while _publishLock is held, so the declaration runs at most once per
    /// instance.
    /// </summary>
    private bool _exchangeDeclared;
    // RabbitMQ IChannel 非线程安全，_publishLock 串行化该 channel 上的发布操作
    private readonly SemaphoreSlim _publishLock = new(1, 1);

    /// <summary>
    /// Blocks the calling thread until the connection and channel are open. With automatic recovery
    /// on, the client tries to reconnect every 5 seconds after a network failure.
    /// </summary>
    public RabbitMqEventBus(IOptions<EventBusOptions> options)
    {
        // A null options wrapper or a null Value both end here before any connection attempt is
        // made.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));

        try
        {
            ConnectionFactory factory = new()
            {
                Uri = new Uri(_options.ConnectionString),
                AutomaticRecoveryEnabled = true,
                NetworkRecoveryInterval = TimeSpan.FromSeconds(5)
            };

            // Sync-over-async: GetResult waits for the task and rethrows its exception unwrapped,
            // so the catch below sees the real failure.
            _connection = factory.CreateConnectionAsync().GetAwaiter().GetResult();
            _channel = _connection.CreateChannelAsync().GetAwaiter().GetResult();

            Log.Information("[EventBus] RabbitMQ 连接已建立: {Connection}, Exchange: {Exchange}",
                factory.HostName,
                _options.ExchangeName);
        }
        catch (Exception ex)
        {
            // The helper is expected to throw the wrapped error. If it returns instead, the plain
            // throw rethrows the original exception, so the constructor never finishes with
            // unassigned fields.
            EventBusException.ThrowConnectionFailed(_options.ConnectionString, ex);
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task PublishAsync<TEvent>(TEvent @event, CancellationToken cancellationToken = default)
        where TEvent : class, IIntegrationEvent
    {
        ArgumentNullException.ThrowIfNull(@event);

        // The consumer resolves the .NET type from this same key, so the publisher and consumer
        // must agree on FullName, with Name used only when FullName is null.
        string routingKey = typeof(TEvent).FullName ?? typeof(TEvent).Name;
        byte[] body = Encoding.UTF8.GetBytes(JSON.Serialize(@event));

        // The event is serialized once here, so every retry attempt sends identical bytes and the
        // same MessageId.
        await PublishWithRetryAsync(routingKey, body, @event.EventId, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task PublishAsync<TEvent>(IEnumerable<TEvent> events, CancellationToken cancellationToken = default)
        where TEvent : class, IIntegrationEvent
    {
        ArgumentNullException.ThrowIfNull(events);

        // The sequence is materialized once, so the count check and the publish loop read the same
        // items and a lazy sequence is not run twice.
        IList<TEvent> eventList = events as IList<TEvent> ?? events.ToList();
        if (eventList.Count == 0)
        {
            throw new ArgumentException("事件集合不能为空", nameof(events));
        }

        string routingKey = typeof(TEvent).FullName ?? typeof(TEvent).Name;

        // The lock is held for the whole batch, so no other publish can interleave on the channel.
        // If one publish fails, earlier events stay published and the exception propagates after
        // the lock is released.
        await _publishLock.WaitAsync(cancellationToken);
        try
        {
            await EnsureExchangeDeclaredAsync(cancellationToken);

            foreach (TEvent item in eventList)
            {
                byte[] body = Encoding.UTF8.GetBytes(JSON.Serialize(item));
                // Each event gets its own properties, so each message carries its own EventId as
                // MessageId, which the consumer uses for duplicate detection.
                BasicProperties properties = new()
                {
                    MessageId = item.EventId,
                    ContentType = "application/json",
                    DeliveryMode = _options.EnablePersistence ? DeliveryModes.Persistent : DeliveryModes.Transient,
                    Timestamp = new AmqpTimestamp(DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                };

                await _channel.BasicPublishAsync(
                    exchange: _options.ExchangeName,
                    routingKey: routingKey,
                    mandatory: false,
                    basicProperties: properties,
                    body: body,
                    cancellationToken: cancellationToken);
            }

            Log.Debug("[EventBus] 批量发布 {Count} 条事件: {EventType}", eventList.Count, routingKey);
        }
        finally
        {
            _publishLock.Release();
        }
    }

    /// <summary>
    /// 带重试的发布逻辑
    /// </summary>
    private async Task PublishWithRetryAsync(string routingKey, byte[] body, string eventId, CancellationToken cancellationToken)
    {
        Exception? lastException = null;
        int attempt = 0;

        // Runs RetryCount + 1 attempts, numbered 0 to RetryCount. With RetryCount 3 and
        // RetryIntervalMs 1000, the waits are 1000, 2000 and 4000 ms, and the fourth failure ends
        // the loop.
        while (attempt <= _options.RetryCount)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // The lock is taken per attempt and released in the finally before the catch runs
                // its delay, so other publishers are not blocked during backoff.
                await _publishLock.WaitAsync(cancellationToken);
                try
                {
                    await EnsureExchangeDeclaredAsync(cancellationToken);

                    BasicProperties properties = new()
                    {
                        MessageId = eventId,
                        ContentType = "application/json",
                        DeliveryMode = _options.EnablePersistence ? DeliveryModes.Persistent : DeliveryModes.Transient,
                        Timestamp = new AmqpTimestamp(DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                    };

                    await _channel.BasicPublishAsync(
                        exchange: _options.ExchangeName,
                        routingKey: routingKey,
                        mandatory: false,
                        basicProperties: properties,
                        body: body,
                        cancellationToken: cancellationToken);

                    Log.Debug("[EventBus] 事件发布成功: {EventType}, EventId: {EventId}", routingKey, eventId);
                    return;
                }
                finally
                {
                    _publishLock.Release();
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastException = ex;
                // There is no wait after the final attempt; the loop simply ends.
                if (attempt < _options.RetryCount)
                {
                    // Exponential backoff, RetryIntervalMs × 2^attempt: with 500 ms, attempt 2
                    // waits 500 × 4 = 2000 ms.
                    TimeSpan delay = TimeSpan.FromMilliseconds(_options.RetryIntervalMs * Math.Pow(2, attempt));
                    Log.Warning("[EventBus] 发布失败 {Attempt}/{Max}, 等待 {Delay}ms 后重试: {Error}",
                        attempt + 1, _options.RetryCount + 1, delay.TotalMilliseconds, ex.Message);
                    await Task.Delay(delay, cancellationToken);
                }
            }

            attempt++;
        }

        // Reached only when every attempt failed: the last failure is wrapped.
        if (lastException is not null)
        {
            EventBusException.ThrowPublishFailed(routingKey, lastException);
        }
    }

    /// <summary>
    /// 确保交换机已声明（缓存声明结果，避免热路径上每次发布都重复声明）
    /// </summary>
    private async Task EnsureExchangeDeclaredAsync(CancellationToken cancellationToken)
    {
        // This check is not synchronized itself; callers must hold _publishLock, as both publish
        // paths do.
        if (_exchangeDeclared)
        {
            return;
        }

        // The arguments must match the consumer's declaration of the same exchange, since the
        // broker refuses to redeclare an existing exchange with different properties.
        await _channel.ExchangeDeclareAsync(
            exchange: _options.ExchangeName,
            type: _options.ExchangeType,
            durable: _options.EnablePersistence,
            autoDelete: false,
            arguments: null,
            passive: false,
            noWait: false,
            cancellationToken: cancellationToken);

        // Set only after a successful declare, so a failed declare leaves it false and the next
        // attempt tries again.
        _exchangeDeclared = true;
    }

    /// <summary>
    /// 获取底层 RabbitMQ Channel（供消费者使用）
    /// </summary>
    internal IChannel Channel => _channel;

    /// <summary>
    /// 获取消费者专用 Channel（与发布 Channel 分离，避免消费与发布互相阻塞）
    /// </summary>
    internal async Task<IChannel> CreateConsumeChannelAsync(CancellationToken cancellationToken = default)
    {
        // Returns a new channel on the shared connection on every call; the caller owns it and
        // must dispose it.
        return await _connection.CreateChannelAsync(cancellationToken: cancellationToken);
    }

    /// <summary>
    /// 获取配置选项（供消费者使用）
    /// </summary>
    internal EventBusOptions Options => _options;

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // The channel is closed before its connection. Each failure is swallowed, so the lock is
        // always disposed at the end.
        try
        {
            await _channel.DisposeAsync();
        }
        catch { /* 忽略关闭异常 */ }

        try
        {
            await _connection.DisposeAsync();
        }
        catch { /* 忽略关闭异常 */ }

        _publishLock.Dispose();
        Log.Debug("[EventBus] RabbitMQ 连接已释放");
    }
}
