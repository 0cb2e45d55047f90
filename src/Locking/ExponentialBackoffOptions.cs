/*
 * Computes retry delays that grow exponentially with random jitter, and uses them to pace retries.
 * ExponentialBackoffStrategy keeps one attempt counter per instance. The parameterless
 * GetNextDelay advances it, Reset clears it, and CanRetry compares it with MaxRetries, while
 * WaitNextAsync and WaitNextSpinWait check, advance and wait in one call. The extension methods
 * call a delegate up to MaxRetries times and pass their own attempt number to GetNextDelay, so
 * they leave the counter untouched.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace SyleZo.Core.Locking;

public class ExponentialBackoffOptions
{
    public int InitialDelayMs { get; set; } = 100;

    public int MaxDelayMs { get; set; } = 5000;

    public int MaxRetries { get; set; } = 5;

    public double BackoffFactor { get; set; } = 2.0;

    public double JitterFactor { get; set; } = 0.2;

    public int SpinWaitThresholdMs { get; set; } = 10;
}

public class ExponentialBackoffStrategy
{
    private readonly ExponentialBackoffOptions _options;
    private readonly Random _random;
    private int _attemptCount;

    public ExponentialBackoffStrategy(ExponentialBackoffOptions options)
    {
        // A null options argument falls back to the defaults: a 100 ms initial delay, factor 2,
        // 20% jitter, 5 retries and a 5,000 ms cap.
        _options = options ?? new ExponentialBackoffOptions();
        _random = new Random();
        _attemptCount = 0;
    }

    public TimeSpan GetNextDelay()
    {
        // Pre-increments, so the first call after construction or Reset computes the delay for
        // attempt 1.
        return GetNextDelay(++_attemptCount);
    }

    public TimeSpan GetNextDelay(int attempt)
    {
        // Attempts of zero or below are treated as attempt 1, which has the shortest delay.
        if (attempt <= 0)
        {
            attempt = 1;
        }

        // Beyond MaxRetries the full cap is returned with no jitter. Otherwise jitter is applied
        // and the result is capped again, because positive jitter can push a capped base above
        // MaxDelayMs. Example with defaults: attempt 3 gives 100 × 2² = 400 ms, jittered to
        // between 320 and just under 480 ms.
        if (attempt > _options.MaxRetries)
        {
            return TimeSpan.FromMilliseconds(_options.MaxDelayMs);
        }

        var baseDelay = CalculateBaseDelay(attempt);
        return TimeSpan.FromMilliseconds(Math.Min(ApplyJitter(baseDelay), _options.MaxDelayMs));
    }

    public void Reset()
    {
        _attemptCount = 0;
    }

    public int CurrentAttempt => _attemptCount;

    /// <summary>
    /// True while fewer than MaxRetries delays have been taken through the counter.
    /// </summary>
    public bool CanRetry => _attemptCount < _options.MaxRetries;

    public async Task<bool> WaitNextAsync(CancellationToken cancellationToken = default)
    {
        // Checks before advancing, so with MaxRetries 5 it waits five times and returns false on
        // the sixth call. Cancellation surfaces as an exception from Task.Delay, not as false.
        if (!CanRetry)
        {
            return false;
        }

        var delay = GetNextDelay();
        await Task.Delay(delay, cancellationToken);
        return true;
    }

    public bool WaitNextSpinWait()
    {
        if (!CanRetry)
        {
            return false;
        }

        var delay = GetNextDelay();
        // Truncates to whole milliseconds. Delays at or under SpinWaitThresholdMs are busy-waited
        // on the calling thread, and longer ones block it with Thread.Sleep.
        var delayMs = (int)delay.TotalMilliseconds;

        if (delayMs <= _options.SpinWaitThresholdMs)
        {
            var spinWait = new SpinWait();
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < delayMs)
            {
                spinWait.SpinOnce();
            }
        }
        else
        {
            Thread.Sleep(delay);
        }

        // Reports CanRetry after the counter advanced, so the fifth of five waits still sleeps but
        // returns false.
        return CanRetry;
    }

    private double CalculateBaseDelay(int attempt)
    {
        var delay = _options.InitialDelayMs * Math.Pow(_options.BackoffFactor, attempt - 1);
        return Math.Min(delay, _options.MaxDelayMs);
    }

    private double ApplyJitter(double baseDelay)
    {
        if (_options.JitterFactor <= 0)
        {
            return baseDelay;
        }

        var jitterRange = baseDelay * _options.JitterFactor;
        // NextDouble in [0, 1) maps to [-1, 1), so the jitter stays within ±JitterFactor of the
        // base delay.
        var jitter = (_random.NextDouble() * 2 - 1) * jitterRange;
        return baseDelay + jitter;
    }
}

public static class ExponentialBackoffExtensions
{
    public static async Task<T> ExecuteWithBackoffAsync<T>(
        Func<Task<T>> func,
        ExponentialBackoffOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new ExponentialBackoffOptions();
        var strategy = new ExponentialBackoffStrategy(options);
        Exception? lastException = null;
        var attempt = 1;

        // Attempt counts calls to func. With MaxRetries 5 there are up to five calls and four
        // delays, because no delay follows the last failure. Cancellation exceptions are rethrown
        // at once without retrying. If MaxRetries is zero or less, func is never called and the
        // InvalidOperationException below is thrown.
        while (attempt <= options.MaxRetries)
        {
            try
            {
                return await func();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                lastException = ex;
                if (attempt < options.MaxRetries)
                {
                    // Uses the explicit-attempt overload, so the first delay is around
                    // InitialDelayMs.
                    var delay = strategy.GetNextDelay(attempt);
                    await Task.Delay(delay, cancellationToken);
                }
            }
            attempt++;
        }

        throw lastException ?? new InvalidOperationException("操作失败");
    }

    public static async Task<T> ExecuteWithBackoffAsync<T>(
        Func<Task<T>> func,
        Func<Exception, int, bool> shouldRetry,
        ExponentialBackoffOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new ExponentialBackoffOptions();
        var strategy = new ExponentialBackoffStrategy(options);
        Exception? lastException = null;
        var attempt = 1;

        while (attempt <= options.MaxRetries)
        {
            try
            {
                return await func();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                lastException = ex;

                // shouldRetry receives the exception and the 1-based attempt number. When it
                // declines, or on the last attempt, the original exception is rethrown from inside
                // the catch.
                if (!shouldRetry(ex, attempt) || attempt >= options.MaxRetries)
                {
                    throw;
                }

                var delay = strategy.GetNextDelay(attempt);
                await Task.Delay(delay, cancellationToken);
            }
            attempt++;
        }

        throw lastException ?? new InvalidOperationException("操作失败");
    }
}
