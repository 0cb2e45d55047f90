/*
 * Checks ResilienceOptions field by field and adds one message per violation to the shared list,
 * so a single run reports every problem rather than only the first. The bulkhead limits are
 * checked even when EnableBulkhead is false, and each preset in ResiliencePresets passes every
 * check.
 */
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Resilience;

/// <summary>
/// 弹性策略配置验证器。
/// </summary>
public class ResilienceOptionsValidator : OptionsValidator<ResilienceOptions>
{
    protected override void ValidateCore(ResilienceOptions options, List<string> errors)
    {
        // 重试配置
        if (options.RetryCount is < 0 or > 10)
        {
            // The range includes 0, which the NoRetry preset uses.
            errors.Add($"RetryCount 必须在 0-10 范围内，当前值: {options.RetryCount}");
        }

        if (options.RetryIntervalMs is < 100 or > 60000)
        {
            errors.Add($"RetryIntervalMs 必须在 100-60000 范围内，当前值: {options.RetryIntervalMs}");
        }

        // GetRetryDelay caps each delay at MaxRetryIntervalMs, so a cap below the base interval
        // would shrink even the first delay below RetryIntervalMs.
        if (options.MaxRetryIntervalMs < options.RetryIntervalMs)
        {
            errors.Add($"MaxRetryIntervalMs ({options.MaxRetryIntervalMs}) 不能小于 RetryIntervalMs ({options.RetryIntervalMs})");
        }

        // 熔断器配置
        if (options.CircuitBreakerFailureRatio is < 0.1 or > 1.0)
        {
            errors.Add($"CircuitBreakerFailureRatio 必须在 0.1-1.0 范围内，当前值: {options.CircuitBreakerFailureRatio}");
        }

        if (options.CircuitBreakerSamplingDurationSeconds < 1)
        {
            errors.Add($"CircuitBreakerSamplingDurationSeconds 必须大于 0，当前值: {options.CircuitBreakerSamplingDurationSeconds}");
        }

        if (options.CircuitBreakerBreakDurationSeconds < 1)
        {
            errors.Add($"CircuitBreakerBreakDurationSeconds 必须大于 0，当前值: {options.CircuitBreakerBreakDurationSeconds}");
        }

        if (options.CircuitBreakerExceptionThreshold is < 2 or > 100)
        {
            errors.Add($"CircuitBreakerExceptionThreshold 必须在 2-100 范围内，当前值: {options.CircuitBreakerExceptionThreshold}");
        }

        // 超时配置
        if (options.TimeoutSeconds is < 1 or > 300)
        {
            errors.Add($"TimeoutSeconds 必须在 1-300 范围内，当前值: {options.TimeoutSeconds}");
        }

        // The upper bound follows TimeoutSeconds: with 30, a value of 31 fails. An out-of-range
        // TimeoutSeconds can add a second error here as well.
        if (options.RequestTimeoutSeconds < 1 || options.RequestTimeoutSeconds > options.TimeoutSeconds)
        {
            errors.Add($"RequestTimeoutSeconds 必须在 1-{options.TimeoutSeconds} 范围内，当前值: {options.RequestTimeoutSeconds}");
        }

        // 隔离舱配置
        if (options.BulkheadMaxParallelization is < 1 or > 100)
        {
            errors.Add($"BulkheadMaxParallelization 必须在 1-100 范围内，当前值: {options.BulkheadMaxParallelization}");
        }

        if (options.BulkheadMaxQueuingActions is < 0 or > 100)
        {
            errors.Add($"BulkheadMaxQueuingActions 必须在 0-100 范围内，当前值: {options.BulkheadMaxQueuingActions}");
        }
    }
}
