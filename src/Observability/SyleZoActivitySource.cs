using System.Diagnostics;

namespace SyleZo.Core.Observability;

/// <summary>
/// SyleZo ActivitySource 静态包装器，提供统一的 Span 创建入口
/// </summary>
/// <remarks>
/// 每个 ActivitySource 可以创建多种类型的 Span，适用于不同的追踪场景。
/// </remarks>
public static class SyleZoActivitySource
{
    /// <summary>
    /// 数据库操作的 ActivitySource
    /// </summary>
    public static readonly ActivitySource Database = new("SyleZo.Database", "1.0.0");

    /// <summary>
    /// Redis 操作的 ActivitySource
    /// </summary>
    public static readonly ActivitySource Redis = new("SyleZo.Redis", "1.0.0");

    /// <summary>
    /// gRPC 客户端调用的 ActivitySource
    /// </summary>
    public static readonly ActivitySource GrpcClient = new("SyleZo.GrpcClient", "1.0.0");

    /// <summary>
    /// 消息队列（RabbitMQ等）的 ActivitySource
    /// </summary>
    public static readonly ActivitySource Messaging = new("SyleZo.Messaging", "1.0.0");

    /// <summary>
    /// 业务逻辑操作的 ActivitySource
    /// </summary>
    public static readonly ActivitySource Business = new("SyleZo.Business", "1.0.0");

    /// <summary>
    /// 通用组件操作的 ActivitySource
    /// </summary>
    public static readonly ActivitySource Component = new("SyleZo.Component", "1.0.0");

    /// <summary>
    /// 所有 ActivitySource 实例（用于批量操作，如释放）
    /// </summary>
    private static readonly ActivitySource[] AllSources =
    [
        Database,
        Redis,
        GrpcClient,
        Messaging,
        Business,
        Component
    ];

    /// <summary>
    /// 释放所有 ActivitySource（建议在应用程序关闭时调用）
    /// </summary>
    public static void DisposeAll()
    {
        // This relies on AllSources being declared after the six source fields. Static
        // initializers run in textual order, so moving the array above them would fill it with
        // nulls. Once disposed, these sources start no more activities, and the TracingSpans
        // helpers return null.
        foreach (var source in AllSources)
        {
            source.Dispose();
        }
    }
}
