/*
 * Runs caller delegates either through Polly v8 pipelines, made of an optional exponential retry
 * and a circuit breaker, or through a Polly IAsyncPolicy the caller supplies. The public overloads
 * differ only in where the options come from: the construction-time default, a given preset, or a
 * copy of ResiliencePresets.Default altered by a configure delegate. All of these feed
 * ExecuteCoreAsync, which adds an overall timeout. Pipelines are cached per options value, so
 * callers whose options compare equal share one pipeline, including its circuit breaker state.
 * Void overloads are wrapped into int-returning delegates so that they reuse the generic paths.
 */
using System.Collections.Concurrent;
using SyleZo.Core.Logging;
using Polly;
using Polly.CircuitBreaker;
using Polly.Retry;

namespace SyleZo.Core.Resilience;

/// <summary>
/// 弹性执行器实现
/// 
/// 使用 Polly v8 ResiliencePipeline 构建弹性策略（重试 + 熔断器）。
/// 
/// 使用示例：
/// <code>
/// // 在 Feign 客户端中使用
/// public class WeatherClient : FeignClientBase
/// {
///     private readonly IResilienceExecutor _resilience;
///     
///     public async Task&lt;WeatherData&gt; GetWeatherAsync(string city)
///     {
///         return await _resilience.ExecuteAsync(
///             async ct => await ExecuteAndDecodeAsync(
///                 HttpMethod.Get, 
///                 $"/weather?city={city}", 
///                 cancellationToken: ct),
///             ResiliencePresets.ConservativeHttp,
///             "WeatherApi");
///     }
/// }
/// </code>
/// </summary>
internal sealed class ResilienceExecutor : IResilienceExecutor
{
	private readonly ResilienceOptions _defaultOptions;
	/// <summary>
	/// Keyed by the options type's equality, so two options objects that compare equal map to one
	/// pipeline and one breaker, whatever policyName the callers pass.
	/// </summary>
	private readonly ConcurrentDictionary<ResilienceOptions, ResiliencePipeline> _pipelineCache = new();

	/// <summary>
	/// 构造函数
	/// </summary>
	/// <param name="defaultOptions">默认配置，未指定时使用</param>
	public ResilienceExecutor(ResilienceOptions? defaultOptions = null)
	{
		// A null argument falls back to the shared default preset.
		_defaultOptions = defaultOptions ?? ResiliencePresets.Default;
	}

	/// <inheritdoc />
	public Task<T> ExecuteAsync<T>(
		Func<CancellationToken, Task<T>> action,
		string? policyName = null,
		CancellationToken cancellationToken = default)
	{
		return ExecuteCoreAsync(_defaultOptions, action, policyName, cancellationToken);
	}

	/// <inheritdoc />
	public Task ExecuteAsync(
		Func<CancellationToken, Task> action,
		string? policyName = null,
		CancellationToken cancellationToken = default)
	{
		return ExecuteCoreAsync(_defaultOptions, action, policyName, cancellationToken);
	}

	/// <inheritdoc />
	public Task<T> ExecuteAsync<T>(
		IAsyncPolicy policy,
		Func<CancellationToken, Task<T>> action,
		string? policyName = null,
		CancellationToken cancellationToken = default)
	{
		return ExecutePolicyAsync(policy, action, policyName, cancellationToken);
	}

	/// <inheritdoc />
	public Task ExecuteAsync(
		IAsyncPolicy policy,
		Func<CancellationToken, Task> action,
		string? policyName = null,
		CancellationToken cancellationToken = default)
	{
		return ExecutePolicyAsync(policy, action, policyName, cancellationToken);
	}

	/// <inheritdoc />
	public Task<T> ExecuteAsync<T>(
		Func<CancellationToken, Task<T>> action,
		Action<ResilienceOptions> configure,
		string? policyName = null,
		CancellationToken cancellationToken = default)
	{
		// 基于默认预设创建 copy，然后运行配置委托
		var options = ResiliencePresets.Default with { }; // 使用 record 的 with 进行浅拷贝
		// The delegate edits the copy made by the with expression, so ResiliencePresets.Default
		// itself is not changed for other callers; each distinct resulting option set adds another
		// entry to the pipeline cache.
		configure(options);
		return ExecuteCoreAsync(options, action, policyName, cancellationToken);
	}

	/// <inheritdoc />
	public Task ExecuteAsync(
		Func<CancellationToken, Task> action,
		Action<ResilienceOptions> configure,
		string? policyName = null,
		CancellationToken cancellationToken = default)
	{
		var options = ResiliencePresets.Default with { };
		configure(options);
		return ExecuteCoreAsync(options, action, policyName, cancellationToken);
	}

	/// <inheritdoc />
	public Task<T> ExecuteAsync<T>(
		Func<CancellationToken, Task<T>> action,
		ResilienceOptions preset,
		string? policyName = null,
		CancellationToken cancellationToken = default)
	{
		return ExecuteCoreAsync(preset, action, policyName, cancellationToken);
	}

	/// <inheritdoc />
	public Task ExecuteAsync(
		Func<CancellationToken, Task> action,
		ResilienceOptions preset,
		string? policyName = null,
		CancellationToken cancellationToken = default)
	{
		return ExecuteCoreAsync(preset, action, policyName, cancellationToken);
	}

	// ==================== 核心执行逻辑 ====================

	/// <summary>
	/// 执行带弹性策略的异步操作（核心方法）
	/// </summary>
	private async Task<T> ExecuteCoreAsync<T>(
		ResilienceOptions options,
		Func<CancellationToken, Task<T>> action,
		string? policyName,
		CancellationToken cancellationToken)
	{
		// 获取或创建 Pipeline
		var pipeline = GetOrBuildPipeline(options);

		// 创建超时 CancellationTokenSource
		using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// The deadline covers the whole pipeline run, including every retry attempt and backoff
		// delay. With TimeoutSeconds 10, the run is cancelled after 10 seconds even if retries
		// remain. The caller's token can also cancel it, because the source is linked to that
		// token.
		timeoutCts.CancelAfter(TimeSpan.FromSeconds(options.TimeoutSeconds));

		try
		{
			// 使用 Pipeline 的 ExecuteAsync 方法（带 CancellationToken 重载）
			return await pipeline.ExecuteAsync(
				async (ct) => await action(ct).ConfigureAwait(false),
				timeoutCts.Token)
				.ConfigureAwait(false);
		}
		catch (BrokenCircuitException ex)
		{
			// 熔断器开启
			Log.Warning("[Resilience] 熔断器开启（策略 {Policy}）: {Error}",
				policyName ?? "default", ex.Message);
			// The bare throw keeps the original stack. While the breaker is open, the action is
			// not invoked at all.
			throw;
		}
	}

	/// <summary>
	/// 执行带弹性策略的异步操作 - void 版本
	/// </summary>
	private async Task ExecuteCoreAsync(
		ResilienceOptions options,
		Func<CancellationToken, Task> action,
		string? policyName,
		CancellationToken cancellationToken)
	{
		await ExecuteCoreAsync(options, async ct =>
		{
			await action(ct).ConfigureAwait(false);
			// The value is discarded; it only lets the void form reuse the generic pipeline path.
			return 0; // dummy
		}, policyName, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// 使用自定义策略执行（泛型版本）
	/// </summary>
	private static async Task<T> ExecutePolicyAsync<T>(
		IAsyncPolicy policy,
		Func<CancellationToken, Task<T>> action,
		string? policyName,
		CancellationToken cancellationToken)
	{
		try
		{
			// This path applies no timeout and no pipeline cache; all behaviour comes from the
			// supplied policy.
			return await policy.ExecuteAsync(action, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// Cancellation is filtered out above, so only real failures are logged before being
			// rethrown.
			Log.Warning("[ResilienceExecutor] 策略 {Policy} 执行失败: {Error}", policyName ?? "custom", ex.Message);
			throw;
		}
	}

	/// <summary>
	/// 使用自定义策略执行 - void 版本
	/// </summary>
	private static async Task ExecutePolicyAsync(
		IAsyncPolicy policy,
		Func<CancellationToken, Task> action,
		string? policyName,
		CancellationToken cancellationToken)
	{
		await ExecutePolicyAsync(policy, async ct =>
		{
			await action(ct).ConfigureAwait(false);
			return 0; // dummy
		}, policyName, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// 获取或构建 ResiliencePipeline
	/// 
	/// 同一组 ResilienceOptions 复用同一个 Pipeline，
	/// 避免每次调用 Feign/Http 服务时创建新的策略实例
	/// </summary>
	private ResiliencePipeline GetOrBuildPipeline(ResilienceOptions options)
	{
		// Under contention the factory may run more than once, but only one pipeline is stored and
		// returned to every caller.
		return _pipelineCache.GetOrAdd(options, opts => BuildPipeline(opts));
	}

	/// <summary>
	/// 构建 ResiliencePipeline
	/// </summary>
	private static ResiliencePipeline BuildPipeline(ResilienceOptions options)
	{
		var pipelineBuilder = new ResiliencePipelineBuilder();

		// ========== 1. 添加重试策略 ==========
		if (options.RetryCount > 0)
		{
			// Added first, so retry is the outer strategy and the breaker counts each single
			// attempt. BrokenCircuitException is not an OperationCanceledException, so the retry
			// also retries it. With RetryIntervalMs 200, delays grow as 200, 400, 800 ms, capped
			// by MaxRetryIntervalMs, and total attempts equal RetryCount + 1.
			pipelineBuilder.AddRetry(new RetryStrategyOptions
			{
				MaxRetryAttempts = options.RetryCount,
				Delay = TimeSpan.FromMilliseconds(options.RetryIntervalMs),
				MaxDelay = TimeSpan.FromMilliseconds(options.MaxRetryIntervalMs),
				BackoffType = DelayBackoffType.Exponential,
				UseJitter = options.EnableJitter,
				ShouldHandle = new PredicateBuilder()
				               .Handle<Exception>(ex => ex is not OperationCanceledException),
			});
		}

		// ========== 2. 添加熔断器 ==========
		pipelineBuilder.AddCircuitBreaker(new CircuitBreakerStrategyOptions
		{
			FailureRatio = options.CircuitBreakerFailureRatio,
			SamplingDuration = TimeSpan.FromSeconds(options.CircuitBreakerSamplingDurationSeconds),
			MinimumThroughput = Math.Max(2, options.CircuitBreakerExceptionThreshold),
			BreakDuration = TimeSpan.FromSeconds(options.CircuitBreakerBreakDurationSeconds),
			ShouldHandle = new PredicateBuilder()
			               .Handle<Exception>(ex => ex is not OperationCanceledException),
		});

		// The circuit breaker is always present, and its MinimumThroughput is never below 2: a
		// threshold of 1 becomes 2, while a threshold of 5 stays 5.
		return pipelineBuilder.Build();
	}
}
