using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SyleZo.Core.Extensions;
using SyleZo.Core.Locking;
using SyleZo.Core.Logging;

namespace SyleZo.Core.BackgroundJobs;

/// <summary>
/// 后台任务调度器：按 Cron 表达式运行容器中的 <see cref="IScheduledJob"/>
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>每个到期的触发点只运行一次，同时最多 MaxConcurrentJobs 个</description></item>
/// <item><description>超过 DefaultTimeoutSeconds 取消；晚于 MisfireThresholdSeconds 的触发点跳过</description></item>
/// <item><description>注册了 <see cref="IDistributedLock"/> 时在 <see cref="LockKeys.ScheduledJob"/> 锁下运行</description></item>
/// </list>
/// </remarks>
public sealed class BackgroundJobScheduler : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly BackgroundJobOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly SemaphoreSlim _concurrency;

    public BackgroundJobScheduler(IServiceScopeFactory scopeFactory, IOptions<BackgroundJobOptions> options, TimeProvider? timeProvider = null)
    {
        _scopeFactory = scopeFactory;
        _options = options.Value;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // MaxConcurrentJobs must be at least 1; SemaphoreSlim throws for a maximum of 0 or less.
        _concurrency = new SemaphoreSlim(_options.MaxConcurrentJobs, _options.MaxConcurrentJobs);
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled)
        {
            Log.Information("[BackgroundJobs] 后台任务已禁用");
            return;
        }

        // Schedules are read once at start; cron times are local, like crontab
        var now = _timeProvider.GetLocalNow().DateTime;
        // Keyed by job name, so two jobs with one name keep only the later schedule.
        var schedules = new Dictionary<string, (Crontab Cron, DateTime Next)>();
        using (var scope = _scopeFactory.CreateScope())
        {
            foreach (var job in scope.ServiceProvider.GetServices<IScheduledJob>())
            {
                var cron = Crontab.Parse(job.CronExpression);
                schedules[job.Name] = (cron, cron.GetNextOccurrence(now));
            }
        }

        Log.Information("[BackgroundJobs] 调度器已启动: {Count} 个任务", schedules.Count);
        var running = new List<Task>();

        while (!stoppingToken.IsCancellationRequested)
        {
            now = _timeProvider.GetLocalNow().DateTime;
            // Iterates a copy because entries are reassigned inside the loop.
            foreach (var (name, (cron, next)) in schedules.ToList())
            {
                if (now < next)
                {
                    continue;
                }

                // The next time is computed from now, not from the missed time, so a backlog
                // collapses into one run. Example: every minute, due 10:00, now 10:03:20 gives
                // next 10:04.
                schedules[name] = (cron, cron.GetNextOccurrence(now));
                // Example: threshold 30 and a trigger seen 45 s late is skipped; 20 s late still
                // runs.
                if ((now - next).TotalSeconds > _options.MisfireThresholdSeconds)
                {
                    Log.Warning("[BackgroundJobs] 任务错过触发，已跳过: {Job}, 计划时间 {Due}", name, next);
                    continue;
                }

                // Not awaited, so a long job never holds up polling of the others.
                running.Add(RunAsync(name, stoppingToken));
            }

            // Drops finished tasks so the list doesn't grow with every run.
            running.RemoveAll(t => t.IsCompleted);
            try
            {
                await Task.Delay(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // On shutdown, waits for jobs already started; they see stoppingToken cancelled.
        await Task.WhenAll(running);
    }

    private async Task RunAsync(string name, CancellationToken stoppingToken)
    {
        try
        {
            // Cancelled only by shutdown; returns before the try so no slot is released that was
            // never taken.
            await _concurrency.WaitAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // The timeout starts after a slot is won, and covers lock acquisition and the job
            // itself.
            timeout.CancelAfter(TimeSpan.FromSeconds(_options.DefaultTimeoutSeconds));

            await using var scope = _scopeFactory.CreateAsyncScope();
            var job = scope.ServiceProvider.GetServices<IScheduledJob>().First(j => j.Name == name);

            var distributedLock = scope.ServiceProvider.GetService<IDistributedLock>();
            await using var handle = distributedLock == null
                ? null
                : await distributedLock.TryAcquireAsync(LockKeys.ScheduledJob(name), TimeSpan.FromSeconds(_options.DefaultTimeoutSeconds), timeout.Token);
            // A registered lock that gives no handle means another instance holds it, and this
            // trigger is dropped.
            if (distributedLock != null && handle == null)
            {
                Log.Debug("[BackgroundJobs] 任务正由其他实例运行: {Job}", name);
                return;
            }

            Log.Debug("[BackgroundJobs] 任务开始: {Job}", name);
            await job.ExecuteAsync(timeout.Token);
            Log.Debug("[BackgroundJobs] 任务完成: {Job}", name);
        }
        catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
        {
            Log.Warning("[BackgroundJobs] 任务超时已取消: {Job}, 超时 {Timeout}s", name, _options.DefaultTimeoutSeconds);
        }
        catch (OperationCanceledException)
        {
            // Host stopping
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[BackgroundJobs] 任务执行失败: {Job}", name);
        }
        finally
        {
            _concurrency.Release();
        }
    }
}
