/*
 * Tests the resilience executor, the static Retry helper and the cron-driven background job
 * scheduler. Scheduler tests run a real host but replace TimeProvider with FakeTime, so a test
 * moves the clock and then waits in real time for the scheduler to react. MinuteJob and SlowJob
 * both record into MinuteJob.Runs, a static queue each test clears before starting a host.
 * FailingTwiceThen42 gives every retry test the same delegate: two transient failures, then
 * success.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Polly;
using Polly.CircuitBreaker;
using SyleZo.Core.BackgroundJobs;
using SyleZo.Core.Extensions;
using SyleZo.Core.Resilience;
using Xunit;

namespace SyleZo.Core.Tests;

/// <summary>
/// Time stands still until a test sets Now, and the local zone is UTC, so cron occurrences are read
/// in UTC.
/// </summary>
public class FakeTime : TimeProvider
{
    public DateTimeOffset Now { get; set; }

    public override DateTimeOffset GetUtcNow() => Now;

    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
}

public class MinuteJob : IScheduledJob
{
    public static readonly ConcurrentQueue<string> Runs = new();

    public string Name => "minute";

    public string CronExpression => "* * * * *";

    public Task ExecuteAsync(CancellationToken cancellationToken)
    {
        Runs.Enqueue("ran");
        return Task.CompletedTask;
    }
}

/// <summary>
/// Runs every minute and waits 30 seconds, far past the one-second timeout the test sets. It
/// records whether it finished or was cancelled, then rethrows the cancellation.
/// </summary>
public class SlowJob : IScheduledJob
{
    public string Name => "slow";

    public string CronExpression => "* * * * *";

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
            MinuteJob.Runs.Enqueue("slow finished");
        }
        catch (OperationCanceledException)
        {
            MinuteJob.Runs.Enqueue("slow cancelled");
            throw;
        }
    }
}

public class ResilienceAndJobTests
{
    /// <summary>
    /// count runs before calls is read, so the first and second invocations see 1 and 2 and throw,
    /// and the third sees 3 and returns 42.
    /// </summary>
    private static Func<CancellationToken, Task<int>> FailingTwiceThen42(Func<int> calls, Action count) => _ =>
    {
        count();
        return calls() <= 2 ? throw new TimeoutException("transient") : Task.FromResult(42);
    };

    [Fact]
    public async Task B3_ResilienceExecutorUsesTheConfiguredOptions()
    {
        var calls = 0;
        using (var provider = new ServiceCollection().AddSyleZoResilience(o =>
               {
                   o.RetryCount = 1;
                   o.RetryIntervalMs = 100;
               }).BuildServiceProvider())
        {
            var executor = provider.GetRequiredService<IResilienceExecutor>();
            // RetryCount 1 allows one attempt plus one retry, both fail, and the TimeoutException
            // escapes after 2 calls.
            await Assert.ThrowsAsync<TimeoutException>(() => executor.ExecuteAsync(FailingTwiceThen42(() => calls, () => calls++)));
            Assert.Equal(2, calls);
        }

        calls = 0;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Resilience:RetryIntervalMs"] = "100" }).Build();
        using (var provider = new ServiceCollection().AddSingleton<IConfiguration>(configuration).AddSyleZoResilience().BuildServiceProvider())
        {
            var executor = provider.GetRequiredService<IResilienceExecutor>();
            // Only the interval is configured here, and the default retry count is high enough to
            // reach the third call.
            Assert.Equal(42, await executor.ExecuteAsync(FailingTwiceThen42(() => calls, () => calls++)));

            var breaker = new ResilienceOptions { RetryCount = 0, CircuitBreakerExceptionThreshold = 2 };
            for (var i = 0; i < 2; i++)
                await Assert.ThrowsAsync<InvalidOperationException>(() => executor.ExecuteAsync<int>(_ => throw new InvalidOperationException("down"), breaker));
            // Two failures reach the threshold and open the circuit, so even a delegate that would
            // succeed is refused.
            await Assert.ThrowsAsync<BrokenCircuitException>(() => executor.ExecuteAsync(_ => Task.FromResult(1), breaker));

            calls = 0;
            var policy = Policy.Handle<TimeoutException>().RetryAsync(2);
            // A caller-supplied Polly policy is used as given: RetryAsync(2) allows three
            // attempts.
            Assert.Equal(42, await executor.ExecuteAsync(policy, FailingTwiceThen42(() => calls, () => calls++)));
        }

        calls = 0;
        // maxRetries 2 means up to three attempts, enough for the third call's 42. maxRetries 1
        // below stops after two calls.
        Assert.Equal(42, await Retry.InvokeAsync(FailingTwiceThen42(() => calls, () => calls++), maxRetries: 2, delayMs: 1));
        calls = 0;
        await Assert.ThrowsAsync<TimeoutException>(() => Retry.InvokeAsync(FailingTwiceThen42(() => calls, () => calls++), maxRetries: 1, delayMs: 1));
        Assert.Equal(2, calls);
    }

    private static async Task<(IHost Host, FakeTime Time)> StartScheduler(Action<BackgroundJobOptions> configure, params Type[] jobs)
    {
        // The fake clock starts 30 seconds past a whole minute. TimeProvider is registered before
        // the job services, and each job type is added as a scoped IScheduledJob.
        var time = new FakeTime { Now = new DateTimeOffset(2030, 1, 1, 10, 0, 30, TimeSpan.Zero) };
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddSingleton<TimeProvider>(time).AddSyleZoBackgroundJobs(configure);
        foreach (var job in jobs) builder.Services.AddScoped(typeof(IScheduledJob), job);
        var host = builder.Build();
        await host.StartAsync();
        return (host, time);
    }

    [Fact]
    public async Task B4_SchedulerRunsDueJobsOnce_CancelsSlowOnes_AndSkipsMisfires()
    {
        MinuteJob.Runs.Clear();
        var (host, time) = await StartScheduler(o => o.DefaultTimeoutSeconds = 1, typeof(MinuteJob), typeof(SlowJob));
        using (host)
        {
            await Task.Delay(1500);
            // The next whole minute is still 30 fake seconds away, so neither job has run yet.
            Assert.Empty(MinuteJob.Runs);

            time.Now = time.Now.AddSeconds(31); // 10:01:01, one occurrence due
            await Task.Delay(3000);
            // SlowJob is cancelled by the one-second default timeout, so only its cancelled entry
            // appears.
            Assert.Equal(1, MinuteJob.Runs.Count(r => r == "ran"));
            Assert.Contains("slow cancelled", MinuteJob.Runs);
            Assert.DoesNotContain("slow finished", MinuteJob.Runs);

            time.Now = time.Now.AddMinutes(10); // the 10:02 occurrence is ten minutes late
            await Task.Delay(1500);
            // The late occurrence is skipped rather than run, so the count of "ran" stays at 1.
            Assert.Equal(1, MinuteJob.Runs.Count(r => r == "ran"));
            await host.StopAsync();
        }

        MinuteJob.Runs.Clear();
        var (disabled, disabledTime) = await StartScheduler(o => o.Enabled = false, typeof(MinuteJob));
        using (disabled)
        {
            disabledTime.Now = disabledTime.Now.AddMinutes(1);
            await Task.Delay(1500);
            // With Enabled false, nothing runs even though a minute has passed on the fake clock.
            Assert.Empty(MinuteJob.Runs);
            await disabled.StopAsync();
        }
    }

    [Fact]
    public void W8_CrontabFindsTheNextOccurrenceAfterItsStart()
    {
        var from = new DateTime(2040, 5, 10, 3, 0, 0, DateTimeKind.Utc);
        // The start is already past 02:30 that day, so the next match is 02:30 on the following
        // day.
        Assert.Equal(new DateTime(2040, 5, 11, 2, 30, 0), Crontab.Parse("30 2 * * *").GetNextOccurrence(from));
        Assert.Equal(DateTimeKind.Utc, Crontab.Parse("@hourly").GetNextOccurrence(from).Kind);
        // A minute of 61 is outside the valid range and is rejected at parse time.
        Assert.Throws<ArgumentException>(() => Crontab.Parse("61 * * * *"));
    }
}
