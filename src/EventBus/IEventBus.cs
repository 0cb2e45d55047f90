namespace SyleZo.Core.EventBus;

/// <summary>
/// 事件总线接口（发布/订阅模式）
/// </summary>
public interface IEventBus
{
    /// <summary>
    /// 发布事件
    /// </summary>
    Task PublishAsync<TEvent>(TEvent @event, CancellationToken cancellationToken = default)
        where TEvent : class, IIntegrationEvent;

    /// <summary>
    /// 发布事件批量
    /// </summary>
    Task PublishAsync<TEvent>(IEnumerable<TEvent> events, CancellationToken cancellationToken = default)
        where TEvent : class, IIntegrationEvent;
}
