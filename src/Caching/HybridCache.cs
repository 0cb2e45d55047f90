/*
 * Layers an in-process MemoryCache (L1) over a distributed ICache (L2) and keeps other instances'
 * L1 copies in step through invalidation events. Reads try L1, then L2, and copy L2 hits into L1.
 * Writes and removals go to both layers and then publish the key, so other instances drop their
 * local copy. A background task subscribes to those events with exponential backoff and evicts
 * matching local keys, skipping events whose source id is this instance's. L1 lifetimes are
 * derived from the L2 expiration and capped by the options, and every L1 step is skipped when
 * EnableLocalCache is false.
 */
using System.Collections.Concurrent;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Caching.Configuration;
using SyleZo.Core.Caching.Events;
using SyleZo.Core.Caching.Internal;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Caching;

/// <summary>
/// L1 + L2 双层缓存实现
/// 
/// 缓存架构：
/// - L1: 内存缓存 (IMemoryCache) - 静态数据高速访问，容量受 LocalMaxItems 限制，TTL 较短
/// - L2: 分布式缓存 (ICache) - 热点数据共享，TTL 较长
/// 
/// 读取策略：L1 → L2 → 回填 L1
/// 写入策略：双写 (同时写入 L1 和 L2 + 发布失效事件)
/// 删除策略：双删 (同时删除 L1 和 L2 + 发布失效事件)
/// 模式删除：同步 L1 + L2
/// 过期时间：所有时间参数使用 TimeSpan，框架统一使用秒精度
/// 
/// 在多实例场景下，通过失效通知保持 L1 一致性
/// </summary>
internal sealed class HybridCache : ICache, ICacheReader, ICacheWriter, IDisposable, IAsyncDisposable
{
    private readonly ICache _distributedCache;
    /// <summary>
    /// Created and owned here, so Dispose and DisposeAsync release it; its SizeLimit counts entries
    /// because every entry is stored with Size 1.
    /// </summary>
    private readonly Microsoft.Extensions.Caching.Memory.MemoryCache _localCache;
    private readonly HybridCacheOptions _options;
    private readonly ICacheEventPublisher? _eventPublisher;
    /// <summary>
    /// Shared by the subscription retry loop, StopAsync and both dispose paths; cancelling it ends
    /// the backoff wait and stops any further subscription attempts.
    /// </summary>
    private CancellationTokenSource? _cts = new();
    /// <summary>
    /// Maps a prefixed local key to a 1-slot semaphore that BackfillL1Async uses to serialise
    /// backfills of that key; access that adds or removes entries happens inside lock(_localLocks).
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _localLocks = new();
    private readonly string _keyPrefix; // 当前实例的键前缀配置
    private readonly string _instanceId; // 当前实例唯一标识
    private Task? _subscriptionTask;
    /// <summary>
    /// Counts consecutive failed subscription attempts and is reset to 0 on success; it drives both
    /// the backoff length and IsSubscriptionHealthy.
    /// </summary>
    private int _subscriptionRetryCount;
    /// <summary>
    /// Only the health threshold: reaching it marks the subscription unhealthy, but the retry loop
    /// keeps running past it.
    /// </summary>
    private const int MaxSubscriptionRetries = 5;
    private bool _disposed;

    /// <summary>
    /// 失效事件订阅是否健康（连续失败次数未达到阈值，用于运维监控和测试验证）
    /// </summary>
    public bool IsSubscriptionHealthy => Volatile.Read(ref _subscriptionRetryCount) < MaxSubscriptionRetries;

    /// <summary>
    /// Options default to a new HybridCacheOptions when null, and a null publisher disables both
    /// publishing and subscribing.
    /// </summary>
    public HybridCache(ICache distributedCache, HybridCacheOptions? options = null, ICacheEventPublisher? eventPublisher = null)
    {
        Ensure.NotNull(distributedCache, nameof(distributedCache));
        
        _distributedCache = distributedCache;
        _options = options ?? new HybridCacheOptions();
        _keyPrefix = _options.KeyPrefix;
        _eventPublisher = eventPublisher;
        // Takes the first 8 of the 32 hex digits of a new GUID, so each HybridCache object gets
        // its own id even inside one process.
        _instanceId = Guid.NewGuid().ToString("N")[..8]; // 唯一实例标识
        _localCache = new Microsoft.Extensions.Caching.Memory.MemoryCache(new MemoryCacheOptions
        {
            SizeLimit = _options.LocalMaxItems,
            CompactionPercentage = _options.CompactionPercentage
        });

        // 启动订阅任务（带重试策略）
        if (_eventPublisher != null && _options.EnableLocalCache)
        {
            // The subscription starts only when there is both a publisher and an L1 to invalidate;
            // the continuation logs the fault only when the task itself faults.
            _subscriptionTask = Task.Run(SubscribeWithRetryAsync)
                .ContinueWith(t => Log.Error(t.Exception, "[HybridCache] 订阅异常"), 
                    TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>
    /// 带重试策略的订阅逻辑
    /// 
    /// 临时故障可能导致订阅暂时失败，重试确保 L1 失效通知能持续工作。
    /// 退避策略：2s → 4s → 8s → ... → 256s → 300s(封顶)
    /// 每次失败记录 Warning 日志，持续重连不放弃。
    /// </summary>
    private async Task SubscribeWithRetryAsync()
    {
        // The loop ends on the first successful subscribe or on cancellation; once subscribed it
        // does not subscribe again.
        while (!_cts!.Token.IsCancellationRequested)
        {
            try
            {
                await SubscribeInvalidationEventsAsync();
                // Resets the failure count so IsSubscriptionHealthy turns true again after a
                // recovered outage.
                Interlocked.Exchange(ref _subscriptionRetryCount, 0);
                Log.Information("[HybridCache] 失效事件订阅成功");
                return;
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _subscriptionRetryCount);

                // The delay is 2^failures seconds with the exponent capped at 9 and the result
                // capped at 300: failures 1, 2 and 8 give 2s, 4s and 256s, and failure 9 gives
                // 512, which is clamped to 300s, as is every later failure.
                var delaySeconds = Math.Min(300.0, Math.Pow(2, Math.Min(_subscriptionRetryCount, 9)));
                var delay = TimeSpan.FromSeconds(delaySeconds);

                Log.Warning("[HybridCache] 失效事件订阅失败，{Delay}s 后重试（第 {Attempt} 次，持续重连不放弃）: {Error}",
                    delaySeconds, _subscriptionRetryCount, ex.Message);

                try
                {
                    // Awaiting on the shared token lets Dispose or StopAsync end the wait at once
                    // instead of sleeping up to 300s.
                    await Task.Delay(delay, _cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// 订阅分布式缓存失效事件
    /// </summary>
    /// <returns>订阅任务</returns>
    private async Task SubscribeInvalidationEventsAsync()
    {
        // The handler runs for each event the publisher delivers; it only evicts from L1 and never
        // touches L2, because the sender has already written or removed the L2 value.
        await _eventPublisher!.SubscribeInvalidationAsync(args =>
        {
            // 忽略自己发送的失效通知
            if (args.SourceInstanceId != _instanceId)
            {
                // Events carry the raw key, so the prefix is applied here to reach the same L1
                // entry that GetLocalKey produced when the value was stored.
                var localKey = GetLocalKey(args.Key);
                _localCache.Remove(localKey);
                Log.Debug("[HybridCache] 收到失效事件，清除 L1: {Key}", args.Key);
            }
        });
    }

    /// <summary>
    /// 仅删除 L1 本地条目（用于处理收到的失效事件）
    /// </summary>
    /// <param name="key">原始缓存键</param>
    internal void RemoveLocal(string key) => _localCache.Remove(GetLocalKey(key));

    /// <summary>
    /// 获取本地缓存键（带前缀）
    /// </summary>
    /// <param name="key">原始缓存键</param>
    /// <returns>带前缀的本地缓存键</returns>
    private string GetLocalKey(string key)
    {
        // The prefix only namespaces L1 entries; L2 calls always receive the raw key. For example,
        // prefix "app" and key "user:1" give "app:user:1", while a null or empty prefix leaves the
        // key unchanged.
        return string.IsNullOrEmpty(_keyPrefix) ? key : $"{_keyPrefix}:{key}";
    }

    /// <summary>
    /// 计算本地缓存过期时间
    /// </summary>
    /// <param name="distributedExpiration">L2 分布式缓存过期时间（可选）</param>
    /// <returns>L1 本地缓存过期时间</returns>
    private TimeSpan CalculateLocalExpiration(TimeSpan? distributedExpiration)
    {
        // 使用传入的分布式过期时间，或默认值
        var distributedSeconds = distributedExpiration?.TotalSeconds ?? _options.DefaultDistributedExpirationSeconds;

        // 本地过期 = 分布式过期时间 × ratio（如果设置了比例）
        if (_options.LocalCacheExpirationRatio is > 0)
        {
            // 如果设置了比例，优先按比例计算
            var calculatedSeconds = distributedSeconds * _options.LocalCacheExpirationRatio.Value;
            // 但不超过配置的最大本地过期时间
            var maxLocalSeconds = _options.LocalExpirationSeconds;
            // With ratio 0.5, a 600s L2 TTL and LocalExpirationSeconds 120, the ratio gives 300s
            // and the cap gives 120s. A null or non-positive ratio falls through to min(600, 120)
            // = 120s, and a null TTL uses DefaultDistributedExpirationSeconds as the L2 value.
            return TimeSpan.FromSeconds(Math.Min(calculatedSeconds, maxLocalSeconds));
        }

        // 如果未设置比例，使用配置的最大本地过期时间
        return TimeSpan.FromSeconds(Math.Min(distributedSeconds, _options.LocalExpirationSeconds));
    }

    /// <summary>
    /// 创建 L1 本地缓存条目选项
    /// </summary>
    /// <param name="expiration">过期时间</param>
    /// <returns>缓存条目选项</returns>
    private MemoryCacheEntryOptions CreateLocalCacheEntryOptions(TimeSpan expiration)
    {
        // Size 1 makes each entry count once against SizeLimit, so LocalMaxItems caps the number
        // of L1 entries; MemoryCache requires a Size on every entry once a SizeLimit is set.
        var localOptions = new MemoryCacheEntryOptions
        {
            Size = 1 // 每个条目占用 1 个单位
        };

        // With sliding enabled, the entry ends after it has been idle for the sliding window or
        // once the absolute lifetime has passed, whichever comes first. For example, 120s with
        // ratio 0.5 gives a 60s idle window inside a 120s hard cap, so activity cannot keep it
        // alive past 120s.
        if (_options.EnableSlidingExpiration)
        {
            // 滑动过期：活跃时延长，最多延长 SlidingExpirationRatio 倍
            var slidingSeconds = expiration.TotalSeconds * _options.SlidingExpirationRatio;
            localOptions.SlidingExpiration = TimeSpan.FromSeconds(slidingSeconds);
            localOptions.AbsoluteExpirationRelativeToNow = expiration;
        }
        else
        {
            // 绝对过期：固定时间后过期
            localOptions.AbsoluteExpirationRelativeToNow = expiration;
        }

        return localOptions;
    }

    /// <summary>
    /// 回填 L1 本地缓存（双重检查锁）
    /// </summary>
    /// <typeparam name="T">缓存值类型</typeparam>
    /// <param name="key">缓存键</param>
    /// <param name="value">缓存值</param>
    /// <param name="distributedExpiration">L2 分布式缓存过期时间（可选，用于计算 L1 过期时间）</param>
    private async Task BackfillL1Async<T>(string key, T value, TimeSpan? distributedExpiration = null)
    {
        if (!_options.EnableLocalCache)
            return;

        // Backfills run after L2 or factory work, so these writes go only to L1 and no
        // invalidation event is published for them.
        var localKey = GetLocalKey(key);
        // One semaphore per local key serialises concurrent backfills of that key. Entries are
        // removed once no caller holds or waits on them, so the map does not grow with distinct keys.
        SemaphoreSlim localLock;
        Task waitTask;
        // Getting the semaphore and starting the wait under the same lock as the removal in the
        // finally block stops a semaphore from being removed and disposed between one caller
        // fetching it and waiting on it.
        lock (_localLocks)
        {
            localLock = _localLocks.GetOrAdd(localKey, _ => new SemaphoreSlim(1, 1));
            waitTask = localLock.WaitAsync();
        }

        // The wait starts inside the lock but is awaited outside it, so a thread never blocks
        // while holding lock(_localLocks).
        await waitTask;
        try
        {
            // 计算本地过期时间
            var localExpiration = CalculateLocalExpiration(distributedExpiration);

            // Cache Avalanche 保护：null 值使用较短 TTL（原 TTL 的一半）
            // 防止缓存穿透后本地缓存被大量空值占满
            if (value == null)
            {
                // For example, a 120s local TTL becomes 60s for a null value.
                localExpiration = TimeSpan.FromSeconds(localExpiration.TotalSeconds / 2);
            }

            _localCache.Set(localKey, value, CreateLocalCacheEntryOptions(localExpiration));
        }
        finally
        {
            lock (_localLocks)
            {
                // After Release, CurrentCount is 1 only when no caller holds the slot and none is
                // waiting, because a waiting caller would take the count straight away; only then
                // is the entry removed and disposed.
                localLock.Release();

                // 安全释放并移除锁 - 仅在无持有者和等待者时移除，避免竞态条件中的 ObjectDisposedException
                if (localLock.CurrentCount == 1 && _localLocks.TryRemove(localKey, out var lockToDispose))
                {
                    // Because removal happens under lock(_localLocks), the same semaphore is not
                    // removed twice here; the catch only absorbs an exception thrown by Dispose.
                    try { lockToDispose.Dispose(); } catch { /* ignored - 可能被其他线程 TryRemove 先移除 */ }
                }
            }
        }
    }

    /// <summary>
    /// 回填 L1 本地缓存（同步版本）
    /// </summary>
    /// <typeparam name="T">缓存值类型</typeparam>
    /// <param name="key">缓存键</param>
    /// <param name="value">缓存值</param>
    /// <param name="distributedExpiration">L2 分布式缓存过期时间（可选，用于计算 L1 过期时间）</param>
    private void BackfillL1<T>(string key, T value, TimeSpan? distributedExpiration = null)
    {
        if (!_options.EnableLocalCache)
            return;

        // Same TTL rules as BackfillL1Async but without the per-key semaphore; it is used on the
        // plain read paths, where concurrent writes of the same L2 value are harmless.
        var localKey = GetLocalKey(key);

        // 计算本地过期时间
        var localExpiration = CalculateLocalExpiration(distributedExpiration);

        // Cache Avalanche 保护：null 值使用较短 TTL（原 TTL 的一半）
        // 防止缓存穿透后本地缓存被大量空值占满
        if (value == null)
        {
            localExpiration = TimeSpan.FromSeconds(localExpiration.TotalSeconds / 2);
        }

        _localCache.Set(localKey, value, CreateLocalCacheEntryOptions(localExpiration));
    }

    /// <summary>
    /// 获取缓存值 (L1 → L2 → 回填 L1)
    /// </summary>
    public async Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        // With L1 disabled, the call goes straight to L2, with no backfill and no logging.
        if (!_options.EnableLocalCache)
        {
            // 单层缓存模式
            return await _distributedCache.GetAsync<T>(key, cancellationToken);
        }

        var localKey = GetLocalKey(key);

        // Step 1: 检查 L1
        if (_localCache.TryGetValue(localKey, out T? value))
        {
            Log.Debug("[HybridCache] L1 命中: {Key}", key);
            return value;
        }

        // Step 2: 检查 L2 分布式缓存（使用 TryGetAsync 区分"缓存命中 null"与"缓存未命中"）
        var (found, l2Value) = await _distributedCache.TryGetAsync<T>(key, cancellationToken);

        // An L2 miss stores nothing locally, so repeated misses keep going to L2. A found null is
        // backfilled with half the usual TTL.
        if (found)
        {
            // Step 3: 回填 L1
            BackfillL1(key, l2Value);
            Log.Debug("[HybridCache] L2 命中，回填 L1: {Key}", key);
        }

        // On a miss this returns default(T), so the caller cannot tell it apart from a cached
        // null; TryGetAsync keeps that distinction.
        return l2Value;
    }

    /// <summary>
    /// 尝试从缓存获取值 (L1 → L2 → 回填 L1)
    /// </summary>
    public async Task<(bool Success, T? Value)> TryGetAsync<T>(string key, CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        if (!_options.EnableLocalCache)
        {
            return await _distributedCache.TryGetAsync<T>(key, cancellationToken);
        }

        var localKey = GetLocalKey(key);

        // Step 1: 检查 L1
        if (_localCache.TryGetValue(localKey, out T? value))
        {
            Log.Debug("[HybridCache] TryGet L1 命中: {Key}", key);
            return (true, value);
        }

        // Step 2: 检查 L2 分布式缓存（使用 TryGetAsync 区分"缓存命中 null"与"缓存未命中"）
        var (found, l2Value) = await _distributedCache.TryGetAsync<T>(key, cancellationToken);

        if (found)
        {
            // Step 3: 回填 L1
            BackfillL1(key, l2Value);
            Log.Debug("[HybridCache] TryGet L2 命中，回填 L1: {Key}", key);
        }

        // found is false only when L2 reports a miss; an L1 hit always reports success.
        return (found, l2Value);
    }

    /// <summary>
    /// 设置缓存 (双写 L1 + L2)
    /// </summary>
    public async Task SetAsync<T>(string key, T? value, TimeSpan? expiration = null, CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        // Step 1: 写入分布式缓存
        await _distributedCache.SetAsync(key, value, expiration, cancellationToken);

        // Step 2: 写入本地缓存（如果启用）
        if (_options.EnableLocalCache)
        {
            var localKey = GetLocalKey(key);

            // 计算本地过期时间
            var localExpiration = CalculateLocalExpiration(expiration);

            _localCache.Set(localKey, value, CreateLocalCacheEntryOptions(localExpiration));

            Log.Debug("[HybridCache] 双写: {Key}, 本地过期: {LocalTtl}s", key, localExpiration.TotalSeconds);
        }

        // Step 3: 广播失效事件给其他实例
        if (_eventPublisher != null)
        {
            // Published even when L1 is disabled locally, so other instances that keep an L1 still
            // drop their copy of the key.
            await _eventPublisher.PublishInvalidationAsync(key);
        }
    }

    /// <summary>
    /// 设置缓存（带高级选项）
    /// </summary>
    public async Task SetAsync<T>(string key, T? value, CacheEntryOptions options, CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);
        ArgumentNullException.ThrowIfNull(options);
        
        // Step 1: 写入分布式缓存
        await _distributedCache.SetAsync(key, value, options, cancellationToken);

        // Step 2: 写入本地缓存（如果启用）
        if (_options.EnableLocalCache)
        {
            var localKey = GetLocalKey(key);

            // 计算本地过期时间
            var distributedExpiration = options.AbsoluteExpiration ?? options.SlidingExpiration;
            // An absolute expiration takes precedence over a sliding one as the base for the L1
            // TTL; with neither set, the configured default L2 TTL is used.
            var localExpiration = CalculateLocalExpiration(distributedExpiration);

            // 创建本地缓存选项（复制自定义选项）
            var localOptions = new MemoryCacheEntryOptions
            {
                Size = 1
            };

            // The global sliding setting wins. Otherwise, an entry that is sliding in L2 also
            // slides locally with the same ratio, and any other entry gets only the absolute local
            // lifetime.
            if (_options.EnableSlidingExpiration)
            {
                var slidingSeconds = localExpiration.TotalSeconds * _options.SlidingExpirationRatio;
                localOptions.SlidingExpiration = TimeSpan.FromSeconds(slidingSeconds);
                localOptions.AbsoluteExpirationRelativeToNow = localExpiration;
            }
            else if (options.SlidingExpiration.HasValue)
            {
                var slidingSeconds = localExpiration.TotalSeconds * _options.SlidingExpirationRatio;
                localOptions.SlidingExpiration = TimeSpan.FromSeconds(slidingSeconds);
                localOptions.AbsoluteExpirationRelativeToNow = localExpiration;
            }
            else
            {
                localOptions.AbsoluteExpirationRelativeToNow = localExpiration;
            }

            _localCache.Set(localKey, value, localOptions);

            Log.Debug("[HybridCache] 双写(CacheEntryOptions): {Key}, 本地过期: {LocalTtl}s", key, localExpiration.TotalSeconds);
        }

        // Step 3: 广播失效事件给其他实例
        if (_eventPublisher != null)
        {
            await _eventPublisher.PublishInvalidationAsync(key);
        }
    }

    /// <summary>
    /// 获取或设置缓存（防缓存击穿）
    /// </summary>
    public async Task<T?> GetOrSetAsync<T>(
        string key,
        Func<Task<T?>> factory,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);
        ArgumentNullException.ThrowIfNull(factory);
        
        // Step 1: 尝试从缓存获取（使用 TryGetAsync 区分"缓存命中 null"与"缓存未命中"）
        var (found, value) = await TryGetAsync<T>(key, cancellationToken);
        if (found)
        {
            return value;
        }

        // Step 2: 调用 factory
        value = await _distributedCache.GetOrSetAsync(key, factory, expiration, cancellationToken);
        
        // Step 3: 回填 L1
        await BackfillL1Async(key, value, expiration);
        return value;
    }

    /// <summary>
    /// 批量获取或设置缓存（防缓存击穿）
    /// </summary>
    public async Task<Dictionary<string, T?>> GetOrSetManyAsync<T>(
        IEnumerable<string> keys,
        Func<IEnumerable<string>, Task<Dictionary<string, T?>>> factory,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(factory);
        
        // The keys are materialised once, because they are enumerated again below and a lazy
        // sequence could otherwise run twice.
        var keyList = keys.ToList();
        if (keyList.Count == 0)
            return new Dictionary<string, T?>();

        var result = new Dictionary<string, T?>();
        var missingKeys = new List<string>();

        // Step 1: 从缓存获取（使用 TryGetAsync 区分"缓存命中 null"与"缓存未命中"）
        foreach (var key in keyList)
        {
            // Keys are checked one at a time, so each L1 miss costs its own L2 round trip before
            // the batch load. A duplicated key is looked up more than once, but it appears only
            // once in the result.
            var (found, value) = await TryGetAsync<T>(key, cancellationToken);
            if (found)
            {
                result[key] = value;
            }
            else
            {
                missingKeys.Add(key);
            }
        }

        // Step 2: 批量加载未命中的
        if (missingKeys.Count > 0)
        {
            // Only keys that missed both layers reach the batch factory; a key the factory does
            // not return is left out of the result.
            var loaded = await _distributedCache.GetOrSetManyAsync(missingKeys, factory, expiration, cancellationToken);
            foreach (var (key, value) in loaded)
            {
                result[key] = value;
                // 回填 L1（使用批量 expiration，回退到配置默认值）
                await BackfillL1Async(key, value, expiration);
            }
        }

        return result;
    }

    /// <summary>
    /// 删除缓存 (双删 L1 + L2 + 发布失效事件)
    /// </summary>
    public async Task RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        var localKey = GetLocalKey(key);

        // Step 1: 删除 L1
        if (_options.EnableLocalCache)
        {
            // L1 is removed before L2, so a local read right after this call cannot return the old
            // value even if the L2 removal is slow.
            _localCache.Remove(localKey);
        }

        // Step 2: 删除 L2
        await _distributedCache.RemoveAsync(key, cancellationToken);

        // Step 3: 广播失效事件给其他实例
        if (_eventPublisher != null)
        {
            await _eventPublisher.PublishInvalidationAsync(key);
        }

        Log.Debug("[HybridCache] 双删: {Key}", key);
    }

    /// <summary>
    /// 检查缓存是否存在 (L1 → L2)
    /// </summary>
    public async Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        // Step 1: 检查 L1
        if (_options.EnableLocalCache)
        {
            var localKey = GetLocalKey(key);
            // An L1 hit answers true without contacting L2; because L1 expires no later than its
            // cap, a stale true lasts at most one local TTL.
            if (_localCache.TryGetValue(localKey, out _))
            {
                return true;
            }
        }

        // Step 2: 检查 L2
        return await _distributedCache.ExistsAsync(key, cancellationToken);
    }

    /// <summary>
    /// 原子操作：设置值（仅在键不存在时）
    /// 直接调用底层缓存的原子操作，确保多实例并发场景下的正确性
    /// </summary>
    /// <remarks>
    /// ⚠️ 多实例注意事项：
    /// 此方法调用会正确传播到底层缓存的原子实现（如 Redis Lua 脚本）
    /// 确保在多实例环境下的原子性
    /// </remarks>
    public async Task<bool> SetIfNotExistsAsync<T>(string key, T value, TimeSpan? expiration = null, CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        // 对于 HybridCache，需要在 L2 分布式缓存层执行原子操作（Redis Lua）
        // 然后只有在成功时才写入本地缓存
        var result = await _distributedCache.SetIfNotExistsAsync(key, value, expiration, cancellationToken);

        // 如果设置成功，更新本地缓存
        if (result && _options.EnableLocalCache)
        {
            var localKey = GetLocalKey(key);
            var localExpiration = CalculateLocalExpiration(expiration);

            _localCache.Set(localKey, value, CreateLocalCacheEntryOptions(localExpiration));

            Log.Debug("[HybridCache] SetIfNotExists 双写: {Key}, 本地过期: {LocalTtl}s", key, localExpiration.TotalSeconds);
        }

        return result;
    }

    /// <summary>
    /// 刷新指定缓存项的过期时间
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="expiration">新的过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    public async Task RefreshAsync(string key, TimeSpan? expiration = null, CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        // 刷新 L2
        await _distributedCache.RefreshAsync(key, expiration, cancellationToken);

        // 刷新 L1（通过重新设置本地缓存的过期时间）
        if (_options.EnableLocalCache && expiration.HasValue)
        {
            var localKey = GetLocalKey(key);
            
            // 若 L1 中存在该值，则以新的过期时间重新写入
            if (_localCache.TryGetValue(localKey, out object? cachedValue))
            {
                var localExpiration = CalculateLocalExpiration(expiration);
                // Set replaces the entry with new options, which restarts both the sliding window
                // and the absolute lifetime from now.
                _localCache.Set(localKey, cachedValue, CreateLocalCacheEntryOptions(localExpiration));
            }
        }
    }

    /// <summary>
    /// 按模式删除缓存（同步清理 L1 + L2）
    /// 
    /// 无法向后兼容的缓存更新必须可靠
    /// 本地缓存仅用于加速，清理失败不影响功能正确性
    /// </summary>
    /// <param name="pattern">匹配模式，支持通配符（*）</param>
    /// <param name="cancellationToken">取消令牌</param>
    public async Task RemoveByPatternAsync(string pattern, CancellationToken cancellationToken = default)
    {
        // L2 删除
        await _distributedCache.RemoveByPatternAsync(pattern, cancellationToken);

        // L1 清理（清空本地缓存）
        if (_options.EnableLocalCache)
        {
            // L1 cannot match the pattern, so Compact(1.0) removes every local entry and no
            // matching key survives locally.
            _localCache.Compact(percentage: 1.0);
            // L1 entries are not matched against the pattern, so after any pattern removal every
            // instance-local entry is gone and is reloaded from L2 on the next read.
            Log.Debug("[HybridCache] 模式删除已同步 L1+L2: {Pattern}", pattern);
        }
    }

    /// <summary>
    /// 延长缓存过期时间（续期）
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="expiration">新的过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    public async Task ExpireAsync(string key, TimeSpan expiration, CancellationToken cancellationToken = default)
    {
        CacheKeyValidator.Validate(key);

        // 延长 L2 过期时间
        await _distributedCache.ExpireAsync(key, expiration, cancellationToken);

        // 刷新 L1 过期时间
        if (_options.EnableLocalCache)
        {
            var localKey = GetLocalKey(key);
            if (_localCache.TryGetValue(localKey, out object? cachedValue))
            {
                var localExpiration = CalculateLocalExpiration(expiration);
                // Only entries already in L1 are rewritten; a key missing locally is not loaded
                // from L2 here.
                _localCache.Set(localKey, cachedValue, CreateLocalCacheEntryOptions(localExpiration));
            }
        }
    }

    /// <summary>
    /// 清空所有缓存
    /// </summary>
    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // 清空分布式缓存
        await _distributedCache.ClearAsync(cancellationToken);

        // 清空本地缓存
        if (_options.EnableLocalCache)
        {
            // The log line is written only when L1 is enabled, although L2 is cleared in both
            // cases.
            _localCache.Compact(1.0); // 100% 压缩，清空所有条目
            Log.Information("[HybridCache] L1 和 L2 已清空");
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            // Cancelling stops the retry loop and its backoff wait but does not wait for the
            // subscription task; DisposeAsync is the path that waits.
            _cts?.Cancel();
            _cts?.Dispose();
            _localCache.Dispose();

            // The entries are copied before Clear so that each semaphore is disposed exactly once
            // even though the dictionary is emptied first.
            var locks = _localLocks.ToList();
            _localLocks.Clear();
            foreach (var kvp in locks)
            {
                kvp.Value.Dispose();
            }

            // The flag makes every later Dispose or DisposeAsync call a no-op.
            _disposed = true;
            Log.Debug("[HybridCache] 已释放");
        }
    }
    
    /// <summary>
    /// 停止后台订阅任务
    /// 
    /// 使用此方法主动停止后台任务，提供比 Dispose 更精确的控制
    /// </summary>
    /// <param name="timeout">等待超时时间，默认 5 秒</param>
    public async Task StopAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // Returns at once when no subscription was started or when it has already finished, either
        // subscribed or cancelled.
        if (_subscriptionTask == null || _subscriptionTask.IsCompleted) return;
        
        // This cancels the shared source that Dispose also uses, so after StopAsync the
        // subscription does not restart for the life of this object.
        _cts?.Cancel();
        var waitTime = timeout ?? TimeSpan.FromSeconds(5);
        
        using var timeoutCts = new CancellationTokenSource(waitTime);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        
        try
        {
            // Whichever finishes first ends the wait, so this returns after the subscription task
            // stops or once the timeout or the caller's token fires.
            await Task.WhenAny(_subscriptionTask, Task.Delay(waitTime, linkedCts.Token));
            Log.Debug("[HybridCache] 后台订阅任务已停止");
        }
        catch (OperationCanceledException)
        {
            Log.Warning("[HybridCache] 停止后台订阅任务超时或被取消");
        }
    }
    
    /// <summary>
    /// 异步释放资源
    /// 
    /// 优雅地停止后台任务，确保不会阻塞
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            _cts?.Cancel();

            if (_subscriptionTask != null)
            {
                try
                {
                    // Waits at most 5 seconds for the subscription task before the token source
                    // and L1 are disposed; the wait cannot be cancelled by the caller.
                    await Task.WhenAny(_subscriptionTask, Task.Delay(TimeSpan.FromSeconds(5)));
                }
                catch (Exception ex)
                {
                    Log.Debug("[HybridCache] 停止订阅任务异常: {Error}", ex.Message);
                }
            }

            // Disposed only after the wait, so the retry loop can still observe cancellation on
            // the token while it is winding down.
            _cts?.Dispose();
            _localCache.Dispose();

            var locks = _localLocks.ToList();
            _localLocks.Clear();
            foreach (var kvp in locks)
            {
                kvp.Value.Dispose();
            }

            _disposed = true;
            Log.Debug("[HybridCache] 已异步释放");
        }
    }
}
