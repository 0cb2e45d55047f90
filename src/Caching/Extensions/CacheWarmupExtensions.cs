/*
 * Runs cache warmup tasks once at host startup. AddCacheWarmup scans the assemblies already loaded
 * when it is called for concrete classes that implement ICacheWarmup, and registers each as a
 * singleton ICacheWarmup together with the hosted service. The hosted service receives them all,
 * sorts them by Order ascending and awaits each in turn, logging the time of each task and the
 * total. A failing task is logged and skipped, so later tasks still run.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using SyleZo.Core.Logging;

namespace SyleZo.Core.Caching.Extensions;

/// <summary>
/// 缓存预热后台服务
/// 应用启动时自动执行所有 ICacheWarmup 实现
/// </summary>
internal sealed class CacheWarmupHostedService : Microsoft.Extensions.Hosting.IHostedService
{
    private readonly IEnumerable<ICacheWarmup> _warmups;

    public CacheWarmupHostedService(IEnumerable<ICacheWarmup> warmups)
    {
        // The container supplies an empty sequence when nothing is registered; the coalesce covers
        // direct construction with null.
        _warmups = warmups ?? System.Linq.Enumerable.Empty<ICacheWarmup>();
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (!System.Linq.Enumerable.Any(_warmups))
        {
            Log.Debug("[CacheWarmup] 无预热任务");
            return;
        }

        Log.Information("[CacheWarmup] 开始执行 {Count} 个预热任务", System.Linq.Enumerable.Count(_warmups));

        // OrderBy is stable, so tasks with equal Order keep their registration order, which
        // follows the assembly scan.
        var sortedWarmups = _warmups.OrderBy(w => w.Order).ToList();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        foreach (var warmup in sortedWarmups)
        {
            try
            {
                var warmupName = warmup.GetType().Name;
                Log.Debug("[CacheWarmup] 执行: {Name} (Order: {Order})", warmupName, warmup.Order);

                var taskStopwatch = System.Diagnostics.Stopwatch.StartNew();
                // Tasks run one after another, and the host awaits StartAsync, so startup waits
                // for the whole warmup.
                await warmup.WarmupAsync(cancellationToken);
                taskStopwatch.Stop();

                Log.Debug("[CacheWarmup] 完成: {Name}, 耗时: {Ms}ms",
                    warmupName, taskStopwatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                // This also catches OperationCanceledException, so a cancelled task is logged as a
                // failure, and the loop moves on to the next task with the same token.
                Log.Error("[CacheWarmup] 预热失败: {Type}, 错误: {Error}",
                    warmup.GetType().Name, ex.Message);
            }
        }

        stopwatch.Stop();
        Log.Information("[CacheWarmup] 全部完成, 总耗时: {Ms}ms", stopwatch.ElapsedMilliseconds);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}

/// <summary>
/// 缓存预热服务注册扩展
/// </summary>
public static class CacheWarmupExtensions
{
    /// <summary>
    /// 注册缓存预热服务（自动发现并注册所有 ICacheWarmup 实现）
    /// </summary>
    public static IServiceCollection AddCacheWarmup(this IServiceCollection services)
    {
        // 扫描所有程序集寻找 ICacheWarmup 实现
        var warmupTypes = System.Linq.Enumerable.Where(
            AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a =>
                {
                    try
                    {
                        return a.GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // Types holds null for classes that failed to load; the loadable ones are
                        // kept.
                        return System.Linq.Enumerable.Cast<Type>(
                            ex.Types.Where(t => t != null));
                    }
                    catch
                    {
                        // Any other failure skips that assembly entirely.
                        return Enumerable.Empty<Type>();
                    }
                }),
            t => typeof(ICacheWarmup).IsAssignableFrom(t)
                 && t.IsClass
                 && !t.IsAbstract
                 && t != typeof(CacheWarmupHostedService));

        foreach (var type in warmupTypes)
        {
            // AddSingleton is not a TryAdd, so calling AddCacheWarmup twice registers each type
            // twice, and each then runs twice.
            services.AddSingleton(typeof(ICacheWarmup), type);
            Log.Debug("[CacheWarmup] 自动注册预热任务: {Type}", type.Name);
        }

        services.AddHostedService<CacheWarmupHostedService>();

        // warmupTypes is a deferred query, so Count runs the whole assembly scan again.
        Log.Information("[CacheWarmup] 预热服务已注册，发现 {Count} 个预热任务", System.Linq.Enumerable.Count(warmupTypes));

        return services;
    }
}
