namespace SyleZo.Core.EventBus;

/// <summary>
/// 集成事件处理器接口
/// </summary>
/// <typeparam name="TEvent">事件类型</typeparam>
public interface IIntegrationEventHandler<in TEvent> where TEvent : class, IIntegrationEvent
{
    /// <summary>
    /// 处理事件
    /// </summary>
    Task HandleAsync(TEvent @event, CancellationToken cancellationToken = default);
}
