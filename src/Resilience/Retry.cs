/*
 * Runs an async operation up to maxRetries + 1 times and waits delayMs times the attempt number
 * between tries, so the defaults wait 1 s, 2 s and 3 s. A failure is retried only while attempts
 * remain and cancellation has not been requested; otherwise the original exception propagates.
 */
namespace SyleZo.Core.Resilience;

using SyleZo.Core.Logging;

/// <summary>
/// 重试辅助类
/// </summary>
public static class Retry
{
    public static async Task InvokeAsync(Func<CancellationToken, Task> action, int maxRetries = 3, int delayMs = 1000, CancellationToken cancellationToken = default)
    {
        for (var i = 0; i <= maxRetries; i++)
        {
            // Because of the exception filter, an exception from the last attempt, or any
            // exception after cancellation, escapes unchanged and is not logged.
            try
            {
                await action(cancellationToken);
                return;
            }
            catch (Exception ex) when (i < maxRetries && !cancellationToken.IsCancellationRequested)
            {
                Log.Warning("[Retry] 第 {Attempt}/{Max} 次失败: {Error}", i + 1, maxRetries + 1, ex.Message);
                if (i < maxRetries)
                {
                    // Passing the token makes a cancellation during the wait throw instead of
                    // starting another attempt.
                    await Task.Delay(delayMs * (i + 1), cancellationToken);
                }
            }
        }
    }

    public static async Task<T> InvokeAsync<T>(Func<CancellationToken, Task<T>> action, int maxRetries = 3, int delayMs = 1000, CancellationToken cancellationToken = default)
    {
        for (var i = 0; i <= maxRetries; i++)
        {
            try
            {
                return await action(cancellationToken);
            }
            catch (Exception ex) when (i < maxRetries && !cancellationToken.IsCancellationRequested)
            {
                Log.Warning("[Retry] 第 {Attempt}/{Max} 次失败: {Error}", i + 1, maxRetries + 1, ex.Message);
                if (i < maxRetries)
                {
                    await Task.Delay(delayMs * (i + 1), cancellationToken);
                }
            }
        }
        // Reached only when the loop never runs, meaning a negative maxRetries, because with zero
        // or more retries each outcome either returns or rethrows from the last attempt.
        throw new InvalidOperationException($"操作在 {maxRetries + 1} 次重试后仍然失败");
    }
}
