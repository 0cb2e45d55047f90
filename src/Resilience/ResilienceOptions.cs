using SyleZo.Core.Configuration;

namespace SyleZo.Core.Resilience;

/// <summary>
/// 弹性策略模块配置选项。
/// </summary>
public record ResilienceOptions : IConfigurableOptions<ResilienceOptions>
{
    /// <summary>
    /// 配置节名称。
    /// </summary>
    public const string SectionName = "Resilience";

    /// <summary>
    /// 配置验证器类型。
    /// </summary>
    Type IConfigurableOptions<ResilienceOptions>.ValidatorType => typeof(ResilienceOptionsValidator);

    /// <summary>
    /// 重试次数。
    /// </summary>
    public int RetryCount { get; set; } = 3;

    /// <summary>
    /// 重试间隔（毫秒）。
    /// </summary>
    public int RetryIntervalMs { get; set; } = 1000;

    /// <summary>
    /// 最大重试间隔（毫秒）。
    /// </summary>
    public int MaxRetryIntervalMs { get; set; } = 30000;

    /// <summary>
    /// 熔断器异常阈值。
    /// </summary>
    public int CircuitBreakerExceptionThreshold { get; set; } = 10;

    /// <summary>
    /// 熔断器断开时长（秒）。
    /// </summary>
    public int CircuitBreakerBreakDurationSeconds { get; set; } = 30;

    /// <summary>
    /// 熔断器故障比率（0.1-1.0）。
    /// </summary>
    public double CircuitBreakerFailureRatio { get; set; } = 0.5;

    /// <summary>
    /// 熔断器采样时长（秒）。
    /// </summary>
    public int CircuitBreakerSamplingDurationSeconds { get; set; } = 30;

    /// <summary>
    /// 超时时间（秒）。
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// 单次请求超时时间（秒）。
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 10;

    /// <summary>
    /// 是否启用抖动。
    /// </summary>
    public bool EnableJitter { get; set; } = true;

    /// <summary>
    /// 是否启用隔离舱。
    /// </summary>
    public bool EnableBulkhead { get; set; } = false;

    /// <summary>
    /// 隔离舱最大并行数。
    /// </summary>
    public int BulkheadMaxParallelization { get; set; } = 10;

    /// <summary>
    /// 隔离舱最大排队数。
    /// </summary>
    public int BulkheadMaxQueuingActions { get; set; } = 10;

    /// <summary>
    /// 计算重试延迟（指数退避）。
    /// </summary>
    /// <param name="retryAttempt">当前重试次数（从 1 开始）。</param>
    /// <returns>延迟时间。</returns>
    public TimeSpan GetRetryDelay(int retryAttempt)
    {
        // Exponential backoff that doubles per attempt and is capped at MaxRetryIntervalMs. With
        // the defaults of 1000 and 30000, attempts 1, 2, 3 wait 1000, 2000, 4000 ms, and attempt 6
        // onward stays at 30000. Attempt 0 gives half the base interval.
        var delay = Math.Min(
            RetryIntervalMs * Math.Pow(2, retryAttempt - 1),
            MaxRetryIntervalMs
        );

        // 添加抖动（±10%）
        if (EnableJitter)
        {
            // The jitter is a uniform draw in [0, 0.2·delay). Adding it to 0.9·delay keeps the
            // result within ±10% of the capped value. For example, a 4000 ms delay lands between
            // 3600 and 4400 ms.
            var jitter = Random.Shared.NextDouble() * 0.2 * delay;
            delay = delay * 0.9 + jitter;
        }

        // With jitter on, the delay can exceed MaxRetryIntervalMs by up to 10%, because jitter is
        // applied after the cap.
        return TimeSpan.FromMilliseconds(delay);
    }
}
