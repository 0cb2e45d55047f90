/*
 * Stores and reads values in an IDistributedCache as JSON text through the ICache operations,
 * serializing with JsonDefaults.Cache on write and deserializing on read. A JSON failure while
 * reading is logged and treated as a miss, while a JSON failure while writing becomes a
 * CacheException. SetIfNotExistsAsync and GetOrSetAsync share one map of per-key semaphores, so
 * within one process calls on the same key through either method run one at a time. Absolute
 * expirations set through the TimeSpan paths pass through ApplyJitter, and null results from
 * factories are stored as JSON null with a short TTL so that later reads count as hits. Pattern
 * deletion and full clearing always throw NotSupportedException.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SyleZo.Core.Caching.Internal;
using SyleZo.Core.DependencyInjection.Interfaces;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using SyleZo.Core.Serialization;
using Microsoft.Extensions.Caching.Distributed;

namespace SyleZo.Core.Caching;

/// <summary>
/// 分布式缓存适配器
///
/// 桥接 Microsoft.Extensions.Caching.Distributed.IDistributedCache 与 SyleZo ICache 接口。
/// 所有缓存值使用 JSON 序列化存储。
/// </summary>
/// <remarks>
/// <para><b>SetIfNotExistsAsync 原子性说明</b></para>
/// <para>
/// 当前实现存在<b>潜在竞态条件</b>：GetAsync 和 SetAsync 为独立操作，跨节点并发调用时可能覆盖彼此。
/// <b>生产环境要求</b>：Redis 提供商必须实现基于 <c>SET key value NX EX seconds</c> 的原子操作，
/// 覆盖此方法；或使用 Lua 脚本保证 GetAsync+SetAsync 的原子性。
/// </para>
/// </remarks>
internal sealed class DistributedCacheAdapter : ICache, ISingleton, IPrivateDependency
{
    private readonly IDistributedCache _cache;
    /// <summary>
    /// Holds one reference-counted semaphore per key, used by both SetIfNotExistsAsync and
    /// GetOrSetAsync. A SetIfNotExists and a GetOrSet on the same key therefore wait on the same
    /// semaphore.
    /// </summary>
    private readonly ConcurrentDictionary<string, RefCountedSemaphore> _locks = new();
    private readonly int _lockTimeoutSeconds;
    /// <summary>
    /// TTL in seconds for entries that hold a JSON null, written when a factory yields null or
    /// omits a requested key.
    /// </summary>
    private readonly int _nullValueTTLSeconds;
    private readonly int _jitterPercent;
    private bool _disposed;

    /// <summary>
    /// 初始化分布式缓存适配器
    /// </summary>
    /// <param name="cache">分布式缓存实例</param>
    /// <param name="lockTimeoutSeconds">锁超时时间（秒），默认 30</param>
    /// <param name="nullValueTTLSeconds">空值缓存过期时间（秒），默认 30</param>
    /// <param name="jitterPercent">随机抖动百分比（0-50），防止缓存集体失效，默认 10</param>
    public DistributedCacheAdapter(
        IDistributedCache cache,
        int lockTimeoutSeconds = 30,
        int nullValueTTLSeconds = 30,
        int jitterPercent = 10)
    {
        _cache = Ensure.NotNull(cache, nameof(cache));
        _lockTimeoutSeconds = lockTimeoutSeconds;
        _nullValueTTLSeconds = nullValueTTLSeconds;
        // Keeps jitter within 0–50 percent, so 80 becomes 50 and -5 becomes 0, which also turns
        // jitter off.
        _jitterPercent = Math.Clamp(jitterPercent, 0, 50);
        Log.Debug(
            "[DistributedCacheAdapter] 已初始化, 锁超时: {Timeout}s, 空值 TTL: {TTL}s, Jitter: {Jitter}%",
            _lockTimeoutSeconds, _nullValueTTLSeconds, _jitterPercent);
    }

    /// <summary>
    /// 应用随机抖动到过期时间，防止缓存集体雪崩
    /// </summary>
    /// <param name="expiration">原始过期时间</param>
    /// <returns>应用抖动后的过期时间</returns>
    private TimeSpan ApplyJitter(TimeSpan expiration)
    {
        // A zero expiration and a disabled jitter setting both return the input unchanged, so zero
        // is never raised to the one-second floor.
        if (_jitterPercent <= 0 || expiration == TimeSpan.Zero)
            return expiration;

        var jitterRange = expiration.TotalMilliseconds * _jitterPercent / 100.0;
        // NextDouble is in [0,1), so the factor is in [-1,1). For one hour at 10 percent, the
        // range is 360,000 ms and the result falls between 54 and just under 66 minutes.
        var jitter = (Random.Shared.NextDouble() * 2 - 1) * jitterRange;
        var jittered = expiration.Add(TimeSpan.FromMilliseconds(jitter));
        // The one-second floor guards short inputs. For example, 1 second at 50 percent can drop
        // to 0.5 s, which is raised back to 1 s.
        return jittered.TotalSeconds < 1 ? TimeSpan.FromSeconds(1) : jittered;
    }

    /// <inheritdoc />
    public async Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        try
        {
            var data = await _cache.GetStringAsync(key, cancellationToken);
            // An empty string is treated as a miss here, while TryGetAsync only treats a null byte
            // array as a miss. A stored JSON null is not empty, so it deserializes to default and
            // is logged as a hit.
            if (string.IsNullOrEmpty(data))
            {
                Log.Debug("[DistributedCacheAdapter] 未命中: {Key}", key);
                return default;
            }

            Log.Debug("[DistributedCacheAdapter] 命中: {Key}", key);
            return JsonSerializer.Deserialize<T>(data, JsonDefaults.Cache);
        }
        catch (JsonException ex)
        {
            Log.Warning("[DistributedCacheAdapter] 反序列化失败: {Key}, 错误: {Error}", key, ex.Message);
            return default;
        }
    }

    /// <inheritdoc />
    public async Task<(bool Success, T? Value)> TryGetAsync<T>(string key, CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        try
        {
            var data = await _cache.GetAsync(key, cancellationToken);
            // Only an absent entry is a miss. A stored JSON null returns (true, default), which
            // lets GetOrSetAsync and GetOrSetManyAsync treat cached nulls as found and skip the
            // factory.
            if (data is null)
            {
                return (false, default);
            }

            var value = JsonSerializer.Deserialize<T>(System.Text.Encoding.UTF8.GetString(data), JsonDefaults.Cache);
            return (true, value);
        }
        catch (JsonException ex)
        {
            Log.Warning("[DistributedCacheAdapter] TryGet 反序列化失败: {Key}, 错误: {Error}", key, ex.Message);
            return (false, default);
        }
    }

    /// <inheritdoc />
    public async Task SetAsync<T>(
        string key,
        T value,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        try
        {
            var json = JsonSerializer.Serialize(value, JsonDefaults.Cache);
            var options = new DistributedCacheEntryOptions();
            // A missing expiration defaults to one hour before jitter is applied. The debug log
            // shows the value before jitter.
            var effectiveExpiration = expiration ?? TimeSpan.FromHours(1);
            options.AbsoluteExpirationRelativeToNow = ApplyJitter(effectiveExpiration);

            await _cache.SetStringAsync(key, json, options, cancellationToken);
            Log.Debug("[DistributedCacheAdapter] 设置: {Key}, 过期: {Expiry}s",
                key, effectiveExpiration.TotalSeconds);
        }
        catch (JsonException ex)
        {
            Log.Error("[DistributedCacheAdapter] 序列化失败: {Key}, 错误: {Error}", key, ex.Message);
            throw new CacheException(key, "Set", $"缓存序列化失败: {key}", ex);
        }
    }

    /// <inheritdoc />
    public async Task SetAsync<T>(
        string key,
        T value,
        CacheEntryOptions entryOptions,
        CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);
        ArgumentNullException.ThrowIfNull(entryOptions);

        try
        {
            var json = JsonSerializer.Serialize(value, JsonDefaults.Cache);
            // This overload applies no jitter and no default expiration. If neither option has a
            // value, the entry is written with empty options.
            var options = new DistributedCacheEntryOptions();

            if (entryOptions.AbsoluteExpiration.HasValue)
                options.AbsoluteExpirationRelativeToNow = entryOptions.AbsoluteExpiration;

            if (entryOptions.SlidingExpiration.HasValue)
                options.SlidingExpiration = entryOptions.SlidingExpiration;

            await _cache.SetStringAsync(key, json, options, cancellationToken);
            Log.Debug("[DistributedCacheAdapter] 设置: {Key}, 绝对过期: {Absolute}s, 滑动过期: {Sliding}s",
                key, entryOptions.AbsoluteExpiration?.TotalSeconds ?? 0,
                entryOptions.SlidingExpiration?.TotalSeconds ?? 0);
        }
        catch (JsonException ex)
        {
            Log.Error("[DistributedCacheAdapter] 序列化失败: {Key}, 错误: {Error}", key, ex.Message);
            throw new CacheException(key, "Set", $"缓存序列化失败: {key}", ex);
        }
    }

    /// <inheritdoc />
    public async Task RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        try
        {
            await _cache.RemoveAsync(key, cancellationToken);
            Log.Debug("[DistributedCacheAdapter] 删除: {Key}", key);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[DistributedCacheAdapter] 删除失败: {Key}", key);
            throw new CacheException(key, "Remove", $"缓存删除失败: {key}", ex);
        }
    }

    /// <inheritdoc />
    public async Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        try
        {
            // Existence is decided by fetching the whole stored value and testing it for null.
            return await _cache.GetAsync(key, cancellationToken) is not null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[DistributedCacheAdapter] 存在检查失败: {Key}", key);
            throw new CacheException(key, "Exists", $"缓存存在检查失败: {key}", ex);
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// DISTRIBUTED CACHE LIMITATION:
    /// The SemaphoreSlim ensures only one thread per process proceeds.
    /// Two processes can both see key absent, both write, last write wins.
    /// For true distributed atomicity, a Redis-native implementation
    /// (SET key value NX) should override this method.
    /// </remarks>
    public async Task<bool> SetIfNotExistsAsync<T>(
        string key,
        T value,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        var refSem = CacheLockHelper.AcquireReference(_locks, key);

        var lockTimeout = TimeSpan.FromSeconds(_lockTimeoutSeconds);
        // A timeout returns false, the same result as when the key already exists, so callers
        // cannot tell the two cases apart.
        var acquired = await refSem.Semaphore.WaitAsync(lockTimeout, cancellationToken);
        if (!acquired)
        {
            Log.Warning("[DistributedCacheAdapter] SetIfNotExists 获取锁超时: {Key}", key);
            // The timeout path skips the finally block below, so it undoes its own reference here.
            // It does not release the semaphore, because the semaphore was never entered.
            refSem.Decrement();
            CacheLockHelper.ReleaseReference(_locks, key, refSem);
            return false;
        }

        try
        {
            if (await _cache.GetAsync(key, cancellationToken) is not null)
            {
                Log.Debug("[DistributedCacheAdapter] SetIfNotExists 键已存在: {Key}", key);
                return false;
            }

            var json = JsonSerializer.Serialize(value, JsonDefaults.Cache);
            var options = new DistributedCacheEntryOptions();
            // The expiration is used exactly as given, without ApplyJitter. When none is given, no
            // absolute expiration is set on the entry.
            if (expiration.HasValue)
                options.AbsoluteExpirationRelativeToNow = expiration;

            await _cache.SetStringAsync(key, json, options, cancellationToken);
            Log.Debug("[DistributedCacheAdapter] SetIfNotExists 成功: {Key}, 过期: {Expiry}s",
                key, expiration?.TotalSeconds ?? 0);
            return true;
        }
        catch (JsonException ex)
        {
            Log.Error("[DistributedCacheAdapter] SetIfNotExists 序列化失败: {Key}, 错误: {Error}", key, ex.Message);
            throw new CacheException(key, "SetIfNotExists", $"缓存序列化失败: {key}", ex);
        }
        finally
        {
            // The semaphore is released before the reference is dropped, so a waiter can proceed
            // while this caller's reference is still counted. ReleaseReference receives the same
            // instance that AcquireReference returned.
            refSem.Semaphore.Release();
            refSem.Decrement();
            CacheLockHelper.ReleaseReference(_locks, key, refSem);
        }
    }

    /// <inheritdoc />
    public async Task<T?> GetOrSetAsync<T>(
        string key,
        Func<Task<T?>> factory,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);
        ArgumentNullException.ThrowIfNull(factory);

        // The first lookup runs without the lock, so a hit, including a cached null, returns
        // without touching the semaphore map.
        var (found, value) = await TryGetAsync<T?>(key, cancellationToken);
        if (found)
            return value;

        var refSem = CacheLockHelper.AcquireReference(_locks, key);

        var lockTimeout = TimeSpan.FromSeconds(_lockTimeoutSeconds);
        var acquired = await refSem.Semaphore.WaitAsync(lockTimeout, cancellationToken);
        if (!acquired)
        {
            // When the lock wait times out, the factory runs unguarded and its result is stored
            // with the caller's expiration, or one hour if none was given. This applies even when
            // the result is null, because the null TTL is not used on this path.
            Log.Warning("[DistributedCacheAdapter] 获取锁超时，降级为无锁模式: {Key}", key);
            refSem.Decrement();
            CacheLockHelper.ReleaseReference(_locks, key, refSem);

            try
            {
                var fallbackValue = await factory();
                await SetAsync(key, fallbackValue, expiration, cancellationToken);
                return fallbackValue;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[DistributedCacheAdapter] 降级模式执行 factory 失败: {Key}", key);
                // Only factory or write failures on this fallback path are wrapped. On the locked
                // path below, exceptions propagate unchanged.
                throw new CacheException(key, "GetOrSet", $"获取缓存锁超时且降级执行失败: {key}", ex);
            }
        }

        try
        {
            (found, value) = await TryGetAsync<T?>(key, cancellationToken);
            if (found)
                return value;

            value = await factory();
            // A null result is cached for the short null TTL. SetAsync then applies jitter to
            // whichever TimeSpan is chosen here.
            var expire = value is null
                ? TimeSpan.FromSeconds(_nullValueTTLSeconds)
                : (expiration ?? TimeSpan.FromHours(1));
            await SetAsync(key, value, expire, cancellationToken);
            Log.Debug("[DistributedCacheAdapter] GetOrSet 填充: {Key}", key);
            return value;
        }
        finally
        {
            refSem.Semaphore.Release();
            refSem.Decrement();
            CacheLockHelper.ReleaseReference(_locks, key, refSem);
        }
    }

    /// <inheritdoc />
    public async Task<Dictionary<string, T?>> GetOrSetManyAsync<T>(
        IEnumerable<string> keys,
        Func<IEnumerable<string>, Task<Dictionary<string, T?>>> factory,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(factory);

        // The key sequence is enumerated once. Each key is validated inside TryGetAsync, and the
        // keys are read one after another without any lock.
        var keyList = keys.ToList();
        if (keyList.Count == 0)
            return [];

        var result = new Dictionary<string, T?>();
        var missingKeys = new List<string>();

        foreach (var key in keyList)
        {
            var (found, value) = await TryGetAsync<T?>(key, cancellationToken);
            if (found)
                result[key] = value;
            else
                missingKeys.Add(key);
        }

        if (missingKeys.Count > 0)
        {
            // The factory is called once with every missing key. A key that appears twice in the
            // input and is missing appears twice in this list.
            var fetchedValues = await factory(missingKeys);
            var expire = expiration ?? TimeSpan.FromHours(1);

            // Every entry the factory returns is stored and added to the result, including keys
            // that were never requested. ApplyJitter runs here and again inside SetAsync.
            foreach (var kvp in fetchedValues)
            {
                var randomizedExpire = ApplyJitter(expire);
                await SetAsync(kvp.Key, kvp.Value, randomizedExpire, cancellationToken);
                result[kvp.Key] = kvp.Value;
            }

            // Requested keys the factory did not return are cached as JSON null for the null TTL,
            // but they are not added to the returned dictionary.
            foreach (var key in missingKeys)
            {
                if (!fetchedValues.ContainsKey(key))
                {
                    var nullExpire = TimeSpan.FromSeconds(_nullValueTTLSeconds);
                    await SetAsync<T?>(key, default, nullExpire, cancellationToken);
                }
            }

            Log.Debug("[DistributedCacheAdapter] GetOrSetMany 填充: {Count} 个键", missingKeys.Count);
        }

        return result;
    }

    /// <inheritdoc />
    public async Task RefreshAsync(
        string key,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        // With an expiration, the entry is rewritten with a new jittered absolute expiry. Without
        // one, IDistributedCache.RefreshAsync resets its sliding expiration, and errors from that
        // call are not wrapped.
        if (expiration.HasValue)
            await ExpireAsync(key, expiration.Value, cancellationToken);
        else
            await _cache.RefreshAsync(key, cancellationToken);
        Log.Debug("[DistributedCacheAdapter] 刷新: {Key}", key);
    }

    /// <inheritdoc />
    public Task RemoveByPatternAsync(string pattern, CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException(
            $"DistributedCacheAdapter does not support pattern-based deletion. Pattern: {pattern}");
    }

    /// <inheritdoc />
    public async Task ExpireAsync(string key, TimeSpan expiration, CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        try
        {
            var existing = await _cache.GetStringAsync(key, cancellationToken);
            // Expiring a key that does not exist does nothing.
            if (existing is null)
                return;

            // The rewrite carries only an absolute expiration, so any sliding expiration the entry
            // had is no longer set. With 10 percent jitter, a 10-minute request lands between 9
            // and 11 minutes.
            var options = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = ApplyJitter(expiration)
            };
            await _cache.SetStringAsync(key, existing, options, cancellationToken);
            Log.Debug("[DistributedCacheAdapter] 设置过期: {Key}, 过期: {Expiry}s", key, expiration.TotalSeconds);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[DistributedCacheAdapter] 设置过期失败: {Key}", key);
            throw new CacheException(key, "Expire", $"缓存设置过期失败: {key}", ex);
        }
    }

    /// <inheritdoc />
    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("DistributedCacheAdapter does not support clearing all cache entries.");
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
            return;

        // Disposes the semaphores of the keys currently in the map, then empties the map.
        // DisposeAsync below does the same work synchronously.
        foreach (var kvp in _locks)
        {
            kvp.Value.Semaphore.Dispose();
        }

        _locks.Clear();
        _disposed = true;
        Log.Debug("[DistributedCacheAdapter] 已释放");
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        if (_disposed)
            return ValueTask.CompletedTask;

        foreach (var kvp in _locks)
        {
            kvp.Value.Semaphore.Dispose();
        }

        _locks.Clear();
        _disposed = true;
        Log.Debug("[DistributedCacheAdapter] 已异步释放");
        return ValueTask.CompletedTask;
    }
}
