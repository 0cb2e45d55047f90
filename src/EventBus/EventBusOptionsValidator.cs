/*
 * Checks an EventBusOptions instance field by field and appends one message to the supplied list
 * for each rule that is broken. No check returns early, so a single pass reports every problem at
 * once. The limits it enforces are the ones the publisher and consumer rely on: the retry count
 * and interval drive the publisher's backoff, and the consumer retry limit decides when a message
 * is dead-lettered.
 */
using SyleZo.Core.Configuration;

namespace SyleZo.Core.EventBus;

/// <summary>
/// EventBus 配置验证器
/// </summary>
public class EventBusOptionsValidator : OptionsValidator<EventBusOptions>
{
    /// <summary>
    /// 执行核心验证逻辑
    /// </summary>
    protected override void ValidateCore(EventBusOptions options, List<string> errors)
    {
        // 验证连接字符串（必须为 AMQP 协议）
        if (string.IsNullOrWhiteSpace(options.ConnectionString))
        {
            // Because the scheme check sits in the else branch, a blank string yields only this
            // message and never a second scheme error.
            errors.Add("ConnectionString 不能为空");
        }
        else if (!options.ConnectionString.StartsWith("amqp://", StringComparison.OrdinalIgnoreCase)
                 && !options.ConnectionString.StartsWith("amqps://", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"ConnectionString 必须以 amqp:// 或 amqps:// 开头，当前值: {options.ConnectionString}");
        }

        // 验证交换机名称
        if (string.IsNullOrWhiteSpace(options.ExchangeName))
        {
            errors.Add("ExchangeName 不能为空");
        }

        // 验证交换机类型（RabbitMQ 内置类型：direct / fanout / topic / headers）
        HashSet<string> validTypes = new(StringComparer.OrdinalIgnoreCase) { "direct", "fanout", "topic", "headers" };
        // The set uses a case-insensitive comparer, so values such as "Topic" or "FANOUT" also
        // pass.
        if (!validTypes.Contains(options.ExchangeType))
        {
            errors.Add($"ExchangeType 必须是 direct/fanout/topic/headers 之一，当前值: {options.ExchangeType}");
        }

        // 验证队列前缀
        if (string.IsNullOrWhiteSpace(options.QueuePrefix))
        {
            errors.Add("QueuePrefix 不能为空");
        }

        // 验证 PrefetchCount（>0）
        if (options.PrefetchCount == 0)
        {
            // Only the exact value 0 is rejected here; no upper bound is checked.
            errors.Add("PrefetchCount 必须大于 0");
        }

        // 验证重试次数
        if (options.RetryCount < 0 || options.RetryCount > 10)
        {
            // Both ends are inclusive. 0 is allowed and means the publisher makes a single attempt
            // with no retry, because its loop runs RetryCount + 1 times.
            errors.Add($"RetryCount 必须在 0-10 范围内，当前值: {options.RetryCount}");
        }

        // 验证重试间隔
        if (options.RetryIntervalMs < 100)
        {
            // This is the base delay; the publisher doubles it on each retry, so 100 gives waits
            // of 100, 200, 400 ms and so on.
            errors.Add($"RetryIntervalMs 不能小于 100ms，当前值: {options.RetryIntervalMs}");
        }

        // 验证消费者最大重试次数
        if (options.MaxConsumerRetries < 1 || options.MaxConsumerRetries > 20)
        {
            // At least 1 retry is required; the consumer dead-letters a message once its retry count
            // reaches this limit.
            errors.Add($"MaxConsumerRetries 必须在 1-20 范围内，当前值: {options.MaxConsumerRetries}");
        }
    }
}
