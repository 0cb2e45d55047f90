/*
 * Consumes this service's integration events from RabbitMQ. StartAsync must run first: it declares
 * the event exchange, an optional dead-letter exchange, a main queue and a hold queue named after
 * the application, binds the main queue once per event type found among loaded handler classes,
 * and starts one consumer with manual acks. Each delivery is mapped from its routing key to a .NET
 * type, deserialized, optionally checked for duplicates in the cache, and passed to every
 * registered handler in a fresh DI scope. On failure a copy goes to the hold queue with a higher
 * x-retry-count and a per-message TTL, and expires back into the main queue. Once the count
 * reaches MaxConsumerRetries the message is nacked without requeue. StopAsync only clears the
 * consumer map; the channel is closed in DisposeAsync.
 */
using SyleZo.Core.Caching;
using SyleZo.Core.Logging;
using SyleZo.Core.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;

namespace SyleZo.Core.EventBus;

/// <summary>
/// 事件总线消费者托管服务
/// <para>
/// 自动发现已注册的 <see cref="IIntegrationEventHandler{TIntegrationEvent}"/> 处理器，
/// 订阅对应的事件类型并消费。支持消费失败重试 → 死信队列。
/// </para>
/// </summary>
internal sealed class RabbitMqEventConsumerHostedService(
    IServiceProvider serviceProvider,
    RabbitMqEventBus eventBus,
    IHostEnvironment environment) : IHostedService, IAsyncDisposable
{
    /// <summary>
    /// The root provider; each message and each duplicate check opens its own scope from it, so
    /// scoped services are never shared between deliveries.
    /// </summary>
    private readonly IServiceProvider _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
    private readonly RabbitMqEventBus _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
    /// <summary>
    /// Queue names are built from this, so processes with the same application name share one main
    /// queue and compete for its messages.
    /// </summary>
    private readonly string _serviceName = environment.ApplicationName;
    /// <summary>
    /// Holds at most one entry, keyed by the main queue name.
    /// </summary>
    private readonly ConcurrentDictionary<string, AsyncEventingBasicConsumer> _consumers = new();
    /// <summary>
    /// A separate channel from the publisher's, created in StartAsync; it is null until then, which
    /// the ack, nack and retry helpers check for.
    /// </summary>
    private IChannel? _consumeChannel;
    // 主队列（达到重试上限后进入死信交换机）、hold 队列（TTL 到期后回到事件交换机）
    private string? _queueName;
    /// <summary>
    /// Both queue names stay null until StartAsync has run.
    /// </summary>
    private string? _retryQueueName;

    /// <summary>幂等性防重键前缀（Redis Set-If-Not-Exists）</summary>
    private const string IdempotencyKeyPrefix = "eventbus:idempotent";

    /// <summary>
    /// 启动消费者服务（自动发现事件处理器并声明队列 + 订阅）
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Every declaration, binding and consume below uses this one channel, so it must be
        // created first.
        _consumeChannel = await _eventBus.CreateConsumeChannelAsync(cancellationToken);

        // 声明事件交换机（与发布端相同的声明），队列绑定前它必须存在
        await _consumeChannel.ExchangeDeclareAsync(
            _eventBus.Options.ExchangeName,
            type: _eventBus.Options.ExchangeType,
            durable: _eventBus.Options.EnablePersistence,
            autoDelete: false,
            arguments: null,
            passive: false,
            noWait: false,
            cancellationToken: cancellationToken);

        // 声明死信交换机（如果配置）
        if (!string.IsNullOrEmpty(_eventBus.Options.DeadLetterExchange))
        {
            // Declared as a durable topic exchange regardless of EnablePersistence, unlike the
            // event exchange.
            await _consumeChannel.ExchangeDeclareAsync(
                _eventBus.Options.DeadLetterExchange,
                type: "topic",
                durable: true,
                autoDelete: false,
                arguments: null,
                passive: false,
                noWait: false,
                cancellationToken: cancellationToken);
        }

        // 声明主队列（按服务维度隔离）；配置死信交换机时，被拒绝的消息路由到死信交换机
        _queueName = _eventBus.Options.QueuePrefix + "." + _serviceName;
        // With only x-dead-letter-exchange set, a rejected message keeps its current routing key.
        // For a copy that came back from the hold queue, that key is the main queue's name, not
        // the event type, which is still carried in the x-original-routing-key header. Without a
        // dead-letter exchange, a message nacked without requeue is dropped by the broker.
        Dictionary<string, object?> mainArgs = [];
        if (!string.IsNullOrEmpty(_eventBus.Options.DeadLetterExchange))
        {
            mainArgs["x-dead-letter-exchange"] = _eventBus.Options.DeadLetterExchange;
        }

        // The broker refuses to redeclare an existing queue with different durability or
        // arguments, so changing EnablePersistence or the dead-letter setting breaks startup
        // against an already existing queue.
        await _consumeChannel.QueueDeclareAsync(
            _queueName,
            durable: _eventBus.Options.EnablePersistence,
            exclusive: false,
            autoDelete: false,
            arguments: mainArgs,
            passive: false,
            noWait: false,
            cancellationToken: cancellationToken);

        // 声明 hold 队列（每个服务一份）
        _retryQueueName = _eventBus.Options.QueuePrefix + "." + _serviceName + ".retry";
        // 队列级固定 TTL：按最大指数退避估算
        long holdTtlMs = (long)(_eventBus.Options.RetryBackoffMs * Math.Pow(2, Math.Max(0, _eventBus.Options.MaxConsumerRetries - 1)));
        // The queue TTL is the largest per-message TTL. With RetryBackoffMs 1000 and
        // MaxConsumerRetries 3 it is 1000 × 2^2 = 4000 ms, while copies carry 1000, 2000 and 4000
        // ms. RabbitMQ applies the lower of queue TTL and message TTL. Expired copies go through
        // the default exchange to the main queue by its name.
        Dictionary<string, object?> holdArgs = new()
        {
            // hold 队列到期后经默认交换机回到本服务的主队列（事件类型见 x-original-routing-key）
            ["x-dead-letter-exchange"] = "",
            ["x-dead-letter-routing-key"] = _queueName,
            ["x-message-ttl"] = holdTtlMs                                  // 队列级 TTL
        };
        await _consumeChannel.QueueDeclareAsync(
            _retryQueueName,
            durable: _eventBus.Options.EnablePersistence,
            exclusive: false,
            autoDelete: false,
            arguments: holdArgs,
            passive: false,
            noWait: false,
            cancellationToken: cancellationToken);

        // 设置 QoS
        await _consumeChannel.BasicQosAsync(
            prefetchSize: 0,
            prefetchCount: _eventBus.Options.PrefetchCount,
            global: false,
            cancellationToken: cancellationToken);

        // 发现所有已注册的事件处理器
        List<Type> eventTypes = DiscoverEventTypes();

        // 为每种事件类型绑定路由
        foreach (Type eventType in eventTypes)
        {
            // This must match the key the publisher builds from the same type, or the binding
            // never receives its events.
            string routingKey = eventType.FullName ?? eventType.Name;

            // For a fanout exchange the routing key is ignored, so the queue gets every published
            // event whatever these bindings say.
            await _consumeChannel.QueueBindAsync(
                _queueName,
                _eventBus.Options.ExchangeName,
                routingKey: routingKey,
                arguments: null,
                noWait: false,
                cancellationToken: cancellationToken);

            Log.Information("[EventBus] 订阅事件: {EventType} -> 队列 {Queue}", routingKey, _queueName);
        }

        // One consumer serves every event type; each message's type is decided in
        // OnMessageReceivedAsync.
        AsyncEventingBasicConsumer consumer = new(_consumeChannel);
        consumer.ReceivedAsync += OnMessageReceivedAsync;

        // 存储 consumer 引用，防止 GC 回收导致事件订阅失效
        _consumers[_queueName] = consumer;

        // With manual acks, every path in OnMessageReceivedAsync must ack or nack. Unacked
        // deliveries count against the prefetch limit and are redelivered by the broker when the
        // channel closes.
        await _consumeChannel.BasicConsumeAsync(
            queue: _queueName,
            autoAck: false,
            consumer: consumer,
            cancellationToken: cancellationToken);

        Log.Information("[EventBus] 消费者已启动，队列: {Queue}, 订阅 {Count} 个事件类型", _queueName, eventTypes.Count);
    }

    /// <summary>
    /// 停止消费者服务（停止消费，保留队列和未消费消息）
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // This removes only the stored reference. Nothing here cancels the broker-side consumer or
        // closes the channel; that happens in DisposeAsync.
        _consumers.Clear();
        // 重启后队列仍在，消费者重新连接后会从队列头部继续消费未处理的消息
        Log.Information("[EventBus] 消费者已停止（队列保留，未处理消息留存）");
        await Task.CompletedTask;
    }

    /// <summary>
    /// 处理收到的消息
    /// </summary>
    private async Task OnMessageReceivedAsync(object sender, BasicDeliverEventArgs ea)
    {
        // A retried copy comes back from the hold queue under the main queue's name; its event
        // type travels in the x-original-routing-key header.
        string routingKey = GetOriginalRoutingKey(ea.BasicProperties) ?? ea.RoutingKey;
        // The body is copied into an array, so the exact bytes can be both decoded here and
        // republished unchanged to the hold queue.
        byte[] body = ea.Body.ToArray();
        string json = Encoding.UTF8.GetString(body);
        // This is 0 for a first delivery and the x-retry-count header value for a copy that came
        // back from the hold queue.
        int attemptCount = GetAttemptCount(ea.BasicProperties);
        string? messageId = ea.BasicProperties.MessageId;

        try
        {
            // 根据路由键反序列化为具体事件类型
            Type? eventType = Type.GetType(routingKey)
                ?? AppDomain.CurrentDomain
                    .GetAssemblies()
                    .Select(a => a.GetType(routingKey))
                    .FirstOrDefault(t => t != null);

            // Type.GetType with only a full name searches the calling assembly and the core
            // library, so every loaded assembly is tried next. An unknown type is acked and
            // dropped, not retried or dead-lettered.
            if (eventType == null)
            {
                Log.Warning("[EventBus] 找不到事件类型 {EventType}，丢弃消息", routingKey);
                await AckSafeAsync(ea.DeliveryTag);
                return;
            }

            // Malformed JSON throws here and takes the retry path in the catch below, unlike a
            // missing type or a null result, which are dropped.
            object? deserialized = JSON.Deserialize(json, eventType);
            // A body that deserializes to null, such as the JSON literal null, is acked and
            // dropped.
            if (deserialized == null)
            {
                Log.Warning("[EventBus] 事件 {EventType} 反序列化结果为空，丢弃", routingKey);
                await AckSafeAsync(ea.DeliveryTag);
                return;
            }
            object @event = deserialized;

            // 幂等性检查：仅首次消费（attemptCount == 0）执行，避免重试投递触发二次去重导致消息丢失；
            // 若 Redis 不可用则降级放行，保证业务不中断。A broker redelivery (the channel closed
            // before the ack) is not checked either, as the cut-off delivery may have set its key.
            if (_eventBus.Options.EnableIdempotency && attemptCount == 0 && !ea.Redelivered && !string.IsNullOrEmpty(messageId))
            {
                // A false result means another delivery with this MessageId already claimed the
                // key within IdempotencyTtlSeconds. The duplicate is acked without running any
                // handler.
                if (!await TryMarkIdempotentAsync(messageId))
                {
                    Log.Information("[EventBus] 重复消息已去重: {EventType}, MessageId={MessageId}",
                        routingKey, messageId);
                    await AckSafeAsync(ea.DeliveryTag);
                    return;
                }
            }

            // 通过反射调用所有 IIntegrationEventHandler<TEvent>.HandleAsync（支持多 handler）
            await DispatchToHandlersAsync(eventType, @event, CancellationToken.None);

            // The ack comes only after every handler has run without error; any failure skips it
            // and goes to the catch.
            await AckSafeAsync(ea.DeliveryTag);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Reached for any failure except OperationCanceledException. A cancellation, including
            // one rethrown from a handler by the dispatcher, skips both ack and nack, so the
            // message stays unacknowledged until the channel closes.
            Log.Error(ex, "[EventBus] 消费失败: {EventType}, 重试 {Attempt}/{Max}, MessageId={MessageId}",
                routingKey, attemptCount + 1, _eventBus.Options.MaxConsumerRetries, messageId);

            // MaxConsumerRetries counts retries: with 3, attempts 0 to 2 go to the hold queue and
            // attempt 3, the fourth delivery, is rejected to the dead-letter exchange.
            if (attemptCount >= _eventBus.Options.MaxConsumerRetries)
            {
                Log.Warning("[EventBus] 消息达到重试上限，进入死信队列: {EventType}, MessageId={MessageId}",
                    routingKey, messageId);
                // Without requeue, the broker sends the message to the main queue's dead-letter
                // exchange if one is configured, and otherwise discards it.
                await NackSafeAsync(ea.DeliveryTag, requeue: false);
            }
            else
            {
                // 入延迟重试队列（hold 队列）：发布一份带递增 TTL 的副本，到期后 dead-letter 回事件交换机
                await PublishToRetryQueueAsync(routingKey, body, ea.BasicProperties, attemptCount + 1);
                // The original is acked only after the retry copy has been published. If that
                // publish throws, the exception leaves this method before the ack, so the original
                // stays unacknowledged.
                await AckSafeAsync(ea.DeliveryTag);
            }
        }
    }

    /// <summary>
    /// Redis Set-If-Not-Exists 幂等性检查
    /// </summary>
    /// <returns>true: 首次处理，可消费；false: 重复消息，应跳过</returns>
    /// <remarks>
    /// 使用 <see cref="ICacheWriter.SetIfNotExistsAsync{T}"/>（Redis SET NX EX）原子性完成"一次性锁"。
    /// Redis 未注册或操作失败时降级放行（返回 true），保证业务不中断。
    /// </remarks>
    private async Task<bool> TryMarkIdempotentAsync(string eventId)
    {
        // A scope is created per check so that a scoped ICache registration can be resolved from
        // the root provider.
        try
        {
            using IServiceScope scope = _serviceProvider.CreateScope();

            ICache? cache = scope.ServiceProvider.GetService<ICache>();
            if (cache is null)
            {
                // Redis 未注册，降级放行
                return true;
            }

            // For example, MessageId "abc" gives the key "eventbus:idempotent:abc".
            string key = $"{IdempotencyKeyPrefix}:{eventId}";
            // After this TTL the key expires, and a later delivery with the same MessageId is
            // processed again.
            TimeSpan ttl = TimeSpan.FromSeconds(_eventBus.Options.IdempotencyTtlSeconds);

            bool isFirstTime = await cache.SetIfNotExistsAsync(key, "1", ttl, CancellationToken.None);
            return isFirstTime;
        }
        catch (Exception ex)
        {
            // Redis 异常降级放行，保证业务不中断
            Log.Warning("[EventBus] 幂等性检查失败，降级放行: MessageId={MessageId}, Error={Error}",
                eventId, ex.Message);
            // Any cache error counts as a first-time message, so a cache outage lets duplicates
            // through rather than blocking processing.
            return true;
        }
    }

    /// <summary>
    /// 将消息发布到延迟重试队列（带递增 TTL）
    /// </summary>
    /// <param name="routingKey">事件路由键</param>
    /// <param name="body">原始消息体</param>
    /// <param name="originalProperties">原始消息属性（保留 MessageId 等）</param>
    /// <param name="nextAttempt">下一次尝试序号（>=1）</param>
    private async Task PublishToRetryQueueAsync(string routingKey, byte[] body, IReadOnlyBasicProperties originalProperties, int nextAttempt)
    {
        // Before StartAsync there is no channel or hold queue, so nothing is published.
        if (_consumeChannel == null || string.IsNullOrEmpty(_retryQueueName))
        {
            return;
        }

        // 按消息自身的 nextAttempt 计算逐消息 TTL（Expiration），指数退避
        long ttlMs = (long)(_eventBus.Options.RetryBackoffMs * Math.Pow(2, nextAttempt - 1));

        // The per-message TTL is RetryBackoffMs × 2^(nextAttempt − 1): with 1000 ms, attempts 1, 2
        // and 3 wait 1000, 2000 and 4000 ms. Only MessageId and ContentType are carried over; the
        // timestamp is reset and the original headers are replaced by the retry count and original
        // routing key, which GetAttemptCount and GetOriginalRoutingKey read back.
        BasicProperties retryProperties = new()
        {
            MessageId = originalProperties.MessageId,
            ContentType = originalProperties.ContentType,
            DeliveryMode = _eventBus.Options.EnablePersistence ? DeliveryModes.Persistent : DeliveryModes.Transient,
            Timestamp = new AmqpTimestamp(DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            Expiration = ttlMs.ToString(),
            Headers = new Dictionary<string, object?>
            {
                ["x-retry-count"] = nextAttempt,
                ["x-original-routing-key"] = routingKey
            }
        };

        // 通过默认 exchange（空字符串）路由到 hold 队列（queueName 作为 routing key）
        await _consumeChannel.BasicPublishAsync(
            exchange: "",
            routingKey: _retryQueueName,
            mandatory: false,
            basicProperties: retryProperties,
            body: body);

        // The hold queue name is logged, not the event type; the event type travels in the header.
        Log.Debug("[EventBus] 消息已入延迟队列: {RetryQueue}, TTL={Ttl}ms, Attempt={Attempt}, MessageId={MessageId}",
            _retryQueueName, ttlMs, nextAttempt, originalProperties.MessageId);
    }

    /// <summary>
    /// 通过反射将事件分发到所有已注册的 <see cref="IIntegrationEventHandler{T}"/>
    /// </summary>
    private async Task DispatchToHandlersAsync(Type eventType, object @event, CancellationToken cancellationToken)
    {
        // Closes the generic interface over the runtime type, so an event type E yields the
        // handler interface for E, which is the service type looked up below.
        Type handlerInterfaceType = typeof(IIntegrationEventHandler<>).MakeGenericType(eventType);
        // Fetched from the closed interface, so Invoke dispatches to each handler's implementation
        // of it.
        MethodInfo handleMethod = handlerInterfaceType.GetMethod("HandleAsync")
            ?? throw new InvalidOperationException($"找不到 {handlerInterfaceType}.HandleAsync 方法");

        // 创建独立作用域（处理器通常需要数据库访问，且避免被上层作用域提前释放）
        AsyncServiceScope scope = _serviceProvider.CreateAsyncScope();
        try
        {
            // Every DI registration of the closed interface is returned. If none is registered,
            // the loop does nothing and the message is still acked as handled.
            IEnumerable<object?> handlers = scope.ServiceProvider.GetServices(handlerInterfaceType);

            // 依次执行所有 handler；任一失败仅记录但继续执行其余 handler，
            // 避免单个 handler 异常导致其它订阅者永久丢失事件。
            Exception? firstError = null;
            foreach (object? handler in handlers)
            {
                // Null entries are skipped rather than counted as failures.
                if (handler == null)
                {
                    continue;
                }

                try
                {
                    // Reflection wraps an exception thrown synchronously by a handler in
                    // TargetInvocationException, while a fault in the returned task surfaces
                    // unwrapped through await.
                    Task? task = (Task?)handleMethod.Invoke(handler, [@event, cancellationToken]);
                    if (task != null)
                    {
                        await task;
                    }
                }
                catch (Exception ex)
                {
                    // Only the first failure is kept for rethrow; later ones are only logged.
                    firstError ??= ex;
                    Log.Error(ex, "[EventBus] 处理器 {Handler} 处理事件 {EventType} 失败（继续执行其他 handler）",
                        handler.GetType().FullName, eventType.FullName);
                }
            }

            // Rethrowing with ExceptionDispatchInfo keeps the original stack trace. A retry runs
            // every handler again, including ones that already succeeded on the earlier delivery.
            if (firstError != null)
            {
                // 重新抛出首个异常以触发重试或死信队列，便于感知处理失败
                ExceptionDispatchInfo.Capture(firstError).Throw();
            }
        }
        finally
        {
            // The scope is disposed only after all handlers have finished, whether they succeeded
            // or failed.
            await scope.DisposeAsync();
        }
    }

    /// <summary>
    /// 扫描程序集，发现所有实现 <see cref="IIntegrationEventHandler{TIntegrationEvent}"/> 的类型
    /// </summary>
    private static List<Type> DiscoverEventTypes()
    {
        // Scans only the assemblies loaded when StartAsync runs. A class only needs to exist to
        // create a binding, while dispatch later uses DI registrations.
        Type handlerInterfaceType = typeof(IIntegrationEventHandler<>);
        HashSet<Type> eventTypes = [];

        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try
            {
                // GetTypes can throw, for example when some types fail to load; such an assembly
                // is skipped entirely.
                types = assembly.GetTypes();
            }
            catch
            {
                continue;
            }

            foreach (Type type in types)
            {
                // Only concrete classes count, so interfaces and abstract bases implementing the
                // handler interface add no binding.
                if (type is { IsAbstract: false, IsClass: true })
                {
                    foreach (Type iface in type.GetInterfaces().Where(i =>
                        i.IsGenericType && i.GetGenericTypeDefinition() == handlerInterfaceType))
                    {
                        // A class that handles several event types adds each of them, and the set
                        // removes duplicates across classes.
                        eventTypes.Add(iface.GetGenericArguments()[0]);
                    }
                }
            }
        }

        return [.. eventTypes];
    }

    /// <summary>
    /// 从消息属性中读取已重试次数
    /// </summary>
    private static int GetAttemptCount(IReadOnlyBasicProperties properties)
    {
        // A missing header or table means a first delivery, so 0 is returned.
        if (properties.Headers is not null && properties.Headers.TryGetValue("x-retry-count", out object? count))
        {
            // An int is what PublishToRetryQueueAsync writes into the header.
            if (count is int intCount)
            {
                return intCount;
            }

            // A byte array holding the number as text is also accepted; any other header type
            // falls through to 0.
            if (count is byte[] bytes && int.TryParse(Encoding.UTF8.GetString(bytes), out int result))
            {
                return result;
            }
        }

        return 0;
    }

    /// <summary>
    /// 从消息属性中读取原始路由键（重试副本携带）
    /// </summary>
    private static string? GetOriginalRoutingKey(IReadOnlyBasicProperties properties)
    {
        // String headers come back from the broker as UTF-8 byte arrays
        return properties.Headers is not null && properties.Headers.TryGetValue("x-original-routing-key", out object? value)
            ? value switch { byte[] bytes => Encoding.UTF8.GetString(bytes), string text => text, _ => null }
            : null;
    }

    /// <summary>
    /// 安全确认消息（异常不向上传播，仅记录警告）
    /// </summary>
    private async Task AckSafeAsync(ulong deliveryTag)
    {
        // Before StartAsync there is no channel, so there is nothing to ack.
        if (_consumeChannel == null)
        {
            return;
        }

        try
        {
            // With multiple set to false, only this delivery tag is acknowledged.
            await _consumeChannel.BasicAckAsync(deliveryTag, false);
        }
        catch (Exception ex)
        {
            // A failed ack is only logged. If the channel then closes, the broker redelivers the
            // message with Redelivered set, which also makes the duplicate check skip it.
            Log.Warning("[EventBus] Ack 失败: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// 安全拒绝消息（异常不向上传播，仅记录警告）
    /// </summary>
    private async Task NackSafeAsync(ulong deliveryTag, bool requeue)
    {
        if (_consumeChannel == null)
        {
            return;
        }

        try
        {
            // With multiple set to false, only this delivery is rejected, and requeue decides
            // whether it goes back to the queue.
            await _consumeChannel.BasicNackAsync(deliveryTag, false, requeue);
        }
        catch (Exception ex)
        {
            Log.Warning("[EventBus] Nack 失败: {Error}", ex.Message);
        }
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // Only the consume channel is closed here; the shared connection belongs to
        // RabbitMqEventBus and is disposed there.
        if (_consumeChannel != null)
        {
            try
            {
                await _consumeChannel.DisposeAsync();
            }
            catch { /* 忽略关闭异常 */ }
        }
    }
}
