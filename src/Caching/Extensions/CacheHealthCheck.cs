/*
 * Reports the cache's health by resolving the cache and an optional Redis multiplexer on each
 * call, then choosing the Redis or in-memory path from CacheOptions.IsRedis. Both paths write a
 * uniquely named key with a 10-second expiry, read it back and compare the value, then run their
 * own checks. Finally they consult the optional metrics collector, and the first failing check
 * returns Degraded. Metrics gathered up front are attached as result data, and any exception that
 * escapes a path becomes the registration's failure status.
 */
namespace SyleZo.Core.Caching.Extensions;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using SyleZo.Core.Caching.Configuration;
using SyleZo.Core.Caching.Metrics;
using SyleZo.Core.Logging;
using SyleZo.Core.Exceptions;

/// <summary>
/// 缓存健康检查
/// </summary>
public class CacheHealthCheck : IHealthCheck
{
    private readonly IServiceProvider _services;
    private readonly CacheOptions _options;
    /// <summary>
    /// Reassigned on every CheckHealthAsync call before either path runs, and the memory path reads
    /// it, so this assignment must come first.
    /// </summary>
    private ICache _cache = null!;
    /// <summary>
    /// Null when no multiplexer is registered, in which case the Redis path reports Unhealthy
    /// without touching a connection.
    /// </summary>
    private IConnectionMultiplexer? _redisConnection;
    /// <summary>
    /// Optional. When it is absent, both the metric data and the metric-based degradation are
    /// skipped.
    /// </summary>
    private readonly ICacheMetrics? _metrics;

    /// <summary>
    /// 构造函数
    /// </summary>
    public CacheHealthCheck(
        IServiceProvider services,
        IOptions<CacheOptions> options,
        ICacheMetrics? metrics = null)
    {
        _services = Ensure.NotNull(services, nameof(services));
        _options = Ensure.NotNull(options, nameof(options)).Value;
        _metrics = metrics;
    }

    /// <inheritdoc />
    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        // Any unexpected exception, including one from the memory read/write test, becomes
        // the registration's failure status instead of escaping the health check. ICache and the
        // multiplexer are resolved here, so a cache that cannot be built is reported the same way.
        try
        {
            _cache = _services.GetRequiredService<ICache>();
            // GetService returns null instead of throwing, unlike GetRequiredService above, so the
            // missing-connection case is left to the Redis path.
            _redisConnection = _services.GetService<IConnectionMultiplexer>();
            // The same dictionary is filled with metrics first and later by the chosen path, and
            // it is attached to the Degraded and Healthy results those paths return.
            var data = new Dictionary<string, object>();

            // 添加指标数据
            AddMetricsData(data);

            if (_options.IsRedis)
            {
                return await CheckRedisHealthAsync(data, cancellationToken);
            }

            return await CheckMemoryHealthAsync(data, cancellationToken);
        }
        catch (Exception ex)
        {
            Log.Error("[CacheHealthCheck] 健康检查异常: {Error}", ex.Message);

            // Uses the registration's FailureStatus, so with AddCacheHealthCheck's default an
            // unexpected error reads as Unhealthy. The explicit Unhealthy results inside the paths
            // ignore that setting.
            return new HealthCheckResult(context.Registration.FailureStatus, "缓存健康检查异常", ex);
        }
    }

    private void AddMetricsData(Dictionary<string, object> data)
    {
        // Errors while reading metrics are only logged, so a broken collector leaves the metric
        // entries out of the data but never fails the check.
        if (_metrics == null) return;

        try
        {
            var snapshot = _metrics.GetSnapshot();
            data["hitCount"] = snapshot.HitCount;
            data["missCount"] = snapshot.MissCount;
            data["hitRate"] = snapshot.HitRate;
            data["avgLatencyMs"] = snapshot.AverageLatency.TotalMilliseconds;
            data["emaLatencyMs"] = _metrics.GetEmaLatencyMs();
            data["errorCount"] = snapshot.ErrorCount;
            data["totalRequests"] = snapshot.TotalOperations;
        }
        catch (Exception ex)
        {
            Log.Warning("[CacheHealthCheck] 获取指标数据失败: {Error}", ex.Message);
        }
    }

    private async Task<HealthCheckResult> CheckRedisHealthAsync(
        Dictionary<string, object> data,
        CancellationToken cancellationToken)
    {
        if (_redisConnection == null)
        {
            return HealthCheckResult.Unhealthy("Redis 连接未初始化");
        }

        try
        {
            // The ping time is written to the data before the connection state is examined, so it
            // also appears in the disconnected Degraded result.
            var db = _redisConnection.GetDatabase(_options.RedisDatabase);

            // 测试连接
            var latency = await db.PingAsync();
            data["type"] = "Redis";
            data["database"] = _options.RedisDatabase;
            data["latencyMs"] = latency.TotalMilliseconds;

            // 检查连接状态
            if (!_redisConnection.IsConnected)
            {
                Log.Warning("[CacheHealthCheck] Redis 未连接");
                return HealthCheckResult.Degraded(
                    "Redis 连接断开",
                    data: data);
            }

            // 简单读写测试
            var testKey = $"health:check:{Guid.NewGuid():N}";
            var testValue = DateTimeOffset.UtcNow.ToString("O");

            // The 10-second expiry removes the key even if the delete below never runs. The GUID
            // suffix keeps concurrent checks from reading each other's value.
            await db.StringSetAsync(testKey, testValue, TimeSpan.FromSeconds(10));
            var retrieved = await db.StringGetAsync(testKey);

            await db.KeyDeleteAsync(testKey);

            // A value that was lost or changed between the write and the read gives Degraded, not
            // Unhealthy.
            if (retrieved != testValue)
            {
                Log.Warning("[CacheHealthCheck] Redis 读写测试失败");
                return HealthCheckResult.Degraded(
                    "Redis 读写测试失败",
                    data: data);
            }

            Log.Debug("[CacheHealthCheck] Redis 健康, 延迟: {Latency}ms", latency.TotalMilliseconds);

            // 检查延迟
            if (latency.TotalMilliseconds > 100)
            {
                // A ping above 100 ms, for example 120.5 ms, degrades the result even when the
                // read/write test passed, and the metric checks are then not consulted.
                return HealthCheckResult.Degraded(
                    $"Redis 延迟过高: {latency.TotalMilliseconds:F2}ms",
                    data: data);
            }

            // 检查指标
            var metricsResult = EvaluateMetricsHealth(data);
            // A non-null metric result replaces the Healthy result. Null means the metrics raised
            // no concern or could not be read.
            if (metricsResult != null)
            {
                return metricsResult.Value;
            }

            return HealthCheckResult.Healthy("Redis 缓存正常", data);
        }
        catch (RedisConnectionException ex)
        {
            // Only connection failures become Unhealthy here. Other Redis errors reach the catch
            // in CheckHealthAsync and take the registration's failure status.
            Log.Error("[CacheHealthCheck] Redis 连接异常: {Error}", ex.Message);

            return HealthCheckResult.Unhealthy(
                $"Redis 连接异常: {ex.Message}",
                ex);
        }
    }

    private async Task<HealthCheckResult> CheckMemoryHealthAsync(
        Dictionary<string, object> data,
        CancellationToken cancellationToken)
    {
        data["type"] = "Memory";

        // 简单读写测试
        var testKey = $"health:check:{Guid.NewGuid():N}";
        var testValue = DateTimeOffset.UtcNow.ToString("O");

        // Unlike the Redis path, this test goes through the resolved ICache and passes the
        // cancellation token.
        await _cache.SetAsync(testKey, testValue, TimeSpan.FromSeconds(10), cancellationToken);
        var retrieved = await _cache.GetAsync<string>(testKey, cancellationToken);

        await _cache.RemoveAsync(testKey, cancellationToken);

        if (retrieved != testValue)
        {
            Log.Warning("[CacheHealthCheck] 内存缓存读写测试失败");
            return HealthCheckResult.Degraded(
                "内存缓存读写测试失败",
                data: data);
        }

        // Only a HybridCache has its subscription state checked, and only after the read/write
        // test has passed. Any other ICache skips this step.
        if (_cache is HybridCache hybrid && !hybrid.IsSubscriptionHealthy)
        {
            Log.Warning("[CacheHealthCheck] HybridCache L1 同步订阅异常");
            return HealthCheckResult.Degraded(
                "L1 同步订阅异常",
                data: data);
        }

        Log.Debug("[CacheHealthCheck] 内存缓存健康");

        var metricsResult = EvaluateMetricsHealth(data);
        if (metricsResult != null)
        {
            return metricsResult.Value;
        }

        return HealthCheckResult.Healthy("内存缓存正常", data);
    }

    /// <summary>
    /// 根据指标评估健康状态
    /// </summary>
    private HealthCheckResult? EvaluateMetricsHealth(Dictionary<string, object> data)
    {
        if (_metrics == null) return null;

        try
        {
            var snapshot = _metrics.GetSnapshot();

            // 操作总数过少时跳过指标检查
            if (snapshot.TotalOperations < 10)
                return null;

            // 命中率过低
            if (snapshot.HitRate < 0.3)
            {
                // A hit rate below 0.3 degrades the result. For example, 20 hits and 80 misses
                // give 0.2, shown as 20.0%.
                return HealthCheckResult.Degraded(
                    $"缓存命中率过低: {snapshot.HitRate:P1}",
                    data: data);
            }

            // 平均延迟过高 (超过 50ms)
            if (snapshot.AverageLatency.TotalMilliseconds > 50)
            {
                return HealthCheckResult.Degraded(
                    $"缓存延迟过高: {snapshot.AverageLatency.TotalMilliseconds:F1}ms",
                    data: data);
            }

            // 错误率过高
            if (snapshot.ErrorCount > 0 && snapshot.TotalOperations > 0)
            {
                // Errors are divided by TotalOperations. 2 errors over 100 operations give 0.02,
                // which is above the 0.01 limit, so the result is Degraded. 1 error gives exactly
                // 0.01 and passes.
                var errorRate = (double)snapshot.ErrorCount / snapshot.TotalOperations;
                if (errorRate > 0.01)
                {
                    return HealthCheckResult.Degraded(
                        $"缓存错误率过高: {errorRate:P1}",
                        data: data);
                }
            }
        }
        catch (Exception ex)
        {
            // A failed evaluation is only logged and treated as no concern.
            Log.Warning("[CacheHealthCheck] 评估指标健康状态失败: {Error}", ex.Message);
        }

        return null;
    }
}
