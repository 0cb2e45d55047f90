using SyleZo.Core.Configuration;

namespace SyleZo.Core.BackgroundJobs;

/// <summary>
/// 后台任务选项
/// </summary>
public class BackgroundJobOptions : IConfigurableOptions<BackgroundJobOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "BackgroundJobs";

    /// <inheritdoc />
    Type IConfigurableOptions<BackgroundJobOptions>.ValidatorType => typeof(BackgroundJobOptionsValidator);

    /// <summary>
    /// 是否启用后台任务
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 工作线程数
    /// </summary>
    public int WorkerCount { get; set; } = 4;

    /// <summary>
    /// 错过触发的容忍阈值（秒）
    /// </summary>
    public int MisfireThresholdSeconds { get; set; } = 60;

    /// <summary>
    /// 最大并发任务数
    /// </summary>
    public int MaxConcurrentJobs { get; set; } = 10;

    /// <summary>
    /// 任务默认超时时间（秒）
    /// </summary>
    public int DefaultTimeoutSeconds { get; set; } = 300;
}
