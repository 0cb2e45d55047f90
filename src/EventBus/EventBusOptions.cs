using SyleZo.Core.Configuration;

namespace SyleZo.Core.EventBus;

/// <summary>
/// 事件总线（RabbitMQ）配置选项
/// </summary>
public class EventBusOptions : IConfigurableOptions<EventBusOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "EventBus";

    /// <summary>
    /// AMQP 连接字符串（amqp://user:pass@host:port/vhost）
    /// </summary>
    public string ConnectionString { get; set; } = "amqp://guest:guest@localhost:5672/";

    /// <summary>
    /// 事件交换机名称
    /// </summary>
    public string ExchangeName { get; set; } = "sylezo.events";

    /// <summary>
    /// 交换机类型（direct / fanout / topic / headers）
    /// </summary>
    public string ExchangeType { get; set; } = "topic";

    /// <summary>
    /// 队列名前缀（消费队列名 = 前缀 + "." + 服务名）
    /// </summary>
    public string QueuePrefix { get; set; } = "sylezo";

    /// <summary>
    /// 消费者预取数量
    /// </summary>
    public ushort PrefetchCount { get; set; } = 10;

    /// <summary>
    /// 发布失败重试次数（不含首次）
    /// </summary>
    public int RetryCount { get; set; } = 3;

    /// <summary>
    /// 发布重试基础间隔（毫秒，指数退避）
    /// </summary>
    public int RetryIntervalMs { get; set; } = 500;

    /// <summary>
    /// 是否持久化（交换机、队列与消息）
    /// </summary>
    public bool EnablePersistence { get; set; } = true;

    /// <summary>
    /// 死信交换机名称（为空则不启用死信）
    /// </summary>
    public string? DeadLetterExchange { get; set; } = "sylezo.events.dlx";

    /// <summary>
    /// 消费者首次处理失败后的最大重试次数（共处理 1 + MaxConsumerRetries 次，之后进入死信）
    /// </summary>
    public int MaxConsumerRetries { get; set; } = 3;

    /// <summary>
    /// 消费者重试基础退避（毫秒，指数退避）
    /// </summary>
    public int RetryBackoffMs { get; set; } = 1000;

    /// <summary>
    /// 是否启用消费幂等（按 MessageId 去重，需要注册缓存）
    /// </summary>
    public bool EnableIdempotency { get; set; }

    /// <summary>
    /// 幂等记录保留时间（秒）
    /// </summary>
    public int IdempotencyTtlSeconds { get; set; } = 86400;

    /// <inheritdoc />
    Type IConfigurableOptions<EventBusOptions>.ValidatorType => typeof(EventBusOptionsValidator);
}
