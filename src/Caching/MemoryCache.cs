/*
 * Wraps a Microsoft.Extensions.Caching.Memory cache behind ICache and adds a key prefix, key
 * validation, metrics timing and logging to single-key and batch operations. Every write path
 * builds entry options with an absolute expiration, a size of 1 when a size limit is active, and
 * an eviction callback, then records the full key in _trackedKeys. Pattern removal and ExpireAsync
 * read that set, and a five-minute timer prunes keys whose entries are gone. GetOrSet and
 * SetIfNotExists serialize work per key through reference-counted semaphores in _locks, while
 * SetMany, RemoveMany and GetOrSetManyAtomic share one batch semaphore. Reads accept either a
 * value stored as T or a JSON string that is deserialized to T.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SyleZo.Core.Caching.Configuration;
using SyleZo.Core.Caching.Internal;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using SyleZo.Core.Serialization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
namespace SyleZo.Core.Caching;

/// <summary>
/// 内存缓存实现类
/// <para>
/// 基于 <see cref="IMemoryCache"/> 提供单机内存缓存功能，支持：
/// <list type="bullet">
/// <item>基本的缓存操作（Get、Set、Remove）</item>
/// <item>批量操作（GetMany、SetMany、RemoveMany）</item>
/// <item>原子操作（GetOrSet、SetIfNotExists）</item>
/// <item>并发保护（防止缓存穿透和击穿）</item>
/// </list>
/// </para>
/// <para>
/// <b>注意</b>：此实现仅支持单机缓存，不支持分布式环境。
/// </para>
/// <para>
/// <b>DDD 兼容性说明</b>：
/// <list type="bullet">
/// <item>缓存仅用于性能优化，不作为领域真相来源</item>
/// <item>缓存操作不应影响业务逻辑的正确性</item>
/// <item>缓存失效应具备模糊性（Fuzziness）：即使缓存失效，系统也应能从真相来源（数据库）恢复</item>
/// <item>领域层和应用层的核心逻辑应正常工作</item>
/// </list>
/// </para>
/// </summary>
internal sealed class MemoryCache : ICache
{
    /// <summary>
    /// 缓存配置选项
    /// </summary>
    private readonly CacheOptions _options;

    /// <summary>
    /// 内部内存缓存实例
    /// </summary>
    private readonly Microsoft.Extensions.Caching.Memory.MemoryCache _cache;

    /// <summary>
    /// 缓存指标收集器（可选）
    /// </summary>
    private readonly SyleZo.Core.Caching.Metrics.ICacheMetrics? _metrics;

    /// <summary>
    /// 缓存键前缀（防止键冲突）
    /// </summary>
    private readonly string _keyPrefix;

    /// <summary>
    /// 防止缓存穿透的锁字典（带引用计数）
    /// </summary>
    private readonly ConcurrentDictionary<string, RefCountedSemaphore> _locks = new();

    /// <summary>
    /// 批量操作锁
    /// </summary>
    private readonly SemaphoreSlim _batchLock = new(1, 1);

    /// <summary>
    /// 是否启用了大小限制
    /// </summary>
    private readonly bool _useSize;

    /// <summary>
    /// 后台定时清理器，定期扫描泄漏的 Key 引用
    /// </summary>
    private readonly Timer? _cleanupTimer;

    /// <summary>
    /// 清理间隔
    /// </summary>
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// 是否已释放资源
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// 缓存 Key 映射表
    /// </summary>
    /// <remarks>
    /// 用于追踪 MemoryCache 中的所有缓存 Key
    /// </remarks>
    private readonly ConcurrentDictionary<string, byte> _trackedKeys = new();

    /// <summary>
    /// 初始化 <see cref="MemoryCache"/> 的新实例
    /// </summary>
    /// <param name="options">内存缓存选项（可选）</param>
    /// <param name="cacheOptions">默认缓存配置项（可选）</param>
    /// <param name="metrics">缓存指标收集器（可选）</param>
    public MemoryCache(
        MemoryCacheOptions? options = null,
        CacheOptions? cacheOptions = null,
        SyleZo.Core.Caching.Metrics.ICacheMetrics? metrics = null)
    {
        // Without CacheOptions, a default instance supplies the prefix, expirations, lock timeout
        // and null TTL. The size binding below tests the cacheOptions argument itself, so it only
        // happens when the caller passed one.
        _options = cacheOptions ?? new CacheOptions();
        var memoryOptions = options ?? new MemoryCacheOptions();

        // 如果未显式设置 SizeLimit，但设置了 LocalCacheMaxItems，则两者绑定
        if (!memoryOptions.SizeLimit.HasValue && cacheOptions != null && cacheOptions.LocalCacheMaxItems > 0)
        {
            // This assigns to the MemoryCacheOptions object the caller passed, if any. Example:
            // LocalCacheMaxItems 1000 and no SizeLimit gives SizeLimit 1000, and because every
            // entry is written with Size 1, the cache holds at most 1000 entries.
            memoryOptions.SizeLimit = cacheOptions.LocalCacheMaxItems;
        }

        // 记录是否启用了大小限制
        _useSize = memoryOptions.SizeLimit.HasValue;

        // When a SizeLimit is set, MemoryCache throws for entries that carry no Size. That is why
        // every write below sets Size from _useSize, which must be read from the options before
        // they are handed over here.
        _cache = new Microsoft.Extensions.Caching.Memory.MemoryCache(memoryOptions);
        _metrics = metrics;
        // The prefix is read once, and GetKey applies it to every key and pattern. The timer
        // created next first fires after CleanupInterval and then every five minutes, calling
        // CleanupTrackedKeys on a thread-pool thread.
        _keyPrefix = _options.KeyPrefix;

        // 启动后台定时清理器
        _cleanupTimer = new Timer(_ => CleanupTrackedKeys(), null, CleanupInterval, CleanupInterval);
    }

    /// <summary>
    /// 清理已被过期回调遗漏的 Key 引用
    /// </summary>
    /// <remarks>
    /// 扫描 _trackedKeys，与 _cache 对比，移除不存在的引用。
    /// </remarks>
    private void CleanupTrackedKeys()
    {
        // Eviction callbacks normally keep _trackedKeys in step with the cache, and this sweep
        // catches keys whose entry is gone without a callback having removed them. Exceptions are
        // logged and swallowed because this runs inside a Timer callback, where an unhandled
        // exception would end the process.
        try
        {
            // TryGetValue returns false for an entry past its absolute or sliding expiration, so
            // expired but not yet evicted keys are also counted as leaked and dropped.
            var leaked = _trackedKeys.Keys
                .Where(k => !_cache.TryGetValue(k, out _))
                .ToList();
            foreach (var k in leaked)
            {
                _trackedKeys.TryRemove(k, out _);
            }
            if (leaked.Count > 0)
            {
                Log.Debug("[MemoryCache] 清理泄漏键: {Count} 个", leaked.Count);
            }
        }
        catch (Exception ex)
        {
            Log.Warning("[MemoryCache] 清理跟踪键失败: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// 获取带前缀的键（防止键冲突）
    /// </summary>
    /// <param name="key">原始键</param>
    /// <returns>带前缀的键</returns>
    private string GetKey(string key) => string.IsNullOrEmpty(_keyPrefix) ? key : $"{_keyPrefix}:{key}";

    /// <inheritdoc />
    public async Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default)
    {
        // 入口验证：确保键名格式正确
        CacheKeyValidator.Validate(key);

        // 性能监控：启动计时器 (通过 ICacheMetrics 抽象记录指标)
        var timer = _metrics?.StartTimer();

        // The finally block disposes the metrics timer on every return path. With no metrics
        // collector, timer is null and each timer call is skipped.
        try
        {
            // Unlike TryGetAsync, a stored null is a miss here. Null matches neither T nor string,
            // so it falls through to the miss branch and returns default, exactly like an absent
            // key.
            var fullKey = GetKey(key);

            // 使用 TryGetValue 判断存在性，不受值是否为 null 影响
            if (_cache.TryGetValue(fullKey, out object? value))
            {
                // 类型检查：如果存储的是直接类型
                if (value is T directValue)
                {
                    // The direct-type test runs before the JSON test, so when T is string a stored
                    // string is returned as is and never parsed.
                    timer?.MarkHit();
                    Log.Debug("[MemoryCache] 命中: {Key}", key);
                    return directValue;
                }

                // 反序列化：如果存储的是 JSON 字符串
                if (value is string json)
                {
                    try
                    {
                        // The hit is recorded before parsing. If parsing fails, the catch also
                        // records a miss and returns default, and the malformed entry stays in the
                        // cache.
                        timer?.MarkHit();
                        return JsonSerializer.Deserialize<T>(json, JsonDefaults.Cache);
                    }
                    catch (System.Text.Json.JsonException ex)
                    {
                        timer?.MarkMiss();
                        Log.Warning("[MemoryCache] 反序列化失败: {Key}, 错误: {Error}", key, ex.Message);
                        return default;
                    }
                }
            }

            // Reached for an absent key, a stored null, or a stored value that is neither T nor a
            // string, for example an int read as a DateTime.
            timer?.MarkMiss();
            Log.Debug("[MemoryCache] 未命中: {Key}", key);
            return default;
        }
        finally
        {
            timer?.Dispose();
        }
    }

    /// <inheritdoc />
    public Task<(bool Success, T? Value)> TryGetAsync<T>(
        string key,
        CancellationToken cancellationToken = default)
    {
        // 入口验证
        CacheKeyValidator.Validate(key);

        // 性能监控：启动计时器
        using var timer = _metrics?.StartTimer();

        // Runs synchronously and wraps each outcome in a completed task, and the using declaration
        // disposes the timer when the method returns. The tuple flag, not the value, tells callers
        // whether the key was present. GetOrSetAsync and the batch methods rely on that flag to
        // skip the loader for cached nulls.
        var fullKey = GetKey(key);

        // 修复缓存穿透：使用 TryGetValue 代替简单的 Get != null，
        // 这样可以正确处理值存储为 null 的情况（避免重复查询数据库）
        if (_cache.TryGetValue(fullKey, out object? obj))
        {
            // 存储的空值同样视为命中
            if (obj is null)
            {
                // The null check must come first because null never matches the pattern test for
                // T. Cached nulls are the negative entries written by the GetOrSet methods, and
                // reporting them as hits stops the loader from running again.
                timer?.MarkHit();
                Log.Debug("[MemoryCache] TryGet 命中: {Key}", key);
                return Task.FromResult((true, (T?)default));
            }

            // 类型检查：如果存储的是直接类型（由调用方确保类型安全）
            if (obj is T directValue)
            {
                timer?.MarkHit();
                Log.Debug("[MemoryCache] TryGet 命中: {Key}", key);
                return Task.FromResult((true, (T?)directValue));
            }

            // 反序列化：如果存储的是 JSON 字符串
            if (obj is string json)
            {
                try
                {
                    // JSON holding a literal null still reports success, with a null value.
                    var value = JsonSerializer.Deserialize<T>(json, JsonDefaults.Cache);
                    timer?.MarkHit();
                    return Task.FromResult((true, (T?)value));
                }
                catch (System.Text.Json.JsonException ex)
                {
                    // A parse failure reports not found, so GetOrSetAsync runs the factory and
                    // overwrites the malformed entry.
                    timer?.MarkMiss();
                    Log.Warning("[MemoryCache] TryGet 反序列化失败: {Key}, 错误: {Error}", key, ex.Message);
                    return Task.FromResult((false, (T?)default));
                }
            }
        }

        timer?.MarkMiss();
        Log.Debug("[MemoryCache] TryGet 未命中: {Key}", key);
        return Task.FromResult((false, (T?)default));
    }

    /// <inheritdoc />
    public Task SetAsync<T>(
        string key,
        T value,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        // 入口验证
        CacheKeyValidator.Validate(key);

        // The expiration falls back from the argument to the configured default and then to one
        // hour. The result of ApplyJitter is unwrapped with .Value. Example: with no argument and
        // no configured default, one hour goes into ApplyJitter.
        var fullKey = GetKey(key);
        var expire = _options.ApplyJitter(expiration ?? _options.GetDefaultExpiration() ?? TimeSpan.FromHours(1)).Value;

        // Size 1 is charged per entry only when a size limit exists, so the limit counts entries
        // rather than bytes. With no limit, Size stays null.
        var options = new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = expire,
            Size = _useSize ? 1 : null
        };

        // 添加过期回调，确保缓存移除时清理 _trackedKeys，防止字典无限增长
        options.PostEvictionCallbacks.Add(new PostEvictionCallbackRegistration
        {
            EvictionCallback = (key, _, reason, _) =>
            {
                // A replaced entry's callback runs after the new write has tracked the key again
                if (reason != EvictionReason.Replaced) _trackedKeys.TryRemove(fullKey, out _);
            }
        });

        // The callback captures fullKey and removes it from _trackedKeys for every eviction reason
        // except Replaced. Overwriting a key fires the old entry's callback with Replaced, and
        // skipping that case keeps the key tracked for the new entry. TryAdd on a key that is
        // already tracked does nothing.
        _cache.Set(fullKey, value, options);
        _trackedKeys.TryAdd(fullKey, 0);

        Log.Debug("[MemoryCache] 设置: {Key}, 过期: {Expiry}s", key, expire.TotalSeconds);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task SetAsync<T>(
        string key,
        T value,
        CacheEntryOptions options,
        CancellationToken cancellationToken = default)
    {
        // 入口验证
        CacheKeyValidator.Validate(key);
        // Null options throw before any key is built or entry written.
        ArgumentNullException.ThrowIfNull(options);

        var fullKey = GetKey(key);

        // Here the caller's CacheEntryOptions supply the expirations. The absolute part gets the
        // same argument, default, one-hour fallback and ApplyJitter treatment as the other
        // overload.
        var cacheOptions = new MemoryCacheEntryOptions
        {
            Size = _useSize ? 1 : null
        };

        // Apply jitter to AbsoluteExpiration if configured
        var absoluteExpiration = _options.ApplyJitter(
            options.AbsoluteExpiration ?? _options.GetDefaultExpiration() ?? TimeSpan.FromHours(1));
        
        // The fallback chain always yields a time span, so this branch is skipped only if
        // ApplyJitter returns null. In that case the entry has no absolute deadline.
        if (absoluteExpiration.HasValue)
        {
            cacheOptions.AbsoluteExpirationRelativeToNow = absoluteExpiration;
        }

        // When both expirations are set, the entry goes at whichever comes first. Example:
        // absolute 1 hour and sliding 10 minutes means an entry read every 5 minutes still expires
        // at the hour.
        if (options.SlidingExpiration.HasValue)
        {
            // SlidingExpiration 不应用 Jitter，因为它是随机对齐的意图
            cacheOptions.SlidingExpiration = options.SlidingExpiration;
        }

        // 添加过期回调，确保缓存移除时清理 _trackedKeys，防止字典无限增长
        cacheOptions.PostEvictionCallbacks.Add(new PostEvictionCallbackRegistration
        {
            EvictionCallback = (key, value, reason, state) =>
            {
                // Same rule as the other overload: on a Replaced eviction, tracking is left to the
                // new entry under the same key.
                if (reason != EvictionReason.Replaced) _trackedKeys.TryRemove(fullKey, out _);
            }
        });

        _cache.Set(fullKey, value, cacheOptions);
        _trackedKeys.TryAdd(fullKey, 0);

        // A missing absolute or sliding expiration is logged as 0 seconds.
        Log.Debug("[MemoryCache] 设置: {Key}, 绝对过期: {Absolute}s, 滑动过期: {Sliding}s", 
            key, 
            absoluteExpiration?.TotalSeconds ?? 0,
            options.SlidingExpiration?.TotalSeconds ?? 0);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        // 入口验证
        CacheKeyValidator.Validate(key);

        // Only the cache entry is removed here. The key leaves _trackedKeys through that entry's
        // eviction callback with reason Removed. Removing an absent key does nothing.
        var fullKey = GetKey(key);
        _cache.Remove(fullKey);
        Log.Debug("[MemoryCache] 删除: {Key}", key);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
    {
        // 入口验证
        CacheKeyValidator.Validate(key);

        // Existence uses TryGetValue, so a cached null counts as present and an expired entry does
        // not.
        var fullKey = GetKey(key);
        return Task.FromResult(_cache.TryGetValue(fullKey, out _));
    }

    /// <inheritdoc />
    public async Task<bool> SetIfNotExistsAsync<T>(
        string key,
        T value,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        // 入口验证
        CacheKeyValidator.Validate(key);

        // The existence check and the write both happen while holding the per-key semaphore from
        // _locks. This applies to other SetIfNotExists calls and to GetOrSetWithLockAsync on the
        // same key. Plain SetAsync takes no lock.
        var fullKey = GetKey(key);

        // 使用带引用计数的锁，确保操作完成前锁不会被释放
        var refSem = CacheLockHelper.AcquireReference(_locks, fullKey); // 增加引用计数防止被清理
        
        // LockWaitTimeoutSeconds becomes a TimeSpan, so 5 means a five-second wait. A timeout
        // returns false, the same result as an existing key, so callers cannot tell the two apart.
        var lockTimeout = TimeSpan.FromSeconds(_options.LockWaitTimeoutSeconds);
        if (!await refSem.Semaphore.WaitAsync(lockTimeout, cancellationToken))
        {
            // 获取锁超时，直接返回 false（表示操作失败）
            Log.Warning("[MemoryCache] SetIfNotExists 获取锁超时: {Key}", key);
            // The semaphore was never entered, so nothing is released here. Only the reference
            // count is given back before ReleaseReference receives the same instance.
            refSem.Decrement(); // 减少引用计数
            // 尝试清理（如果没有其他引用）
            CacheLockHelper.ReleaseReference(_locks, fullKey, refSem);
            return false;
        }

        try
        {
            // 再次检查
            if (_cache.TryGetValue(fullKey, out _))
            {
                // Any existing entry blocks the write, including a cached null.
                Log.Debug("[MemoryCache] SetIfNotExists 键已存在: {Key}", key);
                return false;
            }

            // Expiration follows the same argument, configured default, one-hour chain and
            // ApplyJitter as SetAsync.
            var expire = _options.ApplyJitter(expiration ?? _options.GetDefaultExpiration() ?? TimeSpan.FromHours(1)).Value;

            var options = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = expire,
                Size = _useSize ? 1 : null
            };

            // 添加过期回调，确保缓存移除时清理 _trackedKeys，防止字典无限增长
            options.PostEvictionCallbacks.Add(new PostEvictionCallbackRegistration
            {
                EvictionCallback = (key, value, reason, state) =>
                {
                    if (reason != EvictionReason.Replaced) _trackedKeys.TryRemove(fullKey, out _);
                }
            });

            _cache.Set(fullKey, value, options);
            _trackedKeys.TryAdd(fullKey, 0);

            Log.Debug("[MemoryCache] SetIfNotExists 成功: {Key}, 过期: {Expiry}s", key, expire.TotalSeconds);
            return true;
        }
        finally
        {
            // 释放锁后，减少引用计数并尝试清理
            refSem.Semaphore.Release();
            // The semaphore is released first and then the reference taken by AcquireReference is
            // given back, which is the reverse of the order in which they were taken.
            refSem.Decrement();
            // 如果允许清理（没有其他引用），尝试从字典中移除
            CacheLockHelper.ReleaseReference(_locks, fullKey, refSem);
        }
    }

    /// <inheritdoc />
    public async Task<T?> GetOrSetAsync<T>(
        string key,
        Func<Task<T?>> factory,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        // 入口验证
        CacheKeyValidator.Validate(key);
        // A null factory throws before the cache is read.
        ArgumentNullException.ThrowIfNull(factory);

        // 尝试从缓存获取
        var (success, value) = await TryGetAsync<T>(key, cancellationToken);
        // success is true for cached nulls too, so a negative entry stops the loader from running.
        if (success)
        {
            return value;
        }

        // 配置为禁用并发保护时执行（高性能场景，业务层自行防护击穿）
        if (!_options.EnableConcurrencyProtection)
        {
            // Without protection, every concurrent miss runs the factory. Its result, null
            // included, is stored with the normal expiration rather than NullValueTTLSeconds.
            value = await factory();
            await SetAsync(key, value, expiration, cancellationToken);
            return value;
        }

        // 获取锁，防止缓存击穿（并发保护已启用）
        return await GetOrSetWithLockAsync(key, factory, expiration, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<Dictionary<string, T?>> GetOrSetManyAsync<T>(
        IEnumerable<string> keys,
        Func<IEnumerable<string>, Task<Dictionary<string, T?>>> factory,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(factory);

        // keys is enumerated once into a list. Each key is validated inside TryGetAsync, so an
        // invalid key throws partway through the read loop.
        var keyList = keys.ToList();
        if (keyList.Count == 0)
        {
            return new Dictionary<string, T?>();
        }

        var result = new Dictionary<string, T?>();
        var missingKeys = new List<string>();

        // 尝试从缓存中批量获取
        foreach (var key in keyList)
        {
            // Each lookup is a full TryGetAsync, so metrics record a hit or miss per key. A
            // duplicate key is looked up again and added to missingKeys again.
            var (success, value) = await TryGetAsync<T>(key, cancellationToken);
            if (success)
            {
                result[key] = value;
            }
            else
            {
                missingKeys.Add(key);
            }
        }

        // 如果有未命中的键，调用工厂方法加载
        if (missingKeys.Count > 0)
        {
            // The factory receives only the missed keys and is called once with no per-key lock,
            // so concurrent callers that miss the same keys each load them.
            var fetchedValues = await factory(missingKeys);

            var expire = expiration ?? _options.GetDefaultExpiration() ?? TimeSpan.FromHours(1);

            // 将加载的值存入缓存
            foreach (var kvp in fetchedValues)
            {
                // Each value is stored through SetAsync, so it is validated and tracked like a
                // single write. Entries the factory returns for keys that were not requested are
                // cached and returned as well.
                var expireWithJitter = _options.ApplyJitter(expire);
                await SetAsync(kvp.Key, kvp.Value, expireWithJitter, cancellationToken);
                result[kvp.Key] = kvp.Value;
            }

            // 对于工厂方法未返回的键，存储空值防止穿透
            foreach (var key in missingKeys)
            {
                // Example: with NullValueTTLSeconds 30, a requested key absent from the factory
                // result is cached as default for 30 seconds, and later calls treat it as a hit.
                // It is not added to result, so this call's caller does not see it.
                if (!fetchedValues.ContainsKey(key))
                {
                    var nullTTL = TimeSpan.FromSeconds(_options.NullValueTTLSeconds);
                    await SetAsync<T>(key, default, nullTTL, cancellationToken);
                }
            }

            Log.Debug("[MemoryCache] GetOrSetMany 填充: {Count} 个键", missingKeys.Count);
        }

        return result;
    }

    /// <summary>
    /// 带锁的 GetOrSet 实现
    /// </summary>
    private async Task<T?> GetOrSetWithLockAsync<T>(
        string key,
        Func<Task<T?>> factory,
        TimeSpan? expiration,
        CancellationToken cancellationToken)
    {
        // GetOrSetAsync calls this after a miss when concurrency protection is on. Callers for the
        // same key queue on one semaphore from _locks, so the factory normally runs once per key
        // while the others wait and then read the stored value.
        var fullKey = GetKey(key);

        // 使用带引用计数的锁，确保操作完成前锁不会被释放
        var refSem = CacheLockHelper.AcquireReference(_locks, fullKey); // 增加引用计数防止被清理
        
        var lockTimeout = TimeSpan.FromSeconds(_options.LockWaitTimeoutSeconds);
        // On timeout the call degrades rather than fails. It gives back its reference without
        // releasing the semaphore it never entered and then loads without the lock, so several
        // timed-out callers may run the factory at once.
        if (!await refSem.Semaphore.WaitAsync(lockTimeout, cancellationToken))
        {
            // 获取锁超时，降级为无锁模式直接执行
            Log.Warning("[MemoryCache] 获取锁超时，降级为无锁模式: {Key}", key);
            refSem.Decrement(); // 减少引用计数
            // 尝试清理（如果没有其他引用）
            CacheLockHelper.ReleaseReference(_locks, fullKey, refSem);
            
            try
            {
                // Unlike the locked path, a null result here is stored with the normal expiration.
                // Any factory or write failure is wrapped in CacheException, with the original as
                // the inner exception.
                var fallbackValue = await factory();
                await SetAsync(key, fallbackValue, expiration, cancellationToken);
                return fallbackValue;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[MemoryCache] 降级模式执行 factory 失败: {Key}", key);
                throw new CacheException(key, "GetOrSet", $"获取缓存锁超时且降级执行失败: {key}", ex);
            }
        }

        try
        {
            // 双重检查（其他线程可能已填充）
            var (success, value) = await TryGetAsync<T>(key, cancellationToken);
            // This second lookup finds a value stored by a caller that held the lock earlier.
            // Without it, every queued caller would run the factory again once it got the lock.
            if (success)
            {
                return value;
            }

            // 执行工厂方法
            var fallbackValue = await factory();

            // 即使是 null 值也要缓存，防止缓存穿透
            var expire = fallbackValue != null
                ? (expiration ?? _options.GetDefaultExpiration() ?? TimeSpan.FromHours(1))
                : TimeSpan.FromSeconds(_options.NullValueTTLSeconds);

            // The expiration is chosen here, and SetAsync still applies ApplyJitter. Example: if
            // the factory returns null and NullValueTTLSeconds is 30, the null is cached for about
            // 30 seconds, while a non-null value uses the argument, the default or one hour.
            // Factory exceptions on this path propagate unwrapped after finally releases the lock.
            await SetAsync(key, fallbackValue, expire, cancellationToken);

            Log.Debug("[MemoryCache] GetOrSet 填充: {Key}", key);

            return fallbackValue;
        }
        finally
        {
            // 释放锁后，减少引用计数并尝试清理
            refSem.Semaphore.Release();
            // Same release order as SetIfNotExistsAsync: the semaphore first, then the reference.
            refSem.Decrement();
            // 如果允许清理（没有其他引用），尝试从字典中移除
            CacheLockHelper.ReleaseReference(_locks, fullKey, refSem);
        }
    }

    /// <inheritdoc />
    public Task RefreshAsync(
        string key,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        // 入口验证
        CacheKeyValidator.Validate(key);

        // The current value is written again with a fresh absolute expiration. A sliding
        // expiration from a CacheEntryOptions write is not carried over. An absent or expired key
        // is left alone.
        var fullKey = GetKey(key);
        if (_cache.TryGetValue(fullKey, out var value))
        {
            var expire = _options.ApplyJitter(expiration ?? _options.GetDefaultExpiration() ?? TimeSpan.FromHours(1)).Value;
            var options = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = expire,
                Size = _useSize ? 1 : null
            };

            // 添加过期回调，确保缓存移除时清理 _trackedKeys，防止字典无限增长
            options.PostEvictionCallbacks.Add(new PostEvictionCallbackRegistration
            {
                EvictionCallback = (key, value, reason, state) =>
                {
                    if (reason != EvictionReason.Replaced) _trackedKeys.TryRemove(fullKey, out _);
                }
            });

            // The old entry is evicted with reason Replaced, so its callback leaves the key
            // tracked and the TryAdd finds it already present.
            _cache.Set(fullKey, value, options);
            _trackedKeys.TryAdd(fullKey, 0);

            Log.Debug("[MemoryCache] 刷新: {Key}, 过期: {Expiry}s", key, expire.TotalSeconds);
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task RemoveByPatternAsync(string pattern, CancellationToken cancellationToken = default)
    {
        try
        {
            // 将通配符模式转换为正则表达式
            // Tracked keys carry the prefix, so the pattern gets it too, as in RedisCache. Matching
            // ignores case.
            var regexPattern = WildcardToRegex(GetKey(pattern));
            // Example: prefix app and pattern user:* become app:user:* and then ^app:user:.*$.
            // That matches app:user:42 and APP:USER:42 but not app:order:1. A new compiled regex
            // is built on every call.
            var regex = new Regex(regexPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // 获取所有匹配的键
            var keysToRemove = _trackedKeys.Keys
                .Where(k => regex.IsMatch(k))
                .ToList();

            // 批量移除
            foreach (var key in keysToRemove)
            {
                // Only keys in _trackedKeys can match, so an entry whose tracking was already lost
                // is not removed. Matching keys are dropped from tracking directly as well as
                // through the eviction callback.
                _cache.Remove(key);
                _trackedKeys.TryRemove(key, out _);
            }

            Log.Information("[MemoryCache] 模式删除: {Pattern}, 删除数量: {Count}", pattern, keysToRemove.Count);
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[MemoryCache] 模式删除失败: {Pattern}", pattern);
            // Any failure, including building the regex, is logged and rethrown as CacheException
            // with the pattern passed as the key.
            throw new CacheException(pattern, "RemoveByPattern", $"缓存模式删除失败: {pattern}", ex);
        }
    }

    /// <summary>
    /// 将通配符模式转换为正则表达式
    /// </summary>
    /// <param name="pattern">通配符模式（支持 * 和 ?）</param>
    /// <returns>正则表达式</returns>
    private static string WildcardToRegex(string pattern)
    {
        // 对特殊字符进行转义，然后将通配符替换为正则表达式元字符
        var escaped = Regex.Escape(pattern);
        // Regex.Escape turns * into \* and ? into \?, so only those two become .* and . while
        // every other character stays literal. The anchors force a whole-key match. Example: a?c
        // becomes ^a.c$.
        return "^" + escaped.Replace("\\*", ".*").Replace("\\?", ".") + "$";
    }

    /// <inheritdoc />
    public Task ExpireAsync(string key, TimeSpan expiration, CancellationToken cancellationToken = default)
    {
        // 入口验证
        CacheKeyValidator.Validate(key);

        // 内存缓存的特性：重新设置即可刷新过期时间
        // 通过检查 _trackedKeys 判断物理存在性，避免触碰 IMemoryCache.Get() 导致大量命中率统计噪音
        var fullKey = GetKey(key);
        // A tracked key whose entry has expired but not yet been evicted passes this check, and
        // RefreshAsync then finds nothing and does nothing. The given expiration replaces the
        // entry's whole lifetime and still goes through ApplyJitter.
        if (_trackedKeys.ContainsKey(fullKey))
        {
            // 使用 RefreshAsync 来更新过期时间
            return RefreshAsync(key, expiration, cancellationToken);
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        Log.Information("[MemoryCache] 清空缓存");
        // Compact with 1.0 asks the cache to remove all of its entries, and the tracked set is
        // cleared afterwards.
        _cache.Compact(1.0);

        // 清空跟踪的键记录
        _trackedKeys.Clear();

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task<Dictionary<string, T?>> GetManyAsync<T>(
        IEnumerable<string> keys,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keys);

        var keyList = keys.ToList();
        if (keyList.Count == 0)
        {
            return new Dictionary<string, T?>();
        }

        // 验证所有键
        foreach (var key in keyList)
        {
            // All keys are validated before any lookup, so one invalid key throws without anything
            // being read.
            CacheKeyValidator.Validate(key);
        }

        var result = new Dictionary<string, T?>();
        foreach (var key in keyList)
        {
            var (success, value) = await TryGetAsync<T>(key, cancellationToken);
            // A miss and a cached null both yield default, so the result has an entry for every
            // distinct key and cannot tell those two cases apart.
            result[key] = success ? value : default;
        }

        Log.Debug("[MemoryCache] 批量获取: {Count} 个键", keyList.Count);
        return result;
    }

    /// <inheritdoc />
    public async Task SetManyAsync<T>(
        Dictionary<string, T?> items,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);

        // Empty input returns before the batch lock is taken.
        if (items.Count == 0)
        {
            return;
        }

        // 验证所有键
        foreach (var key in items.Keys)
        {
            CacheKeyValidator.Validate(key);
        }

        var lockTimeout = TimeSpan.FromSeconds(_options.LockWaitTimeoutSeconds);
        // _batchLock is shared only with RemoveManyAsync and GetOrSetManyAtomicAsync, and
        // single-key writes do not take it. A timeout here throws CacheException instead of
        // degrading.
        if (!await _batchLock.WaitAsync(lockTimeout, cancellationToken))
        {
            Log.Warning("[MemoryCache] SetMany 获取批量锁超时");
            throw new CacheException("batch", "SetMany", "获取批量操作锁超时");
        }

        // The base expiration is computed once for the batch, and ApplyJitter is called separately
        // for each item.
        var expire = expiration ?? _options.GetDefaultExpiration() ?? TimeSpan.FromHours(1);
        var successCount = 0;

        try
        {
            foreach (var item in items)
            {
                var fullKey = GetKey(item.Key);
                var expireWithJitter = _options.ApplyJitter(expire).Value;
                var options = new MemoryCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = expireWithJitter,
                    Size = _useSize ? 1 : null
                };

                // 添加过期回调，确保缓存移除时清理 _trackedKeys，防止字典无限增长
                options.PostEvictionCallbacks.Add(new PostEvictionCallbackRegistration
                {
                    EvictionCallback = (key, value, reason, state) =>
                    {
                        if (reason != EvictionReason.Replaced) _trackedKeys.TryRemove(fullKey, out _);
                    }
                });

                // Entries are written straight to _cache with the same options as SetAsync: Size,
                // absolute expiration and the eviction callback.
                _cache.Set(fullKey, item.Value, options);
                _trackedKeys.TryAdd(fullKey, 0);
                successCount++;
            }

            Log.Debug("[MemoryCache] 批量设置: {Count} 个键, 过期: {Expiry}s",
                items.Count, expire.TotalSeconds);
        }
        catch (Exception ex)
        {
            // Items written before the failure stay cached, and successCount shows how many there
            // were. The lock is still released in finally.
            Log.Error(ex, "[MemoryCache] 批量设置失败: 已设置 {Success}/{Total} 个键",
                successCount, items.Count);
            throw new CacheException("batch", "SetMany", $"缓存批量设置失败: {ex.Message}", ex);
        }
        finally
        {
            _batchLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task RemoveManyAsync(
        IEnumerable<string> keys,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keys);

        var keyList = keys.ToList();
        if (keyList.Count == 0)
        {
            return;
        }

        // 验证所有键
        foreach (var key in keyList)
        {
            CacheKeyValidator.Validate(key);
        }

        var lockTimeout = TimeSpan.FromSeconds(_options.LockWaitTimeoutSeconds);
        if (!await _batchLock.WaitAsync(lockTimeout, cancellationToken))
        {
            Log.Warning("[MemoryCache] RemoveMany 获取批量锁超时");
            throw new CacheException("batch", "RemoveMany", "获取批量操作锁超时");
        }

        try
        {
            foreach (var key in keyList)
            {
                var fullKey = GetKey(key);
                _cache.Remove(fullKey);
                // Each key is also removed from tracking directly, besides the eviction callback
                // that removes it.
                _trackedKeys.TryRemove(fullKey, out _);
            }
            Log.Debug("[MemoryCache] 批量删除: {Count} 个键", keyList.Count);
        }
        finally
        {
            _batchLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<Dictionary<string, bool>> ExistsManyAsync(
        IEnumerable<string> keys,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keys);

        var keyList = keys.ToList();
        if (keyList.Count == 0)
        {
            return new Dictionary<string, bool>();
        }

        // 验证所有键
        foreach (var key in keyList)
        {
            CacheKeyValidator.Validate(key);
        }

        var result = new Dictionary<string, bool>();
        foreach (var key in keyList)
        {
            var fullKey = GetKey(key);
            // Same rule as ExistsAsync. A duplicate key writes the same result slot again.
            result[key] = _cache.TryGetValue(fullKey, out _);
        }

        Log.Debug("[MemoryCache] 批量检查存在: {Count} 个键", keyList.Count);
        // The work is synchronous, and the result is wrapped in a completed task.
        return await Task.FromResult(result);
    }

    /// <inheritdoc />
    public async Task<Dictionary<string, T?>> GetOrSetManyAtomicAsync<T>(
        IEnumerable<string> keys,
        Func<IEnumerable<string>, Task<Dictionary<string, T?>>> factory,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        // Same flow as GetOrSetManyAsync, except that keys are validated up front. The read, the
        // factory call and the writes all happen under _batchLock, so this method, SetMany and
        // RemoveMany do not interleave. Single-key operations are not blocked.
        ArgumentNullException.ThrowIfNull(factory);

        var keyList = keys.ToList();
        if (keyList.Count == 0)
        {
            return new Dictionary<string, T?>();
        }

        // 验证所有键
        foreach (var key in keyList)
        {
            CacheKeyValidator.Validate(key);
        }

        // 获取批量锁（增加超时控制，避免死锁）
        var lockTimeout = TimeSpan.FromSeconds(_options.LockWaitTimeoutSeconds);
        // The lock is held while the factory runs, so a slow factory delays other batch operations
        // up to their own lock timeouts. On timeout this falls back to the unlocked
        // GetOrSetManyAsync instead of throwing.
        if (!await _batchLock.WaitAsync(lockTimeout, cancellationToken))
        {
            Log.Warning("[MemoryCache] GetOrSetManyAtomic 获取批量锁超时，降级为无锁模式");
            // 获取锁超时，降级为无锁模式执行
            return await GetOrSetManyAsync(keyList, factory, expiration, cancellationToken);
        }

        try
        {
            var result = new Dictionary<string, T?>();
            var missingKeys = new List<string>();

            // 尝试从缓存中批量获取
            foreach (var key in keyList)
            {
                var (success, value) = await TryGetAsync<T>(key, cancellationToken);
                if (success)
                {
                    result[key] = value;
                }
                else
                {
                    missingKeys.Add(key);
                }
            }

            // 如果有未命中的键，调用工厂方法加载
            if (missingKeys.Count > 0)
            {
                // The factory gets only the missed keys. Any extra keys it returns are cached and
                // returned too.
                var fetchedValues = await factory(missingKeys);

                var expire = expiration ?? _options.GetDefaultExpiration() ?? TimeSpan.FromHours(1);

                // 将加载的值存入缓存
                foreach (var kvp in fetchedValues)
                {
                    // Fetched values are written directly rather than through SetAsync, with
                    // ApplyJitter applied once per key.
                    var fullKey = GetKey(kvp.Key);
                    var expireWithJitter = _options.ApplyJitter(expire).Value;
                    var options = new MemoryCacheEntryOptions
                    {
                        AbsoluteExpirationRelativeToNow = expireWithJitter,
                        Size = _useSize ? 1 : null
                    };

                    // 添加过期回调，确保缓存移除时清理 _trackedKeys，防止字典无限增长
                    options.PostEvictionCallbacks.Add(new PostEvictionCallbackRegistration
                    {
                        EvictionCallback = (key, value, reason, state) =>
                        {
                            if (reason != EvictionReason.Replaced) _trackedKeys.TryRemove(fullKey, out _);
                        }
                    });

                    _cache.Set(fullKey, kvp.Value, options);
                    _trackedKeys.TryAdd(fullKey, 0);

                    result[kvp.Key] = kvp.Value;
                }

                // 对于工厂方法未返回的键，存储空值防止穿透
                foreach (var key in missingKeys)
                {
                    // Missed keys the factory did not return get a negative entry through SetAsync
                    // for NullValueTTLSeconds and are left out of result.
                    if (!fetchedValues.ContainsKey(key))
                    {
                        var nullTTL = TimeSpan.FromSeconds(_options.NullValueTTLSeconds);
                        await SetAsync<T>(key, default, nullTTL, cancellationToken);
                    }
                }

                Log.Debug("[MemoryCache] GetOrSetManyAtomic 原子填充: {Count} 个键", missingKeys.Count);
            }

            return result;
        }
        finally
        {
            _batchLock.Release();
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // Calls after the first do nothing.
        if (!_disposed)
        {
            // The timer is stopped first so that no new cleanup sweep starts against the disposed
            // cache. Then the cache, the batch semaphore and every per-key semaphore left in
            // _locks are disposed.
            _cleanupTimer?.Dispose();
            _cache.Dispose();
            _batchLock.Dispose();

            // 释放所有锁
            foreach (var kvp in _locks)
            {
                kvp.Value.Semaphore.Dispose();
            }
            _locks.Clear();

            _disposed = true;
            Log.Debug("[MemoryCache] 已释放");
        }
    }

    /// <summary>
    /// 异步释放资源
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Performs the same synchronous release as Dispose and returns an already completed
        // ValueTask. Both methods set the same _disposed flag, so calling either one after the
        // other does nothing.
        if (!_disposed)
        {
            _cleanupTimer?.Dispose();
            _cache.Dispose();
            _batchLock.Dispose();

            // 释放所有锁
            foreach (var kvp in _locks)
            {
                kvp.Value.Semaphore.Dispose();
            }
            _locks.Clear();

            _disposed = true;
            Log.Debug("[MemoryCache] 已异步释放");
        }

        return ValueTask.CompletedTask;
    }
}
