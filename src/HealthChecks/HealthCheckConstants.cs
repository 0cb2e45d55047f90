namespace SyleZo.Core.HealthChecks;

/// <summary>
/// 健康检查常量定义
/// </summary>
public static class HealthCheckConstants
{
    /// <summary>
    /// 默认健康检查端点路径
    /// </summary>
    public const string DefaultHealthPath = "/health";

    /// <summary>
    /// 默认就绪检查端点路径
    /// </summary>
    public const string DefaultReadyPath = "/health/ready";

    /// <summary>
    /// 默认存活检查端点路径
    /// </summary>
    public const string DefaultLivePath = "/health/live";

    /// <summary>
    /// 存活检查标签
    /// </summary>
    public const string LiveTag = "live";

    /// <summary>
    /// 就绪检查标签
    /// </summary>
    public const string ReadyTag = "ready";

    /// <summary>
    /// 默认超时时间（秒）
    /// </summary>
    public const int DefaultTimeoutSeconds = 5;

    /// <summary>
    /// 默认启动检查超时时间（秒）
    /// </summary>
    public const int DefaultStartupTimeoutSeconds = 240;

    /// <summary>
    /// 默认启动检查端点路径
    /// </summary>
    public const string DefaultStartupPath = "/health/startup";

    /// <summary>
    /// 启动检查标签
    /// </summary>
    public const string StartupTag = "startup";

    /// <summary>
    /// 限流组件检查名称
    /// </summary>
    public const string RateLimitCheckName = "ratelimit";

    /// <summary>
    /// 分布式锁组件检查名称
    /// </summary>
    public const string DistributedLockCheckName = "distributed-lock";
}
