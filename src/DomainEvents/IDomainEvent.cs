namespace SyleZo.Core.DomainEvents;

/// <summary>
/// 领域事件基接口
/// </summary>
public interface IDomainEvent
{
    /// <summary>
    /// 事件发生时间
    /// </summary>
    /// <remarks>域事件携带关键时间信息以保证可追溯性；不使用注入 IDateTimeProvider，理由：① 事件对象通常手动创建而非 DI; ② DateTime.UtcNow 在事件发布场景已足够精确。</remarks>
    DateTime OccurredAt { get; }
}
