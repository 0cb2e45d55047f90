/*
 * Registers the multi-tenancy options, an optional extra options delegate, a scoped tenant context
 * and a singleton tenant resolver, and adds the tenant-identifying middleware to the request
 * pipeline. AddSyleZoMultiTenancy must run at startup before UseMultiTenancy, so the middleware
 * can be given these services on each request.
 */
using SyleZo.Core.Configuration.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SyleZo.Core.MultiTenancy;

/// <summary>
/// 多租户服务注册扩展
/// </summary>
public static class MultiTenancyExtensions
{
    /// <summary>
    /// 注册多租户相关服务
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configure">额外的配置委托（可选）</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddSyleZoMultiTenancy(this IServiceCollection services,
        Action<MultiTenancyOptions>? configure = null)
    {
        services.AddConfigurableOptions<MultiTenancyOptions>(null);

        if (configure != null)
        {
            services.Configure(configure);
        }

        // TryAdd keeps any ITenantContext or ITenantResolver that was registered earlier, so a
        // custom resolver added first takes the place of the default one.
        services.TryAddScoped<ITenantContext, TenantContext>();
        services.TryAddSingleton<ITenantResolver, DefaultTenantResolver>();

        return services;
    }

    /// <summary>
    /// 启用多租户识别中间件
    /// </summary>
    /// <param name="app">应用程序构建器</param>
    /// <returns>应用程序构建器</returns>
    public static IApplicationBuilder UseMultiTenancy(this IApplicationBuilder app)
    {
        return app.UseMiddleware<TenantMiddleware>();
    }
}
