namespace SyleZo.Core.Resilience;

/// <summary>
/// 弹性策略预设配置。
/// </summary>
public static class ResiliencePresets
{
    /// <summary>
    /// 默认配置（平衡）。
    /// </summary>
    public static ResilienceOptions Default => new()
    {
        RetryCount = 3,
        RetryIntervalMs = 1000,
        MaxRetryIntervalMs = 30000,
        CircuitBreakerFailureRatio = 0.5,
        CircuitBreakerSamplingDurationSeconds = 30,
        CircuitBreakerBreakDurationSeconds = 30,
        CircuitBreakerExceptionThreshold = 10,
        TimeoutSeconds = 30,
        RequestTimeoutSeconds = 10,
        EnableJitter = true,
        EnableBulkhead = false,
        BulkheadMaxParallelization = 10,
        BulkheadMaxQueuingActions = 0
    };

    /// <summary>
    /// 激进配置（高可用性）。
    /// </summary>
    public static ResilienceOptions Aggressive => new()
    {
        RetryCount = 5,
        RetryIntervalMs = 500,
        MaxRetryIntervalMs = 15000,
        CircuitBreakerFailureRatio = 0.3,
        CircuitBreakerSamplingDurationSeconds = 20,
        CircuitBreakerBreakDurationSeconds = 15,
        CircuitBreakerExceptionThreshold = 5,
        TimeoutSeconds = 60,
        RequestTimeoutSeconds = 20,
        EnableJitter = true,
        EnableBulkhead = false,
        BulkheadMaxParallelization = 20,
        BulkheadMaxQueuingActions = 5
    };

    /// <summary>
    /// 保守配置（快速失败）。
    /// </summary>
    public static ResilienceOptions Conservative => new()
    {
        RetryCount = 1,
        RetryIntervalMs = 2000,
        MaxRetryIntervalMs = 60000,
        CircuitBreakerFailureRatio = 0.7,
        CircuitBreakerSamplingDurationSeconds = 60,
        CircuitBreakerBreakDurationSeconds = 60,
        CircuitBreakerExceptionThreshold = 20,
        TimeoutSeconds = 15,
        RequestTimeoutSeconds = 5,
        EnableJitter = true,
        EnableBulkhead = false,
        BulkheadMaxParallelization = 5,
        BulkheadMaxQueuingActions = 0
    };

    /// <summary>
    /// 无重试配置（仅熔断和超时）。
    /// </summary>
    public static ResilienceOptions NoRetry => new()
    {
        RetryCount = 0,
        RetryIntervalMs = 1000,
        MaxRetryIntervalMs = 30000,
        CircuitBreakerFailureRatio = 0.5,
        CircuitBreakerSamplingDurationSeconds = 30,
        CircuitBreakerBreakDurationSeconds = 30,
        CircuitBreakerExceptionThreshold = 10,
        TimeoutSeconds = 30,
        RequestTimeoutSeconds = 10,
        EnableJitter = false,
        EnableBulkhead = false,
        BulkheadMaxParallelization = 10,
        BulkheadMaxQueuingActions = 0
    };

    /// <summary>
    /// 关键服务配置（最大弹性）。
    /// </summary>
    public static ResilienceOptions Critical => new()
    {
        RetryCount = 5,
        RetryIntervalMs = 300,
        MaxRetryIntervalMs = 10000,
        CircuitBreakerFailureRatio = 0.2,
        CircuitBreakerSamplingDurationSeconds = 15,
        CircuitBreakerBreakDurationSeconds = 10,
        CircuitBreakerExceptionThreshold = 3,
        TimeoutSeconds = 120,
        RequestTimeoutSeconds = 30,
        EnableJitter = true,
        EnableBulkhead = true,
        BulkheadMaxParallelization = 15,
        BulkheadMaxQueuingActions = 10
    };

    /// <summary>
    /// 数据库访问配置。
    /// </summary>
    public static ResilienceOptions Database => new()
    {
        RetryCount = 3,
        RetryIntervalMs = 100,
        MaxRetryIntervalMs = 5000,
        CircuitBreakerFailureRatio = 0.4,
        CircuitBreakerSamplingDurationSeconds = 20,
        CircuitBreakerBreakDurationSeconds = 20,
        CircuitBreakerExceptionThreshold = 5,
        TimeoutSeconds = 10,
        RequestTimeoutSeconds = 5,
        EnableJitter = true,
        EnableBulkhead = true,
        BulkheadMaxParallelization = 50,
        BulkheadMaxQueuingActions = 20
    };

    /// <summary>
    /// 外部服务配置。
    /// </summary>
    public static ResilienceOptions ExternalService => new()
    {
        RetryCount = 2,
        RetryIntervalMs = 2000,
        MaxRetryIntervalMs = 30000,
        CircuitBreakerFailureRatio = 0.6,
        CircuitBreakerSamplingDurationSeconds = 30,
        CircuitBreakerBreakDurationSeconds = 30,
        CircuitBreakerExceptionThreshold = 5,
        TimeoutSeconds = 45,
        RequestTimeoutSeconds = 15,
        EnableJitter = true,
        EnableBulkhead = false,
        BulkheadMaxParallelization = 10,
        BulkheadMaxQueuingActions = 0
    };

    /// <summary>
    /// 后台任务配置。
    /// </summary>
    public static ResilienceOptions Background => new()
    {
        RetryCount = 3,
        RetryIntervalMs = 5000,
        MaxRetryIntervalMs = 60000,
        CircuitBreakerFailureRatio = 0.5,
        CircuitBreakerSamplingDurationSeconds = 60,
        CircuitBreakerBreakDurationSeconds = 60,
        CircuitBreakerExceptionThreshold = 10,
        TimeoutSeconds = 300,
        RequestTimeoutSeconds = 60,
        EnableJitter = true,
        EnableBulkhead = true,
        BulkheadMaxParallelization = 5,
        BulkheadMaxQueuingActions = 10
    };
}
