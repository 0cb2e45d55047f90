/*
 * Binds BackgroundJobOptions, optionally layers a code delegate on top, then registers
 * BackgroundJobScheduler as a hosted service so the host starts it with the application.
 */
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace SyleZo.Core.BackgroundJobs;

/// <summary>
/// 后台任务扩展方法
/// </summary>
public static class BackgroundJobExtensions
{
    /// <summary>
    /// 注册后台任务调度器
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configure">配置委托（可选）</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddSyleZoBackgroundJobs(
        this IServiceCollection services,
        Action<BackgroundJobOptions>? configure = null)
    {
        services.AddConfigurableOptions<BackgroundJobOptions>();
        if (configure != null)
        {
            // This is registered after AddConfigurableOptions, so under the standard options
            // pipeline it runs later and its values override earlier ones.
            services.Configure(configure);
        }

        services.AddHostedService<BackgroundJobScheduler>();

        Log.Information("[BackgroundJobs] 后台任务调度器已注册");

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
