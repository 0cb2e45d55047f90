/*
 * Keeps many callers from running the value factory at once for the same key. Each key maps to a
 * reference-counted semaphore in a dictionary the caller owns. A caller that misses the cache
 * takes a reference and waits up to the configured timeout. It then checks the cache again, runs
 * the factory and writes the result. References are dropped after use, and an entry whose count
 * reaches zero is removed and disposed, so idle keys leave the dictionary.
 */
namespace SyleZo.Core.Caching.Internal;

using System.Collections.Concurrent;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;

internal static class CacheLockHelper
{
    /// <summary>
    /// 使用分布式/本地锁保护 GetOrSet 防止缓存击穿
    /// </summary>
    /// <remarks>
    /// 双重检查逻辑:
    /// 1. 首次检查缓存 - 快速路径,无需等待锁
    /// 2. 获取锁后再次检查缓存 - 避免多个请求同时调用 factory
    /// </remarks>
    public static async Task<T?> GetOrSetWithLockAsync<T>(
        string key,
        Func<Task<T?>> factory,
        ConcurrentDictionary<string, RefCountedSemaphore> locks,
        Func<string, CancellationToken, Task<(bool Found, T? Value)>> tryGetAsync,
        Func<string, T, TimeSpan?, CancellationToken, Task> setAsync,
        int lockTimeoutSeconds,
        int nullValueTTLSeconds,
        TimeSpan? defaultExpiration,
        CancellationToken cancellationToken)
    {
        // 第一次检查:无锁快速路径
        var (found, value) = await tryGetAsync(key, cancellationToken);
        if (found) return value;

        // 缓存未命中 → 获取/创建引用计数信号量并递增引用
        var refSem = AcquireReference(locks, key);

        // 获取锁 (使用可配置的超时)
        var waitTimeout = TimeSpan.FromSeconds(lockTimeoutSeconds);
        bool acquired;
        try
        {
            // WaitAsync returns false on timeout and throws on cancellation. The catch drops the
            // reference just taken so the count stays balanced.
            acquired = await refSem.Semaphore.WaitAsync(waitTimeout, cancellationToken);
        }
        catch
        {
            refSem.Decrement();
            throw;
        }

        if (!acquired)
        {
            Log.Warning("[CacheLockHelper] 获取锁超时，降级为无锁模式: {Key}", key);

            // 释放引用计数
            refSem.Decrement();
            // The reference is dropped before the factory runs, so this entry can be cleaned up
            // while this caller works without the lock.
            ReleaseReference(locks, key, refSem);

            // 降级:直接调用 factory,不等待锁
            try
            {
                var fallbackValue = await factory();
                // Non-null values live for defaultExpiration, or 1 hour if none is given. A null
                // result is cached for nullValueTTLSeconds (for example 30 seconds), so repeated
                // misses skip the factory during that time. The locked path below uses the same
                // rule.
                var fallbackExpiry = fallbackValue is not null
                    ? (defaultExpiration ?? TimeSpan.FromHours(1))
                    : TimeSpan.FromSeconds(nullValueTTLSeconds);
                await setAsync(key, fallbackValue!, fallbackExpiry, cancellationToken);
                return fallbackValue;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CacheLockHelper] 降级模式执行 factory 失败: {Key}", key);
                // Factory or write errors in this fallback are wrapped in CacheException. In the
                // locked path below they propagate unchanged after the finally block releases the
                // lock.
                throw new CacheException(key, "GetOrSet", $"获取缓存锁超时且降级执行失败: {key}", ex);
            }
        }

        try
        {
            // 第二次检查 (获取锁后立即检查)
            (found, value) = await tryGetAsync(key, cancellationToken);
            // A caller that waited while another caller filled the cache returns here without
            // running the factory.
            if (found) return value;

            // 调用 factory 填充缓存
            value = await factory();

            // 写入缓存
            var expiry = value is not null
                ? (defaultExpiration ?? TimeSpan.FromHours(1))
                : TimeSpan.FromSeconds(nullValueTTLSeconds);

            await setAsync(key, value!, expiry, cancellationToken);
            Log.Debug("[CacheLockHelper] GetOrSet 填充: {Key}", key);

            return value;
        }
        finally
        {
            // 释放锁并递减引用计数
            refSem.Semaphore.Release();
            // The semaphore is released before the reference is dropped. This way, cleanup cannot
            // dispose a semaphore that is still held.
            refSem.Decrement();

            // 引用计数归零且信号量空闲 → 清理
            ReleaseReference(locks, key, refSem);
        }
    }

    /// <summary>
    /// 获取键对应的信号量并递增引用计数
    /// </summary>
    internal static RefCountedSemaphore AcquireReference(ConcurrentDictionary<string, RefCountedSemaphore> locks, string key)
    {
        // If cleanup removed or replaced the entry between GetOrAdd and the lock, the loop retries
        // with the current instance or a new one.
        while (true)
        {
            var refSem = locks.GetOrAdd(key, static _ => new RefCountedSemaphore());
            // The reference is taken before waiting, under the lock that cleanup takes, and only
            // while the map still holds this instance, so no caller waits on a disposed semaphore.
            lock (refSem)
            {
                if (locks.TryGetValue(key, out var current) && ReferenceEquals(current, refSem))
                {
                    refSem.Increment();
                    return refSem;
                }
            }
        }
    }

    /// <summary>
    /// 引用计数归零且信号量空闲时，从字典移除并释放信号量
    /// </summary>
    internal static void ReleaseReference(ConcurrentDictionary<string, RefCountedSemaphore> locks, string key, RefCountedSemaphore refSem)
    {
        lock (refSem)
        {
            if (refSem.TryCleanup())
            {
                // The key-value overload removes the entry only while it still maps to this
                // instance, so a newer semaphore for the same key is left alone.
                locks.TryRemove(new KeyValuePair<string, RefCountedSemaphore>(key, refSem));
                refSem.Dispose();
            }
        }
    }
}
