namespace SyleZo.Core.DomainEvents;

/// <summary>
/// 域事件处理器接口
/// </summary>
/// <typeparam name="TEvent">域事件类型（AOT 兼容：使用 IDomainEvent 约束替代 INotification）</typeparam>
public interface IDomainEventHandler<in TEvent> where TEvent : IDomainEvent
{
    /// <summary>
    /// 处理域事件
    /// </summary>
    Task HandleAsync(TEvent domainEvent, CancellationToken cancellationToken = default);
}
