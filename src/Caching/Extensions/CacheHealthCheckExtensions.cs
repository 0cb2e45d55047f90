namespace SyleZo.Core.Caching.Extensions;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using SyleZo.Core.Caching.Configuration;

/// <summary>
/// 缓存健康检查注册扩展
/// </summary>
public static class CacheHealthCheckExtensions
{
    /// <summary>
    /// 注册缓存健康检查
    /// </summary>
    public static IHealthChecksBuilder AddCacheHealthCheck(
        this IHealthChecksBuilder builder,
        string name = "cache",
        HealthStatus? failureStatus = null,
        IEnumerable<string>? tags = null)
    {
        // The check resolves CacheHealthCheck from DI, so ICache and IOptions<CacheOptions> must be
        // registered. Failures count as Unhealthy unless changed, and the default tags put the
        // check in "ready" probes.
        return builder.AddCheck<CacheHealthCheck>(
            name,
            failureStatus ?? HealthStatus.Unhealthy,
            tags: tags ?? ["ready", "cache"]);
    }
}
