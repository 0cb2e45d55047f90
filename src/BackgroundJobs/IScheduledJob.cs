namespace SyleZo.Core.BackgroundJobs;

/// <summary>
/// 定时任务契约：在容器中注册后由 <see cref="BackgroundJobScheduler"/> 按 Cron 表达式调度
/// </summary>
public interface IScheduledJob
{
    /// <summary>
    /// 任务名称（唯一，用于日志与分布式锁键）
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Cron 表达式（分 时 日 月 周，见 <see cref="Extensions.Crontab"/>）
    /// </summary>
    string CronExpression { get; }

    /// <summary>
    /// 执行任务
    /// </summary>
    /// <param name="cancellationToken">超时或主机停止时取消</param>
    Task ExecuteAsync(CancellationToken cancellationToken);
}
