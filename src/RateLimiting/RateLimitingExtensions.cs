using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Logging;
using SyleZo.Core.RateLimiting.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SyleZo.Core.RateLimiting;

/// <summary>
/// 限流服务扩展方法（轻量版）。
/// </summary>
public static class RateLimitingExtensions
{
    /// <summary>
    /// 添加 SyleZo 限流服务。
    /// </summary>
    public static IServiceCollection AddSyleZoRateLimiting(
        this IServiceCollection services,
        Action<RateLimitingOptions>? configure = null)
    {
        // Registers the options with their configured validator. A configure delegate runs in
        // addition to this registration.
        services.AddConfigurableOptions<RateLimitingOptions>();

        if (configure != null)
        {
            // Only applied when a delegate is given. Otherwise the options come solely from the
            // registered configuration.
            services.Configure(configure);
        }

        Log.Debug("[RateLimiting] 限流模块已注册");

        return services;
    }
}
