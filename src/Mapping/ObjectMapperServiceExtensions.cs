/*
 * Registers the Mapster-based IObjectMapper as a singleton, along with an IMappingConfigurator
 * around that same instance and a hosted service. The mapper factory runs on first resolve. It
 * reads MappingOptions, applies them to a new TypeAdapterConfig, and adds the type mappings named
 * in the options. It then runs configureMappings and configureTypeAdapter and publishes the mapper
 * to ObjectMapperExtensions. Because the hosted service depends on IObjectMapper, host start
 * forces that resolve.
 */
using System;
using Mapster;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Mapping;

/// <summary>
/// 对象映射服务扩展
/// </summary>
public static class ObjectMapperServiceExtensions
{
    /// <summary>
    /// 添加ETure对象映射
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configure">配置选项</param>
    /// <param name="configureTypeAdapter">配置类型适配器</param>
    /// <param name="configureMappings">配置映射规则</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddSyleZoObjectMapper(
        this IServiceCollection services,
        Action<MappingOptions>? configure = null,
        Action<TypeAdapterConfig>? configureTypeAdapter = null,
        Action<MappingConfigurationBuilder>? configureMappings = null)
    {
        // 使用ETure统一配置扩展方法
        services.AddConfigurableOptions<MappingOptions>();

        // Applied only when given, on top of whatever AddConfigurableOptions registered.
        if (configure != null)
        {
            services.Configure(configure);
        }

        // 注册对象映射器
        services.TryAddSingleton<IObjectMapper>(provider =>
        {
            var options = provider.GetRequiredService<IOptions<MappingOptions>>().Value;
            var meterFactory = provider.GetService<System.Diagnostics.Metrics.IMeterFactory>();

            Log.Information("[ObjectMapper] 注册对象映射器 (Mapster) | IgnoreNullValues: {IgnoreNull} | EnableLogging: {EnableLogging} | EnableMetrics: {EnableMetrics}",
                options.IgnoreNullValues, options.EnableLogging, options.EnableMetrics);

            var config = new TypeAdapterConfig();
            // Global defaults for every pair: reference tracking follows EnableDeepMapping, null
            // source values are skipped when IgnoreNullValues is set, and nesting stops at
            // MaxRecursionDepth.
            config.Default.PreserveReference(options.EnableDeepMapping)
                  .IgnoreNullValues(options.IgnoreNullValues)
                  .MaxDepth(options.MaxRecursionDepth);

            if (options.IgnoreReadOnlyProperties)
            {
                config.Default.IgnoreAttribute(typeof(System.ComponentModel.ReadOnlyAttribute));
            }

            var typeMapper = new MappingConfigurationBuilder(config);
            foreach (var mappingType in options.TypeMappings)
            {
                // Type.GetType returns null rather than throwing for an unknown name, so a bad
                // entry is logged and skipped. Names outside the calling assembly and the core
                // library need an assembly-qualified form.
                var sourceType = Type.GetType(mappingType.SourceType);
                var destType = Type.GetType(mappingType.DestinationType);
                if (sourceType != null && destType != null)
                {
                    typeMapper.AddDynamicMapping(sourceType, destType);
                }
                else
                {
                    Log.Warning("[ObjectMapper] 无法加载类型映射: {SourceType} -> {DestinationType}",
                        mappingType.SourceType, mappingType.DestinationType);
                }
            }

            // Order matters: mappings from options come first, then code mappings, then raw
            // adapter tweaks, so each later step works on top of the earlier ones.
            configureMappings?.Invoke(typeMapper);

            configureTypeAdapter?.Invoke(config);

            var objectMapper = new MapsterObjectMapper(options, config, meterFactory);

            // 设置扩展方法的静态映射器
            ObjectMapperExtensions.SetMapper(objectMapper);

            return objectMapper;
        });

        // 注册运行时映射配置器（包装同一个 IObjectMapper）
        services.TryAddSingleton<IMappingConfigurator>(provider =>
            new MappingConfigurator(provider.GetRequiredService<IObjectMapper>()));

        // The mapper is resolved at host start, so the static extensions use it from then on
        // instead of creating an unconfigured default one.
        services.AddHostedService<ObjectMapperStartup>();

        return services;
    }
}

/// <summary>
/// 启动时设置扩展方法的静态映射器
/// </summary>
internal sealed class ObjectMapperStartup(IObjectMapper mapper) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Constructing this service resolves IObjectMapper, which runs the factory above on first
        // use. This call sets whatever instance the container returned.
        ObjectMapperExtensions.SetMapper(mapper);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is undone on stop, so the static mapper stays set.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
