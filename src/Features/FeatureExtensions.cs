using SyleZo.Core.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SyleZo.Core.Features;

/// <summary>
/// Feature Flag 扩展方法。
/// </summary>
public static class FeatureExtensions
{
    /// <summary>
    /// 添加 SyleZo Feature Flag 支持。
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configuration">配置（可选，读取其中的 "Features" 节）</param>
    /// <returns>服务集合</returns>
    /// <example>
    /// <code>
    /// builder.Services.AddSyleZoFeatures(builder.Configuration);
    /// </code>
    /// appsettings.json:
    /// <code>
    /// {
    ///   "Features": {
    ///     "Items": {
    ///       "EnableRateLimit": true,
    ///       "EnableTracing": false
    ///     }
    ///   }
    /// }
    /// </code>
    /// </example>
    public static IServiceCollection AddSyleZoFeatures(
        this IServiceCollection services,
        IConfiguration? configuration = null)
    {
        if (configuration != null)
        {
            services.Configure<FeatureOptions>(configuration.GetSection(FeatureOptions.SectionName));
        }
        else
        {
            // Options are registered with their defaults, so IOptionsMonitor<FeatureOptions> still
            // resolves when no configuration is passed.
            services.Configure<FeatureOptions>(_ => { });
        }

        // TryAdd keeps any IFeatureManager registered earlier. Calling this again only adds
        // another options binding and another log line.
        services.TryAddSingleton<IFeatureManager, FeatureManager>();

        Log.Information("[Features] 功能开关服务已注册");
        return services;
    }
}
