/*
 * Starts spans on the shared SyleZoActivitySource sources for database, Redis, gRPC client,
 * message publish and consume, business and component work, and records outcomes on them. Each
 * Start method checks its required names and asks the matching source for an Activity of a fixed
 * kind. Only when an Activity comes back does it set the identifying tags. The tag overloads call
 * the basic version first and then copy the caller's tags on top. StartActivity returns null when
 * nothing listens to a source, so these methods take and return a nullable Activity and do nothing
 * on null. The caller owns each span and must dispose it.
 */
using System.Diagnostics;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Observability;

/// <summary>
/// 提供常用操作的 Span 创建方法
/// </summary>
public static class TracingSpans
{
    /// <summary>
    /// 开始一个新的数据库操作 Span
    /// </summary>
    /// <param name="operationName">操作名称（如 "SqlQuery"、"InsertUser"）</param>
    /// <param name="tableName">表名（可选）</param>
    /// <returns>创建的 Span；如果没有监听器则返回 null</returns>
    public static Activity? StartDatabaseSpan(string operationName, string? tableName = null)
    {
        Throw.IfNullOrWhiteSpace(operationName);

        // The span name is the operation after a "DB " prefix, such as "DB InsertUser". Client
        // kind marks a call leaving the process.
        var activity = SyleZoActivitySource.Database.StartActivity(
            $"DB {operationName}",
            ActivityKind.Client);

        // With no listener, StartActivity returns null and all tagging is skipped.
        if (activity != null)
        {
            activity.SetTag("db.operation", operationName);
            if (!string.IsNullOrEmpty(tableName))
                activity.SetTag("db.table", tableName);
            // db.system is set to postgresql for every database span started here.
            activity.SetTag("db.system", "postgresql");
        }

        return activity;
    }

    /// <summary>
    /// 开始一个新的数据库操作 Span（带额外标签）
    /// </summary>
    public static Activity? StartDatabaseSpan(string operationName, string? tableName,
        IDictionary<string, object?>? tags)
    {
        // This reuses the basic overload, so name checks and standard tags happen first. Caller
        // tags are applied afterwards, so a caller key such as db.table replaces the standard
        // value, and a null value removes that tag.
        var activity = StartDatabaseSpan(operationName, tableName);
        if (activity != null && tags != null)
        {
            foreach (var tag in tags)
            {
                activity.SetTag(tag.Key, tag.Value);
            }
        }

        return activity;
    }

    /// <summary>
    /// 开始一个新的 Redis 操作 Span
    /// </summary>
    /// <param name="operationName">操作名称（如 "GET"、"SET"）</param>
    /// <param name="key">Redis 键（可选，用于记录）</param>
    /// <returns>创建的 Span；如果没有监听器则返回 null</returns>
    public static Activity? StartRedisSpan(string operationName, string? key = null)
    {
        Throw.IfNullOrWhiteSpace(operationName);

        var activity = SyleZoActivitySource.Redis.StartActivity(
            $"Redis {operationName}",
            ActivityKind.Client);

        if (activity != null)
        {
            activity.SetTag("db.system", "redis");
            activity.SetTag("db.operation", operationName);

            if (!string.IsNullOrEmpty(key))
            {
                // 避免记录过长的键名
                var keyToRecord = key.Length > 50 ? key[..50] + "..." : key;
                // A key longer than 50 characters keeps its first 50 plus "...", so a 60-character
                // key is recorded as 53 characters.
                activity.SetTag("db.redis.key", keyToRecord);
            }
        }

        return activity;
    }

    /// <summary>
    /// 开始一个新的 Redis 操作 Span（带额外标签）
    /// </summary>
    public static Activity? StartRedisSpan(string operationName, string? key,
        IDictionary<string, object?>? tags)
    {
        // Caller tags go on after the standard Redis tags and the key truncation, so they can
        // override either.
        var activity = StartRedisSpan(operationName, key);
        if (activity != null && tags != null)
        {
            foreach (var tag in tags)
            {
                activity.SetTag(tag.Key, tag.Value);
            }
        }

        return activity;
    }

    /// <summary>
    /// 开始一个新的 gRPC 客户端调用 Span
    /// </summary>
    /// <param name="serviceName">gRPC 服务名称</param>
    /// <param name="methodName">方法名称</param>
    /// <returns>创建的 Span；如果没有监听器则返回 null</returns>
    public static Activity? StartGrpcClientSpan(string serviceName, string methodName)
    {
        Throw.IfNullOrWhiteSpace(serviceName);
        Throw.IfNullOrWhiteSpace(methodName);

        // The name joins service and method, as in "gRPC Orders/Get".
        var activity = SyleZoActivitySource.GrpcClient.StartActivity(
            $"gRPC {serviceName}/{methodName}",
            ActivityKind.Client);

        if (activity != null)
        {
            activity.SetTag("rpc.system", "grpc");
            activity.SetTag("rpc.service", serviceName);
            activity.SetTag("rpc.method", methodName);
        }

        return activity;
    }

    /// <summary>
    /// 开始一个新的消息发布 Span（RabbitMQ 生产者）
    /// </summary>
    /// <param name="exchange">交换机名称</param>
    /// <param name="routingKey">路由键</param>
    /// <returns>创建的 Span；如果没有监听器则返回 null</returns>
    public static Activity? StartMessagePublishSpan(string exchange, string routingKey)
    {
        Throw.IfNullOrWhiteSpace(exchange);
        Throw.IfNullOrWhiteSpace(routingKey);

        // A publish span is named after the routing key, not the exchange, and uses Producer kind.
        // The exchange is recorded in messaging.destination.
        var activity = SyleZoActivitySource.Messaging.StartActivity(
            $"Publish {routingKey}",
            ActivityKind.Producer);

        if (activity != null)
        {
            activity.SetTag("messaging.system", "rabbitmq");
            activity.SetTag("messaging.destination", exchange);
            activity.SetTag("messaging.destination_kind", "exchange");
            activity.SetTag("messaging.rabbitmq.routing_key", routingKey);
        }

        return activity;
    }

    /// <summary>
    /// 开始一个新的消息消费 Span（RabbitMQ 消费者）
    /// </summary>
    /// <param name="queue">队列名称</param>
    /// <param name="messageType">消息类型名称（可选）</param>
    /// <returns>创建的 Span；如果没有监听器则返回 null</returns>
    public static Activity? StartMessageConsumeSpan(string queue, string? messageType = null)
    {
        Throw.IfNullOrWhiteSpace(queue);

        // A consume span is named after the queue and uses Consumer kind. The message type tag is
        // added only when one is given.
        var activity = SyleZoActivitySource.Messaging.StartActivity(
            $"Consume {queue}",
            ActivityKind.Consumer);

        if (activity != null)
        {
            activity.SetTag("messaging.system", "rabbitmq");
            activity.SetTag("messaging.source", queue);
            activity.SetTag("messaging.source_kind", "queue");

            if (!string.IsNullOrEmpty(messageType))
            {
                activity.SetTag("messaging.message_type", messageType);
            }
        }

        return activity;
    }

    /// <summary>
    /// 开始一个新的业务逻辑操作 Span
    /// </summary>
    /// <param name="operationName">操作名称</param>
    /// <param name="kind">Span 类型（默认为 Internal）</param>
    /// <returns>创建的 Span；如果没有监听器则返回 null</returns>
    public static Activity? StartBusinessSpan(string operationName, ActivityKind kind = ActivityKind.Internal)
    {
        Throw.IfNullOrWhiteSpace(operationName);
        // No tags are added here. The name is used unchanged and the caller picks the kind.
        return SyleZoActivitySource.Business.StartActivity(operationName, kind);
    }

    /// <summary>
    /// 开始一个新的业务逻辑操作 Span（带标签）
    /// </summary>
    public static Activity? StartBusinessSpan(string operationName, IDictionary<string, object?>? tags,
        ActivityKind kind = ActivityKind.Internal)
    {
        // Caller tags follow the kind-aware basic overload, so the name is still validated first.
        var activity = StartBusinessSpan(operationName, kind);
        if (activity != null && tags != null)
        {
            foreach (var tag in tags)
            {
                activity.SetTag(tag.Key, tag.Value);
            }
        }

        return activity;
    }

    /// <summary>
    /// 开始一个新的通用组件操作 Span
    /// </summary>
    /// <param name="operationName">操作名称</param>
    /// <returns>创建的 Span；如果没有监听器则返回 null</returns>
    public static Activity? StartComponentSpan(string operationName)
    {
        Throw.IfNullOrWhiteSpace(operationName);
        // Component spans are always Internal and carry no tags.
        return SyleZoActivitySource.Component.StartActivity(operationName, ActivityKind.Internal);
    }

    /// <summary>
    /// 在当前 Span 中记录异常信息
    /// </summary>
    /// <param name="activity">Activity 实例</param>
    /// <param name="exception">异常实例</param>
    /// <param name="message">自定义异常消息（如果为 null，则使用异常的消息）</param>
    /// <remarks>
    /// 使用 OpenTelemetry 规范的异常事件格式记录异常信息
    /// </remarks>
    public static void RecordException(Activity? activity, Exception exception, string? message = null)
    {
        // A null activity or a null exception makes this a no-op.
        if (activity == null || exception == null) return;

        // The status text uses the custom message when one is given, otherwise the exception's
        // message. The event below always carries the exception's own message.
        activity.SetStatus(ActivityStatusCode.Error, message ?? exception.Message);
        activity.SetTag("error", true);

        // 创建异常事件（OpenTelemetry 规范格式）
        var eventTags = new ActivityTagsCollection
        {
            ["exception.type"] = exception.GetType().FullName,
            ["exception.message"] = exception.Message,
            ["exception.stacktrace"] = exception.StackTrace
        };

        // 处理 AggregateException（包含多个内部异常）
        if (exception is AggregateException aggregateEx)
        {
            // Only the number of direct inner exceptions is recorded; an AggregateException with
            // three inner exceptions gives 3, and their details are not added.
            eventTags["exception.aggregated"] = true;
            eventTags["exception.inner.count"] = aggregateEx.InnerExceptions.Count;
        }

        // The event is named "exception" and is stamped with the current UTC time.
        activity.AddEvent(new ActivityEvent(
            "exception",
            DateTimeOffset.UtcNow,
            eventTags));
    }

    /// <summary>
    /// 在当前 Span 中记录异常信息（带额外上下文）
    /// </summary>
    /// <typeparam name="T">附加数据的类型</typeparam>
    /// <param name="activity">Activity 实例</param>
    /// <param name="exception">异常实例</param>
    /// <param name="additionalData">附加的上下文数据（会被 JSON 序列化）</param>
    /// <param name="message">自定义异常消息</param>
    public static void RecordException<T>(Activity? activity, Exception exception, T additionalData,
        string? message = null) where T : class
    {
        if (activity == null || exception == null) return;

        // The base recording runs first, so status, the error tag and the event are set even if
        // serialization fails later.
        RecordException(activity, exception, message);

        // 记录附加数据
        if (additionalData != null)
        {
            try
            {
                // The serialized data goes in a span tag, not in the exception event.
                activity.SetTag("exception.data", System.Text.Json.JsonSerializer.Serialize(additionalData));
            }
            catch
            {
                // When serialization throws, for example on an object graph with a reference
                // cycle, a placeholder is recorded instead of letting the exception escape.
                activity.SetTag("exception.data", "[Serialization failed]");
            }
        }
    }

    /// <summary>
    /// 将 Span 标记为错误状态
    /// </summary>
    /// <param name="activity">Activity 实例</param>
    /// <param name="errorMessage">错误消息</param>
    /// <param name="errorType">错误类型（如 "ValidationError"、"NotFoundError"）</param>
    public static void MarkError(Activity? activity, string errorMessage, string? errorType = null)
    {
        if (activity == null) return;

        activity.SetStatus(ActivityStatusCode.Error, errorMessage);
        activity.SetTag("error", true);
        // Unlike RecordException, this adds no event and records the message as its own tag as
        // well as the status.
        activity.SetTag("error.message", errorMessage);

        if (errorType != null)
        {
            // A null errorType skips this tag, but an empty string is still recorded.
            activity.SetTag("error.type", errorType);
        }
    }

    /// <summary>
    /// 标记操作成功
    /// </summary>
    /// <param name="activity">Activity 实例</param>
    /// <param name="message">成功消息（可选）</param>
    public static void MarkSuccess(Activity? activity, string? message = null)
    {
        if (activity == null) return;

        // SetStatus and SetTag replace earlier values, so calling this after MarkError leaves the
        // span Ok with error set to false.
        activity.SetStatus(ActivityStatusCode.Ok, message);
        activity.SetTag("error", false);
    }
}
