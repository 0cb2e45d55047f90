namespace SyleZo.Core.EventBus;

/// <summary>
/// 集成事件接口（用于分布式事件总线）
/// </summary>
public interface IIntegrationEvent
{
    /// <summary>
    /// 事件唯一标识
    /// </summary>
    string EventId { get; }

    /// <summary>
    /// 事件发生时间
    /// </summary>
    DateTime OccurredAt { get; }

    /// <summary>
    /// 事件源（发布服务名称）
    /// </summary>
    string Source { get; }
}
