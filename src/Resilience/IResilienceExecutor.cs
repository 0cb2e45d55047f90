namespace SyleZo.Core.Resilience;

/// <summary>
/// 统一的弹性执行门面 - 替代直接使用 Polly 抽象
/// </summary>
/// <remarks>
/// <para>
/// 提供重试、断路器、超时等弹性能力的统一入口。
/// 通过工厂模式封装 Polly 的复杂性，提供说人话的 API。
/// </para>
/// <para>
/// 设计原则:
/// - 消息传输使用 RetryPolicy + CircuitBreaker
/// - 业务API使用 CircuitBreaker + TimeoutPolicy (无重试)
/// - 内部方法使用 RetryPolicy
/// </para>
/// </remarks>
public interface IResilienceExecutor
{
    /// <summary>
    /// 使用命名策略执行操作 (推荐方式)
    /// </summary>
    /// <typeparam name="T">返回类型</typeparam>
    /// <param name="action">要执行的操作</param>
    /// <param name="policyName">预配置的策略名称 (如 "external-api-http", "message-publish-retry")</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> action,
        string? policyName = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 执行无返回值操作
    /// </summary>
    Task ExecuteAsync(
        Func<CancellationToken, Task> action,
        string? policyName = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 使用 Polly IAsyncPolicy 直接执行操作 (最大灵活性)
    /// </summary>
    /// <typeparam name="T">返回类型</typeparam>
    /// <param name="policy">Polly 策略</param>
    /// <param name="action">要执行的操作</param>
    /// <param name="policyName">可选的策略名称用于日志</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <exception cref="ArgumentNullException">当 policy 为 null 时抛出</exception>
    Task<T> ExecuteAsync<T>(
        Polly.IAsyncPolicy policy,
        Func<CancellationToken, Task<T>> action,
        string? policyName = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 执行无返回值操作
    /// </summary>
    /// <exception cref="ArgumentNullException">当 policy 为 null 时抛出</exception>
    Task ExecuteAsync(
        Polly.IAsyncPolicy policy,
        Func<CancellationToken, Task> action,
        string? policyName = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 使用自定义配置执行操作
    /// </summary>
    /// <typeparam name="T">返回类型</typeparam>
    Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> action,
        Action<ResilienceOptions> configure,
        string? policyName = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 使用预配置的选项执行操作
    /// </summary>
    Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> action,
        ResilienceOptions preset,
        string? policyName = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 使用自定义配置执行无返回值操作
    /// </summary>
    Task ExecuteAsync(
        Func<CancellationToken, Task> action,
        Action<ResilienceOptions> configure,
        string? policyName = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 使用预配置的选项执行无返回值操作
    /// </summary>
    Task ExecuteAsync(
        Func<CancellationToken, Task> action,
        ResilienceOptions preset,
        string? policyName = null,
        CancellationToken cancellationToken = default);
}
