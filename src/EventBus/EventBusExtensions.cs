using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Logging;

namespace SyleZo.Core.EventBus;

/// <summary>
/// 事件总线（RabbitMQ）注册扩展
/// </summary>
public static class EventBusExtensions
{
    /// <summary>
    /// 注册 RabbitMQ 事件总线：<see cref="IEventBus"/> 与消费已注册 <see cref="IIntegrationEventHandler{TIntegrationEvent}"/> 的托管服务
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configure">配置委托（可选，覆盖配置节 "EventBus" 的值）</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddSyleZoEventBus(
        this IServiceCollection services,
        Action<EventBusOptions>? configure = null)
    {
        services.AddConfigurableOptions<EventBusOptions>();

        if (configure != null)
        {
            services.Configure(configure);
        }

        // One connection serves publishing and the consumer's channel
        services.TryAddSingleton<RabbitMqEventBus>();
        services.TryAddSingleton<IEventBus>(sp => sp.GetRequiredService<RabbitMqEventBus>());
        services.AddHostedService<RabbitMqEventConsumerHostedService>();

        Log.Information("[EventBus] RabbitMQ 事件总线已注册");
        return services;
    }
}
