/*
 * Implements a Redis-backed cache whose values are JSON text written with JsonDefaults.Cache,
 * under names built from the configured prefix, a colon and the caller's key. An entry lives in
 * one of two forms: a String at prefix:key, or, when a sliding expiry is given, a Hash at
 * prefix:key:h holding the fields value, sliding and absolute. A ConcurrentDictionary shared by
 * every call remembers which form a key was last written or found in. Reads go straight to that
 * form and probe String then Hash only when nothing is recorded, and every Hash hit renews its TTL
 * through RenewSlidingAsync. The set, remove and clear methods update that dictionary, while
 * counters, field-level Hash methods and GetExpirationAsync use the String-form name directly and
 * leave it alone. Redis connection failures are logged and rethrown as CacheException, and a value
 * that fails to deserialize on a single-key read is deleted and reported as absent.
 */
using System.Net;
using System.Text.Json;
using StackExchange.Redis;
using SyleZo.Core.Caching.Configuration;
using SyleZo.Core.Caching;
using SyleZo.Core.Caching.Internal;
using SyleZo.Core.Caching.Metrics;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Locking;
using SyleZo.Core.Logging;
using SyleZo.Core.Serialization;
using System.Collections.Concurrent;

namespace SyleZo.Core.Caching
{
    /// <summary>
    /// Redis 分布式缓存实现。
    /// </summary>
    /// <remarks>
    /// 支持字符串和 Hash 两种存储方式，自动智能检测和存储时保持格式一致。
    /// 使用 <see cref="ConcurrentDictionary{TKey, TValue}"/> 缓存键的存储格式以支持并发访问。
    /// </remarks>
    internal sealed class RedisCache :
        ICache, ICacheReader, ICacheWriter, IAdvancedCache, ICacheHash, ICacheCounter, ICacheBatch,
        IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Redis 数据库实例。
        /// </summary>
        private readonly IDatabase _database;

        /// <summary>
        /// Redis 连接器实例。
        /// </summary>
        private readonly IConnectionMultiplexer _connection;

        /// <summary>
        /// 缓存配置选项。
        /// </summary>
        private readonly CacheOptions _options;

        /// <summary>
        /// 分布式锁提供者。
        /// </summary>
        private readonly IDistributedLock? _distributedLock;

        /// <summary>
        /// 缓存指标实例。
        /// </summary>
        private readonly ICacheMetrics? _metrics;

        /// <summary>
        /// Redis 键前缀。
        /// </summary>
        private readonly string _keyPrefix;

        /// <summary>
        /// KeyFormatCache 最大条目数，防止无限增长导致内存问题。
        /// </summary>
        private const int MaxKeyFormatCacheSize = 10000;

        /// <summary>
        /// 是否已释放。
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// 清理 KeyFormatCache：达到上限时移除一半条目。
        /// </summary>
        private void EvictKeyFormatCacheIfNeeded()
        {
            // Nothing is evicted below the limit, so with MaxKeyFormatCacheSize at 10000 the first
            // 9999 recorded keys are simply inserted; eviction starts on the call that finds
            // exactly 10000 or more entries.
            if (_keyFormatCache.Count < MaxKeyFormatCacheSize)
                return;

            // 淘汰一半
            List<string> entries = _keyFormatCache.Keys.Take(5000).ToList();

            // ConcurrentDictionary enumerates in no defined order, so the 5000 keys taken are
            // arbitrary, not the oldest. The 5000 is written out here rather than derived from
            // MaxKeyFormatCacheSize, so it equals half only while the limit is 10000.
            foreach (string key in entries)
            {
                // TryRemove simply returns false for a key another thread already removed. Losing
                // an entry only drops the hint: the next read of that key falls back to probing
                // both forms in Redis and records the form again.
                _keyFormatCache.TryRemove(key, out _);
            }

            // The current size is read after the removals and may already include entries other
            // threads added meanwhile.
            Log.Debug("[RedisCache] KeyFormatCache 已清理 {Count} 个条目,当前大小: {Current}",
                entries.Count, _keyFormatCache.Count);
        }

        /// <summary>
        /// 添加到 KeyFormatCache。
        /// </summary>
        /// <param name="key">缓存键。</param>
        /// <param name="format">存储格式。</param>
        private void SetKeyFormatCache(string key, KeyFormat format)
        {
            // Eviction runs before the insert, so the key being recorded cannot be among the
            // entries removed by this call. The check and the insert are separate steps, so
            // concurrent writers can push the count somewhat past the limit before the next
            // eviction.
            EvictKeyFormatCacheIfNeeded();
            // The indexer overwrites, so a key rewritten in the other form (String to Hash or
            // back) just has its recorded form replaced.
            _keyFormatCache[key] = format;
        }

        /// <summary>
        /// KeyFormat 缓存 - 键 = 缓存键, 值 = 存储格式。
        /// 使用 ConcurrentDictionary 替代 Dictionary 以支持并发访问，
        /// 避免多线程访问时的竞态条件和数据损坏问题。
        /// </summary>
        /// <remarks>
        /// 当缓存大小达到阈值时，自动清理部分条目以防止内存泄漏。
        /// </remarks>
        private readonly ConcurrentDictionary<string, KeyFormat> _keyFormatCache = new();

        /// <summary>
        /// 存储格式枚举。
        /// </summary>
        private enum KeyFormat
        {
            /// <summary>
            /// 未知格式（需要探测）。
            /// </summary>
            Unknown,

            /// <summary>
            /// 字符串格式。
            /// </summary>
            String,

            /// <summary>
            /// Hash 格式。
            /// </summary>
            Hash
        }

        /// <summary>
        /// 初始化 RedisCache 的新实例。
        /// </summary>
        /// <param name="connection">Redis 连接器实例。</param>
        /// <param name="options">缓存配置选项。</param>
        /// <param name="distributedLock">分布式锁提供者（可选，用于并发保护）。</param>
        /// <param name="metrics">缓存指标实例（可选，用于性能监控）。</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="connection"/> 为 <see langword="null"/> 时抛出。
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="options"/> 为 <see langword="null"/> 时抛出。
        /// </exception>
        public RedisCache(
            IConnectionMultiplexer connection,
            CacheOptions options,
            IDistributedLock? distributedLock = null,
            ICacheMetrics? metrics = null)
        {
            // Both required arguments are checked before the connection is used, so GetDatabase is
            // never called on a null connection.
            _connection = Ensure.NotNull(connection, nameof(connection));
            _options = Ensure.NotNull(options, nameof(options));
            // The database number is fixed here for every single-key and batch call;
            // RemoveByPatternAsync and ClearAsync pass the same options.RedisDatabase to their
            // SCAN so they look at the same database.
            _database = connection.GetDatabase(options.RedisDatabase);
            _distributedLock = distributedLock;
            _metrics = metrics;
            // Read once: with prefix "app" and key "user:1", the String form is "app:user:1" and
            // the sliding Hash form is "app:user:1:h".
            _keyPrefix = options.KeyPrefix;
        }

        /// <summary>
        /// 获取指定键的字符串格式数据。
        /// </summary>
        /// <remarks>
        /// 格式: <c>keyPrefix:key</c>
        /// </remarks>
        /// <param name="key">原始键名。</param>
        /// <returns>带前缀的 Redis 键。</returns>
        private RedisKey GetKey(string key) => _keyPrefix + ":" + key;

        /// <summary>
        /// 获取指定键的 Hash 格式数据。
        /// </summary>
        /// <remarks>
        /// 格式: <c>keyPrefix:key:h</c>
        /// Hash 存储用于支持滑动过期。
        /// </remarks>
        /// <param name="key">原始键名。</param>
        /// <returns>带前缀的 Redis Hash 键。</returns>
        private RedisKey GetHashKey(string key) => _keyPrefix + ":" + key + ":h";

        /// <summary>
        /// 从 Redis 键中提取原始缓存键。
        /// </summary>
        /// <param name="redisKey">完整的 Redis 键。</param>
        /// <returns>去除前缀后的原始键名。</returns>
        private string ExtractOriginalKey(string redisKey)
        {
            // The prefix and its colon are removed only when present, then a trailing ":h" is cut.
            // Example: "app:user:1:h" becomes "user:1". Any value ending in ":h" is cut the same
            // way, whether it came from GetHashKey or not.
            string withoutPrefix = redisKey.StartsWith(_keyPrefix + ":")
                ? redisKey.Substring(_keyPrefix.Length + 1)
                : redisKey;

            // 去除 Hash 后缀 ":h"
            return withoutPrefix.EndsWith(":h")
                ? withoutPrefix[..^2]
                : withoutPrefix;
        }

        /// <summary>
        /// 按滑动窗口续期 Hash 条目，但不超过写入时记录的绝对过期时刻。
        /// </summary>
        /// <param name="hashKey">Hash 格式的 Redis 键。</param>
        /// <returns>滑动窗口（秒）；条目没有可读的滑动窗口时为 null，TTL 保持不变。</returns>
        private async Task<double?> RenewSlidingAsync(RedisKey hashKey)
        {
            // Both fields come in one call. "sliding" is seconds text in the current culture, the
            // one SetAsync formats it with; "absolute" is the absolute expiry in Unix
            // milliseconds, 0 when there is none.
            RedisValue[] entries = await _database.HashGetAsync(hashKey, ["sliding", "absolute"]);
            // A missing Hash, a missing sliding field or text that does not parse leaves the TTL
            // as it is and yields null, which callers treat as a hit without renewal.
            if (!double.TryParse(entries[0].ToString(), out double slidingSeconds))
            {
                return null;
            }

            // The sliding window starts as the candidate TTL and is only ever shortened by the
            // absolute deadline.
            TimeSpan ttl = TimeSpan.FromSeconds(slidingSeconds);
            // Example: a 600 s window with the deadline 120 s away gives a TTL of 120 s; with the
            // deadline an hour away the TTL stays 600 s; an absolute field of 0 or unparsable text
            // keeps the full window.
            if (long.TryParse(entries[1].ToString(), out long deadline) && deadline > 0)
            {
                // Past the absolute expiry the TTL is zero or less, and Redis deletes the key.
                TimeSpan left = DateTimeOffset.FromUnixTimeMilliseconds(deadline) - DateTimeOffset.UtcNow;
                ttl = left < ttl ? left : ttl;
            }
            // The TTL is set even when it is the same as before, so each successful renewal
            // restarts the window from now.
            await _database.KeyExpireAsync(hashKey, ttl);
            // The window is returned rather than the applied TTL, so callers log the configured
            // window even when the deadline cut it shorter.
            return slidingSeconds;
        }

        /// <summary>
        /// 从 Redis 获取缓存值。
        /// </summary>
        /// <typeparam name="T">值类型。</typeparam>
        /// <param name="key">缓存键。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>缓存的值。</returns>
        public async Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default)
        {
            // Validation runs before the try and before the timer starts, so an invalid key throws
            // the validator's exception unwrapped and records no metric.
            CacheKeyValidator.Validate(key);

            using ICacheTimer? timer = _metrics?.StartTimer();
            try
            {
                // Keys with no recorded form get default(KeyFormat), which is Unknown, the first
                // enum member, and so take the probing branch below.
                KeyFormat format = _keyFormatCache.GetValueOrDefault(key);

                // With a recorded String form, only the String key is read; if it has expired the
                // call ends as a miss without trying the Hash form, and the recorded form is kept
                // for later reads.
                if (format == KeyFormat.String)
                {
                    RedisKey redisKey = GetKey(key);
                    RedisValue value = await _database.StringGetAsync(redisKey);
                    if (value.HasValue)
                    {
                        timer?.MarkHit();
                        Log.Debug("[RedisCache] 命中: {Key}", key);
                        // A JsonException from this call is handled by the catch below, which
                        // deletes the entry instead of letting the exception reach the caller.
                        return JsonSerializer.Deserialize<T>((string)value!, JsonDefaults.Cache);
                    }
                }
                else if (format == KeyFormat.Hash)
                {
                    RedisKey hashKey = GetHashKey(key);
                    // Only the value field is read first, so a missing or expired Hash costs one
                    // round trip and renewal happens only on an actual hit.
                    RedisValue valueEntry = await _database.HashGetAsync(hashKey, "value");
                    if (valueEntry.HasValue)
                    {
                        // 滑动过期刷新
                        // Every hit on a sliding entry renews the TTL to the sliding window, cut
                        // short at the absolute expiry written by SetAsync. If the window cannot
                        // be parsed, the TTL is left untouched but the hit still counts.
                        if (await RenewSlidingAsync(hashKey) is double slidingSeconds)
                        {
                            Log.Debug("[RedisCache] 命中（滑动刷新）: {Key}, TTL: {Ttl}s", key, slidingSeconds);
                        }
                        // The hit is marked after renewal; if the renewal throws a connection
                        // exception the timer is marked as an error instead.
                        timer?.MarkHit();
                        return JsonSerializer.Deserialize<T>((string)valueEntry!, JsonDefaults.Cache);
                    }
                }
                else
                {
                    // 首次读取，探测存储格式
                    RedisKey redisKey = GetKey(key);
                    // String is probed first, so when both forms exist for the same key the String
                    // value wins and String is recorded.
                    RedisValue stringValue = await _database.StringGetAsync(redisKey);
                    if (stringValue.HasValue)
                    {
                        // Recording the form found means the next read of this key needs one round
                        // trip instead of up to two.
                        SetKeyFormatCache(key, KeyFormat.String);
                        timer?.MarkHit();
                        Log.Debug("[RedisCache] 命中: {Key}", key);
                        return JsonSerializer.Deserialize<T>((string)stringValue!, JsonDefaults.Cache);
                    }

                    // 尝试 Hash 格式
                    RedisKey hashKey = GetHashKey(key);
                    RedisValue hashEntry = await _database.HashGetAsync(hashKey, "value");
                    if (hashEntry.HasValue)
                    {
                        // The Hash form is recorded before renewing, so later reads go straight to
                        // the Hash even if renewal fails.
                        SetKeyFormatCache(key, KeyFormat.Hash);
                        if (await RenewSlidingAsync(hashKey) is double slidingSeconds)
                        {
                            Log.Debug("[RedisCache] 命中（滑动刷新）: {Key}, TTL: {Ttl}s", key, slidingSeconds);
                        }
                        timer?.MarkHit();
                        return JsonSerializer.Deserialize<T>((string)hashEntry!, JsonDefaults.Cache);
                    }
                }

                // Reached when the recorded form had no value or when both probes came back empty;
                // nothing is recorded for a miss, so the next read probes again.
                timer?.MarkMiss();
                Log.Debug("[RedisCache] 未命中: {Key}", key);
                // A miss returns default(T), which cannot be told apart from a stored JSON null;
                // TryGetAsync returns a found flag for that.
                return default;
            }
            catch (RedisConnectionException ex)
            {
                // Only RedisConnectionException is wrapped; other Redis exceptions, such as server
                // errors, leave this method unchanged.
                timer?.MarkError();
                Log.Error("[RedisCache] 连接异常: {Error}", ex.Message);
                throw new CacheException(key, "Get", $"缓存获取失败: {key}", ex);
            }
            catch (JsonException ex)
            {
                // Corrupt data is counted as an error, not a miss, even though the caller receives
                // default.
                timer?.MarkError();
                Log.Error("[RedisCache] 反序列化失败,数据可能损坏: {Key}, 错误: {Error}", key, ex.Message);
                // 缓存数据损坏，删除并返回默认值
                try
                {
                    // RemoveAsync deletes both forms and clears the recorded form, so the next
                    // read probes afresh; if it fails the failure is only logged and default is
                    // still returned.
                    await RemoveAsync(key, cancellationToken);
                    Log.Warning("[RedisCache] 已删除损坏的缓存条目: {Key}", key);
                }
                catch (Exception removeEx)
                {
                    Log.Warning("[RedisCache] 删除损坏缓存失败: {Key}, 错误: {Error}", key, removeEx.Message);
                }
                return default;
            }
        }

        /// <summary>
        /// 尝试从 Redis 获取缓存值（使用 TryGetValue 模式）。
        /// </summary>
        /// <typeparam name="T">值类型。</typeparam>
        /// <param name="key">缓存键。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>元组 (成功标志, 缓存值)。</returns>
        /// <remarks>
        /// 该方法解决了 GetAsync 无法区分"未命中"和"命中但值为 null"的问题。
        /// </remarks>
        public async Task<(bool Success, T? Value)> TryGetAsync<T>(string key, CancellationToken cancellationToken = default)
        {
            // As in GetAsync, validation happens outside the try, so key errors are not wrapped in
            // CacheException.
            CacheKeyValidator.Validate(key);

            using ICacheTimer? timer = _metrics?.StartTimer();
            try
            {
                // Same three-way dispatch as GetAsync; the only difference is the found flag
                // returned with the value.
                KeyFormat format = _keyFormatCache.GetValueOrDefault(key);

                if (format == KeyFormat.String)
                {
                    RedisKey redisKey = GetKey(key);
                    RedisValue value = await _database.StringGetAsync(redisKey);
                    if (value.HasValue)
                    {
                        timer?.MarkHit();
                        Log.Debug("[RedisCache] TryGet 命中: {Key}", key);
                        // The flag is true whenever a value was stored, even when it deserializes
                        // to null: a value saved as null is stored as the JSON text "null" and
                        // comes back as (true, null).
                        return (true, JsonSerializer.Deserialize<T>((string)value!, JsonDefaults.Cache));
                    }
                }
                else if (format == KeyFormat.Hash)
                {
                    RedisKey hashKey = GetHashKey(key);
                    RedisValue valueEntry = await _database.HashGetAsync(hashKey, "value");
                    if (valueEntry.HasValue)
                    {
                        // 滑动过期刷新
                        if (await RenewSlidingAsync(hashKey) is double slidingSeconds)
                        {
                            Log.Debug("[RedisCache] TryGet 命中（滑动刷新）: {Key}, TTL: {Ttl}s", key, slidingSeconds);
                        }
                        else
                        {
                            Log.Debug("[RedisCache] TryGet 命中: {Key}", key);
                        }
                        timer?.MarkHit();
                        return (true, JsonSerializer.Deserialize<T>((string)valueEntry!, JsonDefaults.Cache));
                    }
                }
                else
                {
                    // 探测存储格式 - 先尝试字符串格式
                    RedisKey redisKey = GetKey(key);
                    RedisValue stringValue = await _database.StringGetAsync(redisKey);
                    if (stringValue.HasValue)
                    {
                        // Records String so the next TryGet or Get of this key skips the probe.
                        SetKeyFormatCache(key, KeyFormat.String);
                        timer?.MarkHit();
                        Log.Debug("[RedisCache] TryGet 命中: {Key}", key);
                        return (true, JsonSerializer.Deserialize<T>((string)stringValue!, JsonDefaults.Cache));
                    }

                    // 尝试 Hash 格式
                    RedisKey hashKey = GetHashKey(key);
                    RedisValue hashEntry = await _database.HashGetAsync(hashKey, "value");
                    if (hashEntry.HasValue)
                    {
                        // Records Hash before renewing, as GetAsync does.
                        SetKeyFormatCache(key, KeyFormat.Hash);
                        if (await RenewSlidingAsync(hashKey) is double slidingSeconds)
                        {
                            Log.Debug("[RedisCache] TryGet 命中（滑动刷新）: {Key}, TTL: {Ttl}s", key, slidingSeconds);
                        }
                        else
                        {
                            Log.Debug("[RedisCache] TryGet 命中: {Key}", key);
                        }
                        timer?.MarkHit();
                        return (true, JsonSerializer.Deserialize<T>((string)hashEntry!, JsonDefaults.Cache));
                    }
                }

                // A miss yields (false, default), which GetOrSetAsync and GetOrSetManyAsync use to
                // decide whether to call their factory.
                timer?.MarkMiss();
                Log.Debug("[RedisCache] TryGet 未命中: {Key}", key);
                return (false, default);
            }
            catch (RedisConnectionException ex)
            {
                timer?.MarkError();
                Log.Error("[RedisCache] 连接异常: {Error}", ex.Message);
                // The operation name "TryGet" in the CacheException distinguishes this path from
                // GetAsync for callers that inspect it.
                throw new CacheException(key, "TryGet", $"缓存获取失败: {key}", ex);
            }
            catch (JsonException ex)
            {
                timer?.MarkError();
                Log.Error("[RedisCache] TryGet 反序列化失败,数据可能损坏: {Key}, 错误: {Error}", key, ex.Message);
                // 缓存数据损坏，删除并返回检查为 false
                try
                {
                    // Deleting the corrupt entry means a following GetOrSet call sees a miss and
                    // regenerates the value through its factory.
                    await RemoveAsync(key, cancellationToken);
                    Log.Warning("[RedisCache] 已删除损坏的缓存条目: {Key}", key);
                }
                catch (Exception removeEx)
                {
                    Log.Warning("[RedisCache] 删除损坏缓存失败: {Key}, 错误: {Error}", key, removeEx.Message);
                }
                // Corrupt data reports not found, so it is treated exactly like an absent key.
                return (false, default);
            }
        }

        /// <summary>
        /// 设置 Redis 缓存值。
        /// </summary>
        /// <typeparam name="T">值类型。</typeparam>
        /// <param name="key">缓存键。</param>
        /// <param name="value">缓存值。</param>
        /// <param name="expiration">过期时间。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>表示异步操作的任务。</returns>
        public async Task SetAsync<T>(
            string key,
            T value,
            TimeSpan? expiration = null,
            CancellationToken cancellationToken = default)
        {
            // Key validation precedes serialization, so a bad key fails before any work is done.
            CacheKeyValidator.Validate(key);

            try
            {
                // Serializing before any Redis call means a serialization failure leaves the
                // existing entry untouched.
                string json = JsonSerializer.Serialize(value, JsonDefaults.Cache);

                // 应用过期时间抖动
                TimeSpan? expire = _options.ApplyJitter(expiration ?? _options.GetDefaultExpiration());

                // Only the String form is written here and any Hash form of the key is left in
                // place; since String is also probed first, reads take this new value. When expire
                // is null the key is written without a TTL.
                await _database.StringSetAsync(GetKey(key), json, expire);
                // The recorded form changes only after the write succeeded; a failed write leaves
                // the previous hint as it was.
                SetKeyFormatCache(key, KeyFormat.String);
                // Logs 0 seconds when no expiry applies.
                Log.Debug("[RedisCache] 设置: {Key}, 过期: {Expiry}s", key, expire?.TotalSeconds ?? 0);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] 设置失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new CacheException(key, "Set", $"缓存设置失败: {key}", ex);
            }
            catch (JsonException ex)
            {
                Log.Error("[RedisCache] 序列化失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new CacheException(key, "Set", $"缓存序列化失败: {key}", ex);
            }
        }

        /// <summary>
        /// 设置 Redis 缓存值（支持滑动/绝对过期双策略）。
        /// </summary>
        /// <typeparam name="T">值类型。</typeparam>
        /// <param name="key">缓存键。</param>
        /// <param name="value">缓存值。</param>
        /// <param name="options">缓存条目选项。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>表示异步操作的任务。</returns>
        /// <remarks>
        /// <para>滑动过期使用 Hash 格式存储（支持自动刷新）。</para>
        /// <para>绝对过期使用 String 格式存储。</para>
        /// </remarks>
        public async Task SetAsync<T>(
            string key,
            T value,
            CacheEntryOptions options,
            CancellationToken cancellationToken = default)
        {
            CacheKeyValidator.Validate(key);
            // A null options argument fails before serialization and before any Redis call.
            ArgumentNullException.ThrowIfNull(options, nameof(options));

            try
            {
                // Serialized once and stored either as the Hash value field or as the String
                // value, so both forms hold the same JSON text.
                string json = JsonSerializer.Serialize(value, JsonDefaults.Cache);

                // 应用过期时间抖动到绝对过期
                TimeSpan? expire = _options.ApplyJitter(options.AbsoluteExpiration ?? _options.GetDefaultExpiration());

                // A sliding expiry alone decides the Hash form; with only an absolute expiry, or
                // none, the String form is used.
                if (options.SlidingExpiration.HasValue)
                {
                    // 滑动过期：使用 Hash 格式存储
                    RedisKey hashKey = GetHashKey(key);
                    // The absolute field stores the jittered deadline in Unix milliseconds: a
                    // 1-hour expire written now records now plus 3600000 ms. When expire is null
                    // it is 0, which RenewSlidingAsync treats as no cap.
                    await _database.HashSetAsync(hashKey,
                    [
                        new HashEntry("value", json),
                        new HashEntry("sliding", options.SlidingExpiration.Value.TotalSeconds.ToString()),
                        new HashEntry("absolute", expire is { } e ? DateTimeOffset.UtcNow.Add(e).ToUnixTimeMilliseconds() : 0)
                    ]);

                    // The Hash starts with its sliding window as TTL, or the jittered absolute
                    // expiry where that is shorter; each read then resets it to the window.
                    TimeSpan sliding = options.SlidingExpiration.Value;
                    // When expire is null the comparison is false and the sliding window is used.
                    // Example: sliding 10 min with expire 1 h gives 10 min; sliding 2 h with
                    // expire 30 min gives 30 min.
                    await _database.KeyExpireAsync(hashKey, expire < sliding ? expire : sliding);

                    // 删除字符串格式（如果存在）
                    await _database.KeyDeleteAsync(GetKey(key));
                    // Recorded only after the String form is deleted, so reads from this instance
                    // go to the Hash from now on.
                    SetKeyFormatCache(key, KeyFormat.Hash);

                    Log.Debug("[RedisCache] 设置（Hash）: {Key}, 滑动过期: {Sliding}s, 绝对过期: {Absolute}s",
                        key, options.SlidingExpiration.Value.TotalSeconds, expire?.TotalSeconds ?? 0);
                }
                else
                {
                    // 绝对过期：使用字符串格式存储
                    await _database.StringSetAsync(GetKey(key), json, expire);
                    // The String is written first and then the Hash form deleted, so an older
                    // sliding entry for the same key cannot remain alongside the new value.
                    await _database.KeyDeleteAsync(GetHashKey(key));
                    SetKeyFormatCache(key, KeyFormat.String);

                    // Logs 0 seconds when the String was stored without a TTL.
                    Log.Debug("[RedisCache] 设置（String）: {Key}, 过期: {Expiry}s", key, expire?.TotalSeconds ?? 0);
                }
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] 设置失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new CacheException(key, "Set", $"缓存设置失败: {key}", ex);
            }
            catch (JsonException ex)
            {
                Log.Error("[RedisCache] 序列化失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new CacheException(key, "Set", $"缓存序列化失败: {key}", ex);
            }
        }

        /// <summary>
        /// 从 Redis 删除缓存项。
        /// </summary>
        /// <param name="key">缓存键。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>表示异步操作的任务。</returns>
        public async Task RemoveAsync(string key, CancellationToken cancellationToken = default)
        {
            // Validation runs outside the try, so an invalid key throws unwrapped; the
            // corrupt-entry cleanup in the read methods depends on this with a key that already
            // passed validation.
            CacheKeyValidator.Validate(key);

            try
            {
                // 同时删除字符串和 Hash 键
                RedisKey[] keys = [GetKey(key), GetHashKey(key)];
                // One DEL removes both forms; names that do not exist are ignored, so removing an
                // absent key succeeds.
                await _database.KeyDeleteAsync(keys);

                // 从 KeyFormatCache 中移除
                _keyFormatCache.TryRemove(key, out _);

                // The recorded form was removed just before this log, after the Redis delete; if
                // the delete throws, the hint stays and is only corrected by later reads or
                // writes.
                Log.Debug("[RedisCache] 删除: {Key}", key);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] 删除失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new CacheException(key, "Remove", $"缓存删除失败: {key}", ex);
            }
        }

        /// <summary>
        /// 检查 Redis 缓存项是否存在。
        /// </summary>
        /// <param name="key">缓存键。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>存在返回 <see langword="true"/>，否则返回 <see langword="false"/>。</returns>
        public async Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
        {
            CacheKeyValidator.Validate(key);

            try
            {
                RedisKey redisKey = GetKey(key);
                // The String form is checked first and short-circuits, so a String key costs one
                // round trip and a Hash-only key two; the recorded form is neither read nor
                // updated.
                if (await _database.KeyExistsAsync(redisKey))
                {
                    return true;
                }

                RedisKey hashKey = GetHashKey(key);
                // True for the Hash form even when its value field is gone, because only key
                // existence is tested.
                return await _database.KeyExistsAsync(hashKey);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] 存在检查失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new CacheException(key, "Exists", $"缓存存在检查失败: {key}", ex);
            }
        }

        /// <summary>
        /// 原子设置（仅当键不存在时）。
        /// </summary>
        /// <typeparam name="T">值类型。</typeparam>
        /// <param name="key">缓存键。</param>
        /// <param name="value">缓存值。</param>
        /// <param name="expiration">过期时间。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>设置成功返回 <see langword="true"/>，键已存在返回 <see langword="false"/>。</returns>
        public async Task<bool> SetIfNotExistsAsync<T>(
            string key,
            T value,
            TimeSpan? expiration = null,
            CancellationToken cancellationToken = default)
        {
            CacheKeyValidator.Validate(key);

            try
            {
                // Serialization happens first, so a JsonException is reported as a CacheException
                // before either existence check runs.
                string json = JsonSerializer.Serialize(value, JsonDefaults.Cache);

                // 应用过期时间抖动
                TimeSpan? expire = _options.ApplyJitter(expiration ?? _options.GetDefaultExpiration());

                // Only the String form is created here; the value is never written as a sliding
                // Hash.
                RedisKey redisKey = GetKey(key);
                // NX checks the String key; a live Hash form (sliding entry) counts as existing
                // too. On success the String format is recorded, so reads take the new value.
                bool success = !await _database.KeyExistsAsync(GetHashKey(key))
                    && await _database.StringSetAsync(redisKey, json, expire, When.NotExists);

                // When a live Hash form exists, the SET NX is not sent at all and the result is
                // false, as when the String key already exists.
                if (success)
                {
                    // The hint changes only on success; a false result leaves whatever form was
                    // recorded before.
                    SetKeyFormatCache(key, KeyFormat.String);
                    Log.Debug("[RedisCache] SetIfNotExists 成功: {Key}, 过期: {Expiry}s", key, expire?.TotalSeconds ?? 0);
                }
                else
                {
                    Log.Debug("[RedisCache] SetIfNotExists 键已存在: {Key}", key);
                }

                // False means the value was not written; the caller must read the key to get the
                // value that is there.
                return success;
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] SetIfNotExists 失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new CacheException(key, "SetIfNotExists", $"缓存原子设置失败: {key}", ex);
            }
            catch (JsonException ex)
            {
                Log.Error("[RedisCache] SetIfNotExists 序列化失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new CacheException(key, "SetIfNotExists", $"缓存序列化失败: {key}", ex);
            }
        }

        /// <summary>
        /// 获取缓存值，不存在时通过工厂方法创建并缓存。
        /// </summary>
        /// <typeparam name="T">值类型。</typeparam>
        /// <param name="key">缓存键。</param>
        /// <param name="factory">值工厂方法，当缓存未命中时调用。</param>
        /// <param name="expiration">缓存过期时间（可选，使用全局配置）。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>缓存值。</returns>
        /// <remarks>
        /// 当启用并发保护且分布式锁可用时，使用双重检查锁定模式防止缓存击穿。
        /// 该方法解决了传统 GetAsync + SetAsync 模式中的 TOCTOU（Time-of-Check-Time-of-Use）问题。
        /// </remarks>
        public async Task<T?> GetOrSetAsync<T>(
            string key,
            Func<Task<T?>> factory,
            TimeSpan? expiration = null,
            CancellationToken cancellationToken = default)
        {
            CacheKeyValidator.Validate(key);
            // The factory is checked after key validation but before any Redis call.
            ArgumentNullException.ThrowIfNull(factory, nameof(factory));

            // 第一次检查缓存（无锁，快速路径）
            (bool found, T? value) = await TryGetAsync<T>(key, cancellationToken);
            // A cached null counts as found, so a null stored by an earlier miss is returned
            // without running the factory again.
            if (found)
            {
                return value;
            }

            // 检查是否启用并发保护和分布式锁
            if (_options.EnableConcurrencyProtection && _distributedLock != null)
            {
                // With protection enabled and a lock provider present, the factory runs only
                // inside the lock; otherwise concurrent callers may each run it.
                return await GetOrSetWithLockAsync(key, factory, expiration, cancellationToken);
            }

            // 无并发保护，直接调用工厂
            value = await factory();
            // On this unlocked path a null result is cached with the normal expiration, while the
            // locked path gives null results the shorter NullValueTTLSeconds.
            await SetAsync(key, value, expiration, cancellationToken);
            return value;
        }

        /// <summary>
        /// 使用分布式锁保护的 GetOrSet 实现。
        /// </summary>
        private async Task<T?> GetOrSetWithLockAsync<T>(
            string key,
            Func<Task<T?>> factory,
            TimeSpan? expiration,
            CancellationToken cancellationToken)
        {
            // The lock name is built without _keyPrefix, so caches with different prefixes that
            // share a lock provider use the same lock name for the same key.
            string lockKey = "cache:lock:" + key;
            // Both durations come from whole-second options; lockExpiry bounds how long the lock
            // is held, waitTimeout how long this call waits to get it.
            TimeSpan lockExpiry = TimeSpan.FromSeconds(_options.LockExpirySeconds);
            TimeSpan waitTimeout = TimeSpan.FromSeconds(_options.LockWaitTimeoutSeconds);

            try
            {
                // The lambda runs while the lock is held; its result, including a null value, is
                // what this method returns.
                return await _distributedLock!.ExecuteWithLockAsync(lockKey, async () =>
                {
                    // 双重检查锁定：获取锁后再次检查缓存
                    (bool found, T? value) = await TryGetAsync<T>(key, cancellationToken);
                    // A caller that waited on the lock usually finds the value the previous holder
                    // just wrote, and returns it without running the factory.
                    if (found)
                    {
                        return value;
                    }

                    // 执行工厂方法生成缓存值
                    value = await factory();

                    // 比对值是否为 null，决定过期时间
                    TimeSpan effectiveExpiration = value != null
                        ? expiration ?? _options.GetDefaultExpiration() ?? TimeSpan.FromHours(1)
                        : TimeSpan.FromSeconds(_options.NullValueTTLSeconds);

                    // Non-null values use the given expiration, else the configured default, else
                    // 1 hour; null values use NullValueTTLSeconds, so with 60 a null is cached for
                    // 60 s before the factory runs again. SetAsync applies jitter to either
                    // choice.
                    await SetAsync(key, value, effectiveExpiration, cancellationToken);
                    Log.Debug("[RedisCache] GetOrSet 填充: {Key}", key);

                    // The value is returned even when it is null, matching what was just cached.
                    return value;
                }, lockExpiry, waitTimeout, cancellationToken);
            }
            catch (TimeoutException ex)
            {
                // Only a TimeoutException is converted here; other exceptions from the lock or the
                // factory propagate unchanged.
                Log.Warning("[RedisCache] 获取锁超时: {Key}, 等待: {Timeout}s", key, waitTimeout.TotalSeconds);
                // The message gives the wait in milliseconds, for example 5 seconds appears as
                // (5000ms).
                throw new CacheException(key, "GetOrSet", $"获取缓存锁超时: {key} ({(int)waitTimeout.TotalMilliseconds}ms)", ex);
            }
        }

        /// <summary>
        /// 批量获取或设置多个缓存值。
        /// </summary>
        /// <typeparam name="T">值类型。</typeparam>
        /// <param name="keys">缓存键集合。</param>
        /// <param name="factory">批量工厂方法，当缓存未命中时调用。</param>
        /// <param name="expiration">缓存过期时间（可选，使用全局配置）。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>缓存键到值的字典映射。</returns>
        public async Task<Dictionary<string, T?>> GetOrSetManyAsync<T>(
            IEnumerable<string> keys,
            Func<IEnumerable<string>, Task<Dictionary<string, T?>>> factory,
            TimeSpan? expiration = null,
            CancellationToken cancellationToken = default)
        {
            // Only the factory is checked explicitly; a null keys argument fails when it is
            // enumerated just below.
            ArgumentNullException.ThrowIfNull(factory, nameof(factory));

            // The keys are materialized once, so a lazy sequence is not enumerated again by the
            // later loops.
            List<string> keyList = keys.ToList();
            // An empty key list returns an empty dictionary without calling the factory.
            if (keyList.Count == 0)
            {
                return [];
            }

            // 验证所有键
            foreach (string key in keyList)
            {
                // Every key is validated before any Redis call, so one bad key fails the whole
                // call with nothing read or written.
                CacheKeyValidator.Validate(key);
            }

            // Holds cached hits first, then factory results; keys with no value from either source
            // are left out.
            Dictionary<string, T?> result = [];
            List<string> missingKeys = [];

            // 批量获取缓存
            foreach (string key in keyList)
            {
                (bool found, T? cacheValue) = await TryGetAsync<T>(key, cancellationToken);
                // Each key costs its own TryGetAsync call, run one after another, with its own
                // metric timer.
                if (found)
                {
                    result[key] = cacheValue;
                }
                else
                {
                    // Only keys with no stored value reach the factory; a cached null is treated
                    // as found.
                    missingKeys.Add(key);
                }
            }

            // 如果有缺失的键，调用工厂方法
            if (missingKeys.Count > 0)
            {
                // The factory receives just the missing keys; every entry it returns is cached and
                // included, even keys that were not asked for.
                Dictionary<string, T?> fetchedValues = await factory(missingKeys);
                // The base expiration falls back to the configured default; a null here reaches
                // SetAsync as null, which uses the default there as well.
                TimeSpan? expire = expiration ?? _options.GetDefaultExpiration();

                // 批量写入缓存，应用过期时间抖动
                foreach (KeyValuePair<string, T?> kvp in fetchedValues)
                {
                    // Jitter is drawn per key here, and SetAsync applies ApplyJitter again to the
                    // value it receives.
                    TimeSpan? jitteredExpire = _options.ApplyJitter(expire);
                    await SetAsync(kvp.Key, kvp.Value, jitteredExpire, cancellationToken);
                    // A later entry overwrites an earlier one for the same key, so factory results
                    // replace cached hits only if the factory returns keys that were already
                    // found.
                    result[kvp.Key] = kvp.Value;
                }

                // 对于工厂返回 null 的键，写入空值占位符
                foreach (string missingKey in missingKeys)
                {
                    // Keys the factory did not return get a null entry with the short null TTL, so
                    // repeated calls within that window skip the factory for them; these keys are
                    // not added to the result.
                    if (!fetchedValues.ContainsKey(missingKey))
                    {
                        // The short TTL comes from NullValueTTLSeconds, the same value the locked
                        // GetOrSet path uses for null results.
                        TimeSpan shortTtl = TimeSpan.FromSeconds(_options.NullValueTTLSeconds);
                        await SetAsync<T?>(missingKey, default, shortTtl, cancellationToken);
                    }
                }

                // Logs the number of missing keys, not how many entries the factory returned.
                Log.Debug("[RedisCache] GetOrSetMany 填充: {Count} 个键", missingKeys.Count);
            }

            return result;
        }

        /// <summary>
        /// 刷新滑动过期缓存的过期时间。
        /// </summary>
        /// <param name="key">缓存键。</param>
        /// <param name="expiration">新的过期时间。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>表示异步操作的任务。</returns>
        public async Task RefreshAsync(
            string key,
            TimeSpan? expiration = null,
            CancellationToken cancellationToken = default)
        {
            // Validation runs before either branch, so an invalid key throws even when nothing
            // would be refreshed.
            CacheKeyValidator.Validate(key);

            try
            {
                // An explicit expiration sets the TTL directly; the String form is checked first
                // and, if present, the Hash form is not touched.
                if (expiration is { } v)
                {
                    // 尝试刷新 String 格式:
                    RedisKey stringKey = GetKey(key);
                    RedisKey hashKey = GetHashKey(key);

                    // 检查是否存在于 String 格式
                    if (await _database.KeyExistsAsync(stringKey))
                    {
                        // Only the TTL changes; the stored value stays as it is.
                        await _database.KeyExpireAsync(stringKey, expiration);
                    }
                    else if (await _database.KeyExistsAsync(hashKey))
                    {
                        // Hash 格式刷新
                        await _database.KeyExpireAsync(hashKey, expiration);

                        // 如果有滑动过期属性,更新值
                        RedisValue sliding = await _database.HashGetAsync(hashKey, "sliding");
                        // The sliding field is rewritten only when it exists, so later reads renew
                        // to the new window. Example: refreshing with 5 min makes each following
                        // read set the TTL to 5 min, still capped by the absolute field.
                        if (sliding.HasValue)
                        {
                            // Formatted with the current culture, the same way SetAsync writes it
                            // and RenewSlidingAsync parses it.
                            await _database.HashSetAsync(hashKey, "sliding",
                                v.TotalSeconds.ToString());
                        }
                    }

                    // Logged even when neither form exists and nothing was changed.
                    Log.Debug("[RedisCache] 刷新: {Key}, 过期: {Expiry}s", key, v.TotalSeconds);
                }
                else
                {
                    // A null expiration renews a sliding entry as a read does; other entries are
                    // left as they are.
                    if (await RenewSlidingAsync(GetHashKey(key)) is double slidingSeconds)
                    {
                        // Nothing is logged when the key has no sliding Hash; String entries keep
                        // their TTL.
                        Log.Debug("[RedisCache] 刷新（滑动）: {Key}, TTL: {Ttl}s", key, slidingSeconds);
                    }
                }
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] 刷新失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new CacheException(key, "Refresh", $"缓存刷新失败: {key}", ex);
            }
        }

        /// <summary>
        /// 通过模式批量删除缓存。
        /// </summary>
        /// <param name="pattern">Redis 匹配模式（如：user:*）。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <remarks>
        /// 使用 SCAN 命令（通过 IServer.KeysAsync）安全地迭代键，
        /// 避免 KEYS 命令在生产环境中因键数量过多而导致的阻塞问题。
        /// 同时支持删除 String 和 Hash 两种格式的键。
        /// </remarks>
        public async Task RemoveByPatternAsync(string pattern, CancellationToken cancellationToken = default)
        {
            // Only null is rejected; an empty pattern is appended to the prefix as it stands.
            ArgumentNullException.ThrowIfNull(pattern);

            try
            {
                // A non-positive configured batch size falls back to 1000; the same number sets
                // the SCAN page size and the delete batch size.
                int batchSize = _options.PatternDeleteBatchSize > 0 ? _options.PatternDeleteBatchSize : 1000;
                // Counts names sent to DEL, not the number Redis reports as removed.
                long totalDeleted = 0;

                // 处理可能的前缀: 如果用户传入完整模式,需要拼接前缀
                string fullPattern = _keyPrefix + ":" + pattern;

                // 获取所有终结点（支持集群模式）
                EndPoint[] endpoints = _connection.GetEndPoints();

                // Every endpoint of the connection is scanned, and each batch is deleted through
                // _database, which routes the names itself.
                foreach (EndPoint endpoint in endpoints)
                {
                    // The pattern is appended to the prefix, so "user:*" becomes "app:user:*" and
                    // matches both the String form and the ":h" Hash form of those keys. Recorded
                    // forms for removed keys are kept.
                    IServer server = _connection.GetServer(endpoint);
                    List<RedisKey> keysList = [];

                    // 使用 SCAN 命令安全迭代匹配的键
                    await foreach (RedisKey key in server.KeysAsync(
                        database: _options.RedisDatabase,
                        pattern: fullPattern,
                        pageSize: batchSize).WithCancellation(cancellationToken))
                    {
                        // Names are gathered into batches so each DEL carries up to batchSize
                        // names instead of one command per key.
                        keysList.Add(key);

                        // 批量达到批处理大小时执行删除
                        if (keysList.Count >= batchSize)
                        {
                            // ToArray copies the batch, so clearing the list afterwards does not
                            // affect the command already sent.
                            await _database.KeyDeleteAsync(keysList.ToArray());
                            totalDeleted += keysList.Count;
                            keysList.Clear();

                            // 大量删除后给 Redis 一点喘息时间
                            if (totalDeleted >= batchSize * 10)
                            {
                                // totalDeleted is never reset, so with a batch size of 1000 every
                                // full batch after the first 10000 names, across all endpoints, is
                                // followed by a 10 ms pause.
                                await Task.Delay(10, cancellationToken);
                            }
                        }
                    }

                    // 删除剩余的键
                    if (keysList.Count > 0)
                    {
                        // The final partial batch of each endpoint is deleted here; it never
                        // triggers the pause.
                        await _database.KeyDeleteAsync(keysList.ToArray());
                        totalDeleted += keysList.Count;
                    }
                }

                // Logs the caller's pattern without the prefix.
                Log.Information("[RedisCache] 模式删除完成: {Pattern}, 删除数量: {Count}", pattern, totalDeleted);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] 模式删除失败: {Pattern}, 错误: {Error}", pattern, ex.Message);
                // The caller's pattern, not the prefixed one, goes into the exception as the key.
                throw new CacheException(pattern, "RemoveByPattern", $"缓存模式删除失败: {pattern}", ex);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and rethrown as it is; batches deleted before it remain
                // deleted.
                Log.Warning("[RedisCache] 模式删除已取消: {Pattern}", pattern);
                throw;
            }
        }

        /// <summary>
        /// 设置缓存键的过期时间。
        /// </summary>
        /// <param name="key">缓存键。</param>
        /// <param name="expiration">新的过期时间。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>表示异步操作的任务。</returns>
        public async Task ExpireAsync(string key, TimeSpan expiration, CancellationToken cancellationToken = default)
        {
            // The TimeSpan is passed on as it is, with no jitter applied.
            CacheKeyValidator.Validate(key);

            try
            {
                // Both names are checked independently, unlike RefreshAsync, so a key present in
                // both forms gets the new TTL on both; that costs up to four round trips.
                RedisKey stringKey = GetKey(key);
                RedisKey hashKey = GetHashKey(key);

                // 检查字符串格式键是否存在
                if (await _database.KeyExistsAsync(stringKey))
                {
                    await _database.KeyExpireAsync(stringKey, expiration);
                }

                // 检查 Hash 格式键是否存在
                if (await _database.KeyExistsAsync(hashKey))
                {
                    // The sliding field is not changed here, so the next read of a sliding entry
                    // resets the TTL to its window and replaces this expiry.
                    await _database.KeyExpireAsync(hashKey, expiration);
                }

                // Logged even when neither form existed and nothing was changed.
                Log.Debug("[RedisCache] 设置过期: {Key}, 过期: {Expiry}s", key, expiration.TotalSeconds);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] 设置过期失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new CacheException(key, "Expire", $"缓存设置过期失败: {key}", ex);
            }
        }

        /// <summary>
        /// 清空所有缓存。
        /// </summary>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <remarks>
        /// 使用 SCAN 命令（通过 IServer.KeysAsync）安全地迭代键，
        /// 避免直接使用 FlushDatabase 导致的请求阻塞问题。
        /// </remarks>
        public async Task ClearAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // 获取所有终结点（支持集群模式）
                EndPoint[] endpoints = _connection.GetEndPoints();
                // Sums the counts DEL reports, so names that vanished between SCAN and DEL are not
                // counted.
                long totalDeleted = 0;
                // Fixed at 1000, independent of PatternDeleteBatchSize, and there is no pause
                // between batches here.
                int batchSize = 1000;

                // 使用前缀进行批量删除,避免 FlushDatabase 的阻塞问题
                string pattern = _keyPrefix + ":*";

                // Only names under this cache's prefix match, so other data in the same database
                // is left alone.
                foreach (EndPoint endpoint in endpoints)
                {
                    IServer server = _connection.GetServer(endpoint);
                    List<RedisKey> keysToDelete = [];

                    // 使用 SCAN 命令安全迭代匹配的键
                    await foreach (RedisKey key in server.KeysAsync(_options.RedisDatabase, pattern: pattern, pageSize: batchSize))
                    {
                        // Names are buffered so that each DEL carries up to 1000 of them.
                        keysToDelete.Add(key);

                        if (keysToDelete.Count >= batchSize)
                        {
                            // The batch is copied by ToArray before the list is cleared.
                            long deleted = await _database.KeyDeleteAsync(keysToDelete.ToArray());
                            totalDeleted += deleted;
                            keysToDelete.Clear();
                        }
                    }

                    // 删除剩余的键
                    if (keysToDelete.Count > 0)
                    {
                        // Deletes the final partial batch for this endpoint.
                        long deleted = await _database.KeyDeleteAsync(keysToDelete.ToArray());
                        totalDeleted += deleted;
                    }
                }

                // 清理本地缓存
                _keyFormatCache.Clear();

                // The recorded forms are cleared only after every endpoint was processed; if a
                // connection exception occurs first, they stay.
                Log.Information("[RedisCache] 清空缓存完成: {Count} 个键已删除", totalDeleted);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] 清空缓存失败: {Error}", ex.Message);
                // The prefix stands in the exception's key position because no single key applies.
                throw new CacheException(_keyPrefix, "Clear", "缓存清空失败", ex);
            }
        }

        /// <summary>
        /// 释放缓存资源。
        /// </summary>
        public void Dispose()
        {
            // StackExchange.Redis 连接器由外部管理
            if (!_disposed)
            {
                // Only the flag is set and logged; later calls still run, and a second Dispose
                // does nothing.
                _disposed = true;
                Log.Debug("[RedisCache] 已释放");
            }
        }

        /// <summary>
        /// 异步释放缓存资源。
        /// </summary>
        public ValueTask DisposeAsync()
        {
            // Shares the flag with Dispose, so calling either one after the other logs nothing
            // more.
            if (!_disposed)
            {
                _disposed = true;
                Log.Debug("[RedisCache] 已异步释放");
            }
            // Completes synchronously since nothing asynchronous needs to be released.
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// 批量获取多个缓存值。
        /// </summary>
        /// <typeparam name="T">值类型。</typeparam>
        /// <param name="keys">缓存键集合。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>包含命中值的字典。</returns>
        public async Task<Dictionary<string, T?>> GetManyAsync<T>(
            IEnumerable<string> keys,
            CancellationToken cancellationToken = default)
        {
            // A null sequence is rejected before enumeration.
            ArgumentNullException.ThrowIfNull(keys);

            // Materialized once so the indexes used below line up with the values array.
            List<string> keyList = keys.ToList();
            if (keyList.Count == 0)
                return [];

            // 验证所有键
            foreach (string key in keyList)
            {
                // All keys are validated before the first Redis call.
                CacheKeyValidator.Validate(key);
            }

            using ICacheTimer? timer = _metrics?.StartTimer();
            try
            {
                // 使用 StringGet 批量获取
                RedisKey[] redisKeys = keyList.Select(k => GetKey(k)).ToArray();
                // A single multi-key read of the String forms; values[i] belongs to keyList[i].
                RedisValue[] values = await _database.StringGetAsync(redisKeys);

                Dictionary<string, T?> results = [];
                int hit = 0;

                for (int i = 0; i < keyList.Count; i++)
                {
                    // Only a String-form hit is counted in this branch; Hash entries are found
                    // through the fallback below.
                    if (values[i].HasValue)
                    {
                        hit++;
                        try
                        {
                            // A key listed twice is written to the dictionary twice, the later
                            // value replacing the earlier one.
                            results[keyList[i]] = JsonSerializer.Deserialize<T>((string)values[i]!, JsonDefaults.Cache);
                        }
                        catch (JsonException ex)
                        {
                            Log.Warning("[RedisCache] 批量反序列化失败: {Key}, 错误: {Error}", keyList[i], ex.Message);
                            // Unlike GetAsync, corrupt data here is not deleted and still counts
                            // as a hit, with default as its value.
                            results[keyList[i]] = default;
                        }
                    }
                    else
                    {
                        // Not in the String form: a sliding entry lives in the :h hash form,
                        // which the single-key read handles (and refreshes)
                        (bool found, T? value) = await TryGetAsync<T>(keyList[i], cancellationToken);
                        // The fallback runs one TryGetAsync per key not found as a String,
                        // sequentially, each with its own metric timer; a miss still adds the key
                        // with default, so every requested key appears in the result.
                        if (found) hit++;
                        results[keyList[i]] = value;
                    }
                }

                // The whole batch records one outcome: any hit at all marks a hit, and only a
                // batch with no hits marks a miss.
                if (hit > 0)
                {
                    timer?.MarkHit();
                }
                else
                {
                    timer?.MarkMiss();
                }

                Log.Debug("[RedisCache] 批量获取: {Count} 个键, 命中: {Hit}", keyList.Count, hit);
                return results;
            }
            catch (RedisConnectionException ex)
            {
                timer?.MarkError();
                Log.Error("[RedisCache] 批量获取失败: {Count} 个键, 错误: {Error}", keyList.Count, ex.Message);
                // "batch" stands in as the key because the failure covers many keys.
                throw new Exceptions.CacheException("batch", "GetMany", $"缓存批量获取失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 批量设置多个缓存值。
        /// </summary>
        /// <typeparam name="T">值类型。</typeparam>
        /// <param name="items">缓存项字典。</param>
        /// <param name="expiration">过期时间。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>表示异步操作的任务。</returns>
        public async Task SetManyAsync<T>(
            Dictionary<string, T?> items,
            TimeSpan? expiration = null,
            CancellationToken cancellationToken = default)
        {
            // Null is rejected before any validation or serialization.
            ArgumentNullException.ThrowIfNull(items);

            // An empty dictionary returns without creating a batch.
            if (items.Count == 0)
                return;

            // 验证所有键
            foreach (string key in items.Keys)
            {
                // Validation of every key comes before serialization or any Redis call.
                CacheKeyValidator.Validate(key);
            }

            // The base expiry is fixed once; the jitter is added per key inside the loop.
            TimeSpan? baseExpire = expiration ?? _options.GetDefaultExpiration();

            try
            {
                // Commands queued on the batch are not sent until Execute, so no key is written
                // while serialization is still running.
                IBatch batch = _database.CreateBatch();
                List<Task> tasks = [];

                foreach (KeyValuePair<string, T?> kvp in items)
                {
                    // A JsonException here is not caught by this method and escapes before
                    // Execute, so none of the batch is written.
                    string json = JsonSerializer.Serialize(kvp.Value, JsonDefaults.Cache);
                    // Jitter is drawn per key. Only the String form is written; an existing Hash
                    // form remains, but the String format is recorded below, so reads take the
                    // new value, as after SetAsync.
                    TimeSpan? expire = _options.ApplyJitter(baseExpire);
                    // Each task is kept so the whole batch can be awaited after it is sent.
                    tasks.Add(batch.StringSetAsync(GetKey(kvp.Key), json, expire));
                }

                // Execute must come before awaiting: batch tasks complete only after their
                // commands are sent.
                batch.Execute();
                // If any command fails, WhenAll throws and the recorded forms below are not
                // updated.
                await Task.WhenAll(tasks);
                foreach (string key in items.Keys)
                {
                    // Every key is recorded as String only after all writes completed.
                    SetKeyFormatCache(key, KeyFormat.String);
                }

                // Logs the base expiry, not the jittered per-key values.
                Log.Debug("[RedisCache] 批量设置: {Count} 个键, 过期: {Expiry}s", items.Count, baseExpire?.TotalSeconds ?? 0);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] 批量设置失败: {Count} 个键, 错误: {Error}", items.Count, ex.Message);
                throw new Exceptions.CacheException("batch", "SetMany", $"缓存批量设置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 批量删除多个缓存。
        /// </summary>
        /// <param name="keys">缓存键集合。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>表示异步操作的任务。</returns>
        public async Task RemoveManyAsync(
            IEnumerable<string> keys,
            CancellationToken cancellationToken = default)
        {
            // A null sequence is rejected before enumeration.
            ArgumentNullException.ThrowIfNull(keys);

            List<string> keyList = keys.ToList();
            // An empty list returns with no Redis call.
            if (keyList.Count == 0)
                return;

            // 验证所有键
            foreach (string key in keyList)
            {
                // Validation of all keys comes first, so one bad key deletes nothing.
                CacheKeyValidator.Validate(key);
            }

            try
            {
                // Both forms are deleted, String and the sliding :h hash, as RemoveAsync does.
                RedisKey[] redisKeys = keyList.SelectMany(k => new[] { GetKey(k), GetHashKey(k) }).ToArray();
                // One DEL with both names per key; names that do not exist are ignored.
                await _database.KeyDeleteAsync(redisKeys);
                foreach (string key in keyList)
                {
                    // Recorded forms are removed only after the delete succeeded.
                    _keyFormatCache.TryRemove(key, out _);
                }

                // Logs the number of Redis names, twice the key count: 3 keys give 6.
                Log.Debug("[RedisCache] 批量删除: {Count} 个键", redisKeys.Length);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] 批量删除失败: {Count} 个键, 错误: {Error}", keyList.Count, ex.Message);
                throw new Exceptions.CacheException("batch", "RemoveMany", $"缓存批量删除失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 批量检查多个缓存是否存在。
        /// </summary>
        /// <param name="keys">缓存键集合。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>键到存在性标志的字典。</returns>
        public async Task<Dictionary<string, bool>> ExistsManyAsync(
            IEnumerable<string> keys,
            CancellationToken cancellationToken = default)
        {
            // A null sequence is rejected before enumeration.
            ArgumentNullException.ThrowIfNull(keys);

            List<string> keyList = keys.ToList();
            // An empty list returns an empty dictionary with no Redis call.
            if (keyList.Count == 0)
                return [];

            // 验证所有键
            foreach (string key in keyList)
            {
                // All keys are validated before the batch is built.
                CacheKeyValidator.Validate(key);
            }

            try
            {
                IBatch batch = _database.CreateBatch();
                // Keyed by cache key, so a key listed twice keeps only its last task and appears
                // once in the result.
                Dictionary<string, Task<long>> tasks = [];

                foreach (string key in keyList)
                {
                    // Either form counts: String, or the sliding :h hash.
                    tasks[key] = batch.KeyExistsAsync([GetKey(key), GetHashKey(key)]);
                }

                // The batch must be executed before its tasks can complete.
                batch.Execute();
                // Waits for every EXISTS so the loop below reads completed tasks.
                await Task.WhenAll(tasks.Values);

                Dictionary<string, bool> results = [];
                foreach (KeyValuePair<string, Task<long>> kvp in tasks)
                {
                    // EXISTS with two names returns 0, 1 or 2; any count above 0 means at least
                    // one form is present.
                    results[kvp.Key] = await kvp.Value > 0;
                }

                Log.Debug("[RedisCache] 批量检查存在: {Count} 个键", keyList.Count);
                return results;
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] 批量检查存在失败: {Count} 个键, 错误: {Error}", keyList.Count, ex.Message);
                throw new Exceptions.CacheException("batch", "ExistsMany", $"缓存批量存在检查失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 原子递增计数器。
        /// </summary>
        /// <param name="key">缓存键。</param>
        /// <param name="value">递增值。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>递增后的值。</returns>
        public async Task<long> IncrementAsync(
            string key,
            long value = 1,
            CancellationToken cancellationToken = default)
        {
            // Counters use the String-form name and do not change the recorded form.
            CacheKeyValidator.Validate(key);

            try
            {
                // INCRBY creates a missing key starting from 0 and sets no TTL; a negative value
                // decrements.
                long result = await _database.StringIncrementAsync(GetKey(key), value);
                Log.Debug("[RedisCache] Increment: {Key}, 增量: {Value}, 结果: {Result}", key, value, result);
                return result;
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] Increment 失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new Exceptions.CacheException(key, "Increment", $"缓存计数器自增失败: {key}", ex);
            }
        }

        /// <summary>
        /// 原子递减计数器。
        /// </summary>
        /// <param name="key">缓存键。</param>
        /// <param name="value">递减值。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>递减后的值。</returns>
        public async Task<long> DecrementAsync(
            string key,
            long value = 1,
            CancellationToken cancellationToken = default)
        {
            // Counters use the String-form name, like IncrementAsync.
            CacheKeyValidator.Validate(key);

            try
            {
                // DECRBY creates a missing key starting from 0; the result can go negative.
                long result = await _database.StringDecrementAsync(GetKey(key), value);
                Log.Debug("[RedisCache] Decrement: {Key}, 减量: {Value}, 结果: {Result}", key, value, result);
                return result;
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] Decrement 失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new Exceptions.CacheException(key, "Decrement", $"缓存计数器自减失败: {key}", ex);
            }
        }

        /// <summary>
        /// 获取计数器当前值。
        /// </summary>
        /// <param name="key">缓存键。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>当前值，键不存在时返回 0。</returns>
        public async Task<long> GetValueAsync(
            string key,
            CancellationToken cancellationToken = default)
        {
            // The value is read from the String-form name, the one IncrementAsync and
            // DecrementAsync write.
            CacheKeyValidator.Validate(key);

            using ICacheTimer? timer = _metrics?.StartTimer();
            try
            {
                // Only the String form is read, so a sliding Hash entry for the same key reads as
                // a missing counter.
                RedisValue value = await _database.StringGetAsync(GetKey(key));
                if (!value.HasValue)
                {
                    timer?.MarkMiss();
                    // A missing counter reads as 0 and is counted as a miss.
                    return 0;
                }

                timer?.MarkHit();
                // The explicit conversion expects integer text, as INCRBY and DECRBY leave.
                return (long)value;
            }
            catch (RedisConnectionException ex)
            {
                timer?.MarkError();
                Log.Error("[RedisCache] GetValue 失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new Exceptions.CacheException(key, "GetValue", $"缓存计数器获取失败: {key}", ex);
            }
        }

        /// <summary>
        /// 重置计数器。
        /// </summary>
        /// <param name="key">缓存键。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>表示异步操作的任务。</returns>
        public async Task ResetAsync(
            string key,
            CancellationToken cancellationToken = default)
        {
            // Resetting deletes the counter, so the next increment starts again from 0.
            CacheKeyValidator.Validate(key);

            try
            {
                // Only the String form is deleted; a Hash form and the recorded form are left as
                // they are.
                await _database.KeyDeleteAsync(GetKey(key));
                Log.Debug("[RedisCache] Reset counter: {Key}", key);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] Reset 失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new Exceptions.CacheException(key, "Reset", $"缓存计数器重置失败: {key}", ex);
            }
        }

        /// <summary>
        /// 原子递增计数器并返回结果及 TTL 信息。
        /// </summary>
        /// <param name="key">缓存键。</param>
        /// <param name="value">递增值。</param>
        /// <param name="expiry">过期时间（仅当首次创建时生效）。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>递增结果及剩余 TTL 信息。</returns>
        /// <remarks>
        /// 此方法解决了传统 IncrementAsync + 单独 SetExpiryAsync 的非原子问题。
        /// 如果在调用 IncrementAsync 后、设置过期时间前的时间窗口内发生崩溃，
        /// 计数器将永久存储而没有过期时间。
        /// </remarks>
        public async Task<IncrementResult> IncrementWithExpiryAsync(
            string key,
            long value,
            TimeSpan expiry,
            CancellationToken cancellationToken = default)
        {
            // The key is validated before the expiry check.
            CacheKeyValidator.Validate(key);

            // Zero or negative expiries are rejected before any Redis call.
            if (expiry <= TimeSpan.Zero)
            {
                throw new ArgumentException("过期时间必须大于零", nameof(expiry));
            }

            try
            {
                // The script runs on the String-form name, the same one IncrementAsync uses.
                RedisKey redisKey = GetKey(key);

                // 使用 Lua 脚本保证原子性:
                // 1. INCRBY 递增值
                // 2. 如果是首次创建（结果等于递增值），设置过期时间
                // 3. 返回当前值和 PTTL（毫秒级过期时间）
                string script = @"
                local current = redis.call('INCRBY', KEYS[1], ARGV[1])
                if current == tonumber(ARGV[1]) then
                    redis.call('PEXPIRE', KEYS[1], ARGV[2])
                    return {current, tonumber(ARGV[2])}
                else
                    local ttl = redis.call('PTTL', KEYS[1])
                    return {current, ttl}
                end";

                // ARGV carries the increment and the expiry in whole milliseconds: an expiry of
                // 1.5 s is passed as 1500. The script treats a result equal to the increment as a
                // new key, so an existing counter at 0 incremented by 5 also gets a fresh TTL.
                RedisResult[]? result = (RedisResult[]?)await _database.ScriptEvaluateAsync(
                    script,
                    [redisKey],
                    [value, (long)expiry.TotalMilliseconds]
                );

                // A null or short reply is logged and answered by reading the counter again, with
                // the requested expiry reported as the TTL rather than the one Redis holds.
                if (result == null || result.Length < 2)
                {
                    Log.Warning("[RedisCache] IncrementWithExpiry 返回结果异常: {Key}", key);
                    // 回退到简单递增
                    long current = await GetValueAsync(key, cancellationToken);
                    // The fallback value comes from GetValueAsync, so the extra read is also
                    // counted in the metrics.
                    return IncrementResult.Create(current, expiry);
                }

                // The first element is the counter after INCRBY; the second is either the expiry
                // just set or the remaining PTTL, both in milliseconds.
                long currentValue = (long)result[0];
                long pttlValue = (long)result[1];

                // PTTL 返回 -1 表示永不过期（不应该发生），-2 表示键不存在
                TimeSpan? remainingTtl = pttlValue > 0
                    ? TimeSpan.FromMilliseconds(pttlValue)
                    : null;

                // The raw PTTL is logged, including negative values that were turned into a null
                // TTL.
                Log.Debug("[RedisCache] IncrementWithExpiry: {Key}, 增量: {Value}, 结果: {Result}, TTL: {Ttl}ms",
                    key, value, currentValue, pttlValue);

                // A counter with no TTL, or one already gone, is reported with a null remaining
                // TTL.
                return IncrementResult.Create(currentValue, remainingTtl);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] IncrementWithExpiry 失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new Exceptions.CacheException(key, "IncrementWithExpiry", $"缓存计数器原子递增失败: {key}", ex);
            }
        }

        // ==================== Hash 数据结构操作 ====================

        /// <summary>
        /// 设置 Hash 字段值。
        /// </summary>
        /// <typeparam name="T">值类型。</typeparam>
        /// <param name="key">Hash 键。</param>
        /// <param name="field">Hash 字段名。</param>
        /// <param name="value">字段值。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>表示异步操作的任务。</returns>
        public async Task HashSetAsync<T>(
            string key,
            string field,
            T value,
            CancellationToken cancellationToken = default)
        {
            // Field-level Hash methods take the cache key and store the fields under the
            // String-form name from GetKey, not under the ":h" name used for sliding entries.
            CacheKeyValidator.Validate(key);
            // A null field name is rejected before serialization.
            ArgumentNullException.ThrowIfNull(field);

            try
            {
                string json = JsonSerializer.Serialize(value, JsonDefaults.Cache);
                // A name that already holds a String value cannot also hold fields; Redis rejects
                // the command with a type error, which is not a connection exception and is not
                // wrapped.
                await _database.HashSetAsync(GetKey(key), field, json);
                Log.Debug("[RedisCache] HashSet: {Key}:{Field}", key, field);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] HashSet 失败: {Key}:{Field}, 错误: {Error}", key, field, ex.Message);
                throw new Exceptions.CacheException(key, "HashSet", $"缓存 Hash 设置失败: {key}:{field}", ex);
            }
        }

        /// <summary>
        /// 获取 Hash 字段值。
        /// </summary>
        /// <typeparam name="T">值类型。</typeparam>
        /// <param name="key">Hash 键。</param>
        /// <param name="field">Hash 字段名。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>字段值，不存在时返回默认值。</returns>
        public async Task<T?> HashGetAsync<T>(
            string key,
            string field,
            CancellationToken cancellationToken = default)
        {
            CacheKeyValidator.Validate(key);
            ArgumentNullException.ThrowIfNull(field);

            using ICacheTimer? timer = _metrics?.StartTimer();
            try
            {
                // Reads one field from the hash at the String-form name.
                RedisValue value = await _database.HashGetAsync(GetKey(key), field);
                if (!value.HasValue)
                {
                    timer?.MarkMiss();
                    // A missing hash or a missing field both return default and count as a miss.
                    return default;
                }

                timer?.MarkHit();
                // A stored JSON null deserializes to default and is still counted as a hit.
                return JsonSerializer.Deserialize<T>((string)value!, JsonDefaults.Cache);
            }
            catch (RedisConnectionException ex)
            {
                timer?.MarkError();
                Log.Error("[RedisCache] HashGet 失败: {Key}:{Field}, 错误: {Error}", key, field, ex.Message);
                throw new Exceptions.CacheException(key, "HashGet", $"缓存 Hash 获取失败: {key}:{field}", ex);
            }
            catch (JsonException ex)
            {
                // Unlike GetAsync, corrupt field data counts as a miss and is not deleted.
                timer?.MarkMiss();
                Log.Warning("[RedisCache] HashGet 反序列化失败: {Key}:{Field}, 错误: {Error}", key, field, ex.Message);
                return default;
            }
        }

        /// <summary>
        /// 删除 Hash 字段。
        /// </summary>
        /// <param name="key">Hash 键。</param>
        /// <param name="field">Hash 字段名。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>表示异步操作的任务。</returns>
        public async Task HashDeleteAsync(
            string key,
            string field,
            CancellationToken cancellationToken = default)
        {
            CacheKeyValidator.Validate(key);
            ArgumentNullException.ThrowIfNull(field);

            try
            {
                // Deleting a field or hash that does not exist is not an error.
                await _database.HashDeleteAsync(GetKey(key), field);
                Log.Debug("[RedisCache] HashDelete: {Key}:{Field}", key, field);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] HashDelete 失败: {Key}:{Field}, 错误: {Error}", key, field, ex.Message);
                throw new Exceptions.CacheException(key, "HashDelete", $"缓存 Hash 删除失败: {key}:{field}", ex);
            }
        }

        /// <summary>
        /// 获取 Hash 所有字段。
        /// </summary>
        /// <typeparam name="T">值类型。</typeparam>
        /// <param name="key">Hash 键。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>字段名到值的字典。</returns>
        public async Task<Dictionary<string, T?>> HashGetAllAsync<T>(
            string key,
            CancellationToken cancellationToken = default)
        {
            CacheKeyValidator.Validate(key);

            using ICacheTimer? timer = _metrics?.StartTimer();
            try
            {
                // HGETALL returns an empty array for a missing key, the case handled below.
                HashEntry[] hashEntries = await _database.HashGetAllAsync(GetKey(key));
                if (hashEntries.Length == 0)
                {
                    timer?.MarkMiss();
                    // A missing hash returns an empty dictionary and counts as a miss.
                    return [];
                }

                timer?.MarkHit();
                Dictionary<string, T?> result = [];
                foreach (HashEntry entry in hashEntries)
                {
                    try
                    {
                        T? value = JsonSerializer.Deserialize<T>((string)entry.Value!, JsonDefaults.Cache);
                        // Fields whose value deserializes to null are left out, so the result can
                        // hold fewer entries than the hash has fields.
                        if (value != null)
                        {
                            result[entry.Name!] = value;
                        }
                    }
                    catch (JsonException ex)
                    {
                        // A corrupt field is skipped and logged; the remaining fields are still
                        // returned.
                        Log.Warning("[RedisCache] HashGetAll 反序列化失败: {Key}:{Field}, 错误: {Error}", key, entry.Name, ex.Message);
                    }
                }
                return result;
            }
            catch (RedisConnectionException ex)
            {
                timer?.MarkError();
                Log.Error("[RedisCache] HashGetAll 失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new Exceptions.CacheException(key, "HashGetAll", $"缓存 Hash 获取全部失败: {key}", ex);
            }
        }

        /// <summary>
        /// 检查 Hash 字段是否存在。
        /// </summary>
        /// <param name="key">Hash 键。</param>
        /// <param name="field">Hash 字段名。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>存在返回 <see langword="true"/>，否则返回 <see langword="false"/>。</returns>
        public async Task<bool> HashExistsAsync(
            string key,
            string field,
            CancellationToken cancellationToken = default)
        {
            CacheKeyValidator.Validate(key);
            ArgumentNullException.ThrowIfNull(field);

            try
            {
                // False both for a missing field and for a missing hash.
                return await _database.HashExistsAsync(GetKey(key), field);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] HashExists 失败: {Key}:{Field}, 错误: {Error}", key, field, ex.Message);
                throw new Exceptions.CacheException(key, "HashExists", $"缓存 Hash 存在检查失败: {key}:{field}", ex);
            }
        }

        /// <summary>
        /// 获取 Hash 中字段数量。
        /// </summary>
        /// <param name="key">Hash 键。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>字段数量。</returns>
        public async Task<long> HashLengthAsync(
            string key,
            CancellationToken cancellationToken = default)
        {
            CacheKeyValidator.Validate(key);

            try
            {
                // A missing hash has length 0.
                return await _database.HashLengthAsync(GetKey(key));
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] HashLength 失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new Exceptions.CacheException(key, "HashLength", $"缓存 Hash 长度获取失败: {key}", ex);
            }
        }

        /// <summary>
        /// 获取缓存过期时间。
        /// </summary>
        /// <param name="key">缓存键。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>距离过期的时间，键不存在或无过期时间时返回 null。</returns>
        /// <remarks>
        /// Redis 的 TTL 命令版本: 如果键不存在返回 -2,如果键存在但没有过期时间返回 -1。
        /// 返回 null 表示"无过期时间或键不存在",符合常见的缓存抽象。
        /// </remarks>
        public async Task<TimeSpan?> GetExpirationAsync(
            string key,
            CancellationToken cancellationToken = default)
        {
            CacheKeyValidator.Validate(key);

            try
            {
                // Only the String-form name is queried, so a sliding entry stored under the ":h"
                // name reads as null here.
                return await _database.KeyTimeToLiveAsync(GetKey(key));
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] GetExpiration 失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new Exceptions.CacheException(key, "GetExpiration", $"缓存过期时间获取失败: {key}", ex);
            }
        }

        /// <summary>
        /// 批量设置 Hash 字段。
        /// </summary>
        /// <typeparam name="T">值类型。</typeparam>
        /// <param name="key">Hash 键。</param>
        /// <param name="fields">字段名到值的字典。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>表示异步操作的任务。</returns>
        public async Task HashSetManyAsync<T>(
            string key,
            Dictionary<string, T?> fields,
            CancellationToken cancellationToken = default)
        {
            // Validation comes before the null check on fields.
            CacheKeyValidator.Validate(key);
            ArgumentNullException.ThrowIfNull(fields);

            // An empty dictionary returns without a Redis call.
            if (fields.Count == 0)
                return;

            try
            {
                // Every field is serialized before anything is sent; a JsonException here is not
                // caught and nothing is written.
                HashEntry[] hashEntries = fields.Select(f => new HashEntry(
                    f.Key,
                    JsonSerializer.Serialize(f.Value, JsonDefaults.Cache))).ToArray();

                // One command writes all fields, replacing the values of any fields that already
                // exist.
                await _database.HashSetAsync(GetKey(key), hashEntries);
                Log.Debug("[RedisCache] 批量 HashSet: {Key}, {Count} 个字段", key, fields.Count);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] 批量 HashSet 失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new Exceptions.CacheException(key, "HashSetMany", $"缓存批量 Hash 设置失败: {key}", ex);
            }
        }

        /// <summary>
        /// 批量获取 Hash 字段。
        /// </summary>
        /// <typeparam name="T">值类型。</typeparam>
        /// <param name="key">Hash 键。</param>
        /// <param name="fields">字段名集合。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>字段名到值的字典。</returns>
        public async Task<Dictionary<string, T?>> HashGetManyAsync<T>(
            string key,
            IEnumerable<string> fields,
            CancellationToken cancellationToken = default)
        {
            CacheKeyValidator.Validate(key);
            ArgumentNullException.ThrowIfNull(fields);

            // The fields are materialized once so their indexes match the returned values.
            List<string> fieldList = fields.ToList();
            if (fieldList.Count == 0)
                return [];

            using ICacheTimer? timer = _metrics?.StartTimer();
            try
            {
                // Field names are converted in order so values[i] belongs to fieldList[i].
                RedisValue[] redisFields = fieldList.Select(f => (RedisValue)f).ToArray();
                // One call reads all requested fields; a missing field or hash gives an empty
                // value at that index.
                RedisValue[] values = await _database.HashGetAsync(GetKey(key), redisFields);

                Dictionary<string, T?> result = [];
                bool hasHit = false;
                for (int i = 0; i < fieldList.Count; i++)
                {
                    if (values[i].HasValue)
                    {
                        hasHit = true;
                        try
                        {
                            result[fieldList[i]] = JsonSerializer.Deserialize<T>((string)values[i]!, JsonDefaults.Cache);
                        }
                        catch (JsonException ex)
                        {
                            Log.Warning("[RedisCache] Hash 批量反序列化失败: {Key}:{Field}, 错误: {Error}", key, fieldList[i], ex.Message);
                            // A corrupt field is returned as default and still counts as a hit.
                            result[fieldList[i]] = default;
                        }
                    }
                    else
                    {
                        // Unlike HashGetAllAsync, missing fields are included with default, so
                        // every requested field appears in the result.
                        result[fieldList[i]] = default;
                    }
                }

                // One outcome for the whole call: any present field is a hit, none at all is a
                // miss.
                if (hasHit)
                {
                    timer?.MarkHit();
                }
                else
                {
                    timer?.MarkMiss();
                }
                return result;
            }
            catch (RedisConnectionException ex)
            {
                timer?.MarkError();
                Log.Error("[RedisCache] HashGetMany 失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new Exceptions.CacheException(key, "HashGetMany", $"缓存批量 Hash 获取失败: {key}", ex);
            }
        }

        /// <summary>
        /// 批量删除 Hash 字段。
        /// </summary>
        /// <param name="key">Hash 键。</param>
        /// <param name="fields">字段名集合。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>表示异步操作的任务。</returns>
        public async Task HashDeleteManyAsync(
            string key,
            IEnumerable<string> fields,
            CancellationToken cancellationToken = default)
        {
            CacheKeyValidator.Validate(key);
            ArgumentNullException.ThrowIfNull(fields);

            // The fields are materialized before the try, so a null element fails here, outside
            // the CacheException wrapping.
            RedisValue[] redisFields = fields.Select(f => (RedisValue)f).ToArray();
            // An empty field list returns with no Redis call.
            if (redisFields.Length == 0)
                return;

            try
            {
                // One command removes all listed fields; fields that do not exist are ignored.
                await _database.HashDeleteAsync(GetKey(key), redisFields);
                Log.Debug("[RedisCache] 批量 HashDelete: {Key}, {Count} 个字段", key, redisFields.Length);
            }
            catch (RedisConnectionException ex)
            {
                Log.Error("[RedisCache] 批量 HashDelete 失败: {Key}, 错误: {Error}", key, ex.Message);
                throw new Exceptions.CacheException(key, "HashDeleteMany", $"缓存批量 Hash 删除失败: {key}", ex);
            }
        }
    }
}
