/*
 * Publishes domain events by resolving every registered IDomainEventHandler<TEvent> from one
 * process-wide service provider and awaiting each handler. Configure stores that provider in
 * shared static state, so it must run before PublishAsync; until then publishing only logs a
 * warning and returns.
 */
using SyleZo.Core.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace SyleZo.Core.DomainEvents;

/// <summary>
/// 领域事件发布静态类。
/// </summary>
/// <remarks>简化领域事件的发布流程，从服务提供程序中获取事件处理器。
/// 提供静态方法快速发布领域事件.</remarks>
public static class DomainEvents
{
    /// <summary>
    /// Shared by all callers; a later Configure call replaces it for every later publish.
    /// </summary>
    private static IServiceProvider? _serviceProvider;

    /// <summary>
    /// 配置服务提供程序.
    /// </summary>
    /// <param name="serviceProvider">用于发布领域事件的服务提供程序.</param>
    public static void Configure(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// 发布领域事件.
    /// </summary>
    /// <typeparam name="TEvent">事件类型.</typeparam>
    /// <param name="domainEvent">领域事件.</param>
    /// <param name="cancellationToken">取消操作通知.</param>
    public static async Task PublishAsync<TEvent>(TEvent domainEvent, CancellationToken cancellationToken = default)
        where TEvent : IDomainEvent
    {
        if (_serviceProvider == null)
        {
            Log.Warning("[DomainEvents] 服务提供者未配置，事件未发布: {EventType}", typeof(TEvent).Name);
            return;
        }

        var handlers = _serviceProvider.GetServices<IDomainEventHandler<TEvent>>();
        foreach (var handler in handlers)
        {
            // Handlers run one at a time, and each has its own catch, so one failing or cancelled
            // handler is logged and the rest still run.
            try
            {
                await handler.HandleAsync(domainEvent, cancellationToken);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[DomainEvents] 事件处理器异常: {HandlerType}", handler.GetType().Name);
            }
        }
    }
}
