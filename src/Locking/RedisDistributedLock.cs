using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using StackExchange.Redis;

namespace SyleZo.Core.Locking;

/// <summary>
/// 基于 Redis 的分布式锁实现
/// </summary>
/// <remarks>
/// <para>核心安全特性：锁值随机化（GUID），安全释放使用 Lua 脚本原子操作</para>
/// <para>
/// 加锁：<c>SET key randomValue NX EX expiry</c>
/// </para>
/// <para>
/// 安全释放（Lua）：
/// <code>
/// if redis.call("get", KEYS[1]) == ARGV[1] then
///     return redis.call("del", KEYS[1])
/// else
///     return 0
/// end
/// </code>
/// </para>
/// </remarks>
internal sealed class RedisDistributedLock : IDistributedLock
{
    private readonly IDatabase _database;
    private readonly string _keyPrefix;
    private readonly DistributedLockOptions _options;

    /// <summary>安全释放 Lua 脚本：仅当锁值匹配时才删除</summary>
    private const string ReleaseScript = @"
        if redis.call('GET', KEYS[1]) == ARGV[1] then
            return redis.call('DEL', KEYS[1])
        else
            return 0
        end";

    /// <summary>
    /// 初始化 Redis 分布式锁
    /// </summary>
    /// <param name="connectionMultiplexer">Redis 连接</param>
    /// <param name="options">锁配置选项</param>
    public RedisDistributedLock(IConnectionMultiplexer connectionMultiplexer, DistributedLockOptions? options = null)
    {
        _database = connectionMultiplexer.GetDatabase();
        _options = options ?? new DistributedLockOptions();
        // The prefix is fixed, so every key from LockKeys ends up under "sylezo:lock:" whatever
        // the options say.
        _keyPrefix = "sylezo:lock:";
    }

    /// <inheritdoc />
    public async Task<ILockHandle?> TryAcquireAsync(string key, TimeSpan expiry, CancellationToken cancellationToken = default)
    {
        Ensure.NotNullOrWhiteSpace(key);

        var fullKey = _keyPrefix + key;
        // 生成随机锁值：hostname:processId:GUID
        var lockValue = CreateLockValue();

        // NX makes set-if-absent the acquire step; the expiry frees the key even if the holder
        // never releases it.
        var acquired = await _database.StringSetAsync(fullKey, lockValue, expiry, When.NotExists);
        // A held key returns null rather than throwing; AcquireAsync relies on that to retry.
        if (!acquired)
            return null;

        return new LockHandle(_database, fullKey, lockValue, expiry);
    }

    /// <inheritdoc />
    public async Task<ILockHandle> AcquireAsync(
        string key,
        TimeSpan expiry,
        TimeSpan? waitTimeout = null,
        TimeSpan? retryInterval = null,
        CancellationToken cancellationToken = default)
    {
        Ensure.NotNullOrWhiteSpace(key);

        var timeout = waitTimeout ?? TimeSpan.FromMilliseconds(_options.DefaultTimeoutMs);
        var interval = retryInterval ?? TimeSpan.FromMilliseconds(50);
        // The deadline is wall-clock UTC, so clock changes on this host can shorten or lengthen
        // the wait. With a zero timeout a single attempt is made before a TimeoutException follows.
        var deadline = DateTime.UtcNow + timeout;

        do
        {
            cancellationToken.ThrowIfCancellationRequested();

            var handle = await TryAcquireAsync(key, expiry, cancellationToken);
            if (handle != null)
                return handle;

            // The delay comes after a failed try, so the first attempt is immediate; with the 50
            // ms default a 1 s timeout allows about 20 attempts.
            if (DateTime.UtcNow >= deadline)
                break;
            await Task.Delay(interval, cancellationToken);
        } while (DateTime.UtcNow < deadline);

        throw new TimeoutException($"获取分布式锁超时: {key} (等待 {timeout.TotalSeconds:F1}s)");
    }

    /// <inheritdoc />
    public async Task ExecuteWithLockAsync(
        string key,
        Func<Task> action,
        TimeSpan? expiry = null,
        TimeSpan? waitTimeout = null,
        CancellationToken cancellationToken = default)
    {
        Ensure.NotNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(action);

        var lockExpiry = expiry ?? TimeSpan.FromSeconds(30);
        // await using releases the lock when the action ends or throws; if the action outlasts
        // lockExpiry (30 s by default) the key may already belong to someone else, and release
        // then deletes nothing.
        await using var handle = await AcquireAsync(key, lockExpiry, waitTimeout, null, cancellationToken);
        await action();
    }

    /// <inheritdoc />
    public async Task<T> ExecuteWithLockAsync<T>(
        string key,
        Func<Task<T>> action,
        TimeSpan? expiry = null,
        TimeSpan? waitTimeout = null,
        CancellationToken cancellationToken = default)
    {
        Ensure.NotNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(action);

        var lockExpiry = expiry ?? TimeSpan.FromSeconds(30);
        await using var handle = await AcquireAsync(key, lockExpiry, waitTimeout, null, cancellationToken);
        return await action();
    }

    /// <summary>
    /// 创建锁值（随机化标识）
    /// </summary>
    /// <returns>格式: hostname:processId:GUID</returns>
    private static string CreateLockValue()
    {
        // The GUID makes each acquisition's value distinct, so the release script only deletes a
        // key this handle set; host and process are there to identify the holder.
        return $"{Environment.MachineName}:{Environment.ProcessId}:{Guid.NewGuid():N}";
    }

    /// <summary>
    /// 锁句柄实现
    /// </summary>
    /// <remarks>
    /// 释放和续期均使用 Lua 脚本保证原子性。
    /// 使用 Interlocked 状态字段防止重复释放。
    /// </remarks>
    private sealed class LockHandle : ILockHandle
    {
        private readonly IDatabase _database;
        private int _released; // 0=持有, 1=已释放 (Interlocked.Exchange 原子操作防止重复释放)

        /// <inheritdoc />
        public string Key { get; }

        /// <inheritdoc />
        public string Value { get; }

        /// <inheritdoc />
        public bool IsAcquired => Volatile.Read(ref _released) == 0;

        /// <inheritdoc />
        public DateTime? ExpiresAt { get; private set; }

        /// <inheritdoc />
        public int RenewalCount { get; private set; }

        /// <summary>
        /// 初始化锁句柄
        /// </summary>
        public LockHandle(IDatabase database, string key, string value, TimeSpan expiry)
        {
            _database = database;
            Key = key;
            Value = value;
            // ExpiresAt is computed locally after the SET returns, so it can run slightly later
            // than the real expiry in Redis.
            ExpiresAt = DateTime.UtcNow + expiry;
        }

        /// <inheritdoc />
        public async Task<bool> ExtendAsync(TimeSpan extension, CancellationToken cancellationToken = default)
        {
            // 使用 Lua 脚本原子性地续期：
            // if redis.call("get", KEYS[1]) == ARGV[1] then
            //     PEXPIRE KEYS[1] ARGV[2]
            // else
            //     return 0
            // end
            // 确保只有锁的持有者才能续期
            if (!IsAcquired) return false;

            var script = @"
                if redis.call('GET', KEYS[1]) == ARGV[1] then
                    return redis.call('PEXPIRE', KEYS[1], ARGV[2])
                else
                    return 0
                end";

            var result = (int)await _database.ScriptEvaluateAsync(
                script,
                [Key],
                [Value, (long)extension.TotalMilliseconds]);

            if (result == 1) // PEXPIRE 返回 1 表示设置成功，锁仍然存在
            {
                // The new expiry replaces the old one rather than adding to it: extending by 10 s
                // with 5 s left leaves about 10 s, not 15 s.
                ExpiresAt = DateTime.UtcNow + extension; // 根据 extension 直接计算，无需 PTTL
                RenewalCount++;
                return true;
            }
            return false;
        }

        /// <inheritdoc />
        public async Task ReleaseAsync(CancellationToken cancellationToken = default)
        {
            // 原子 CAS：通过 Interlocked.Exchange 确保只释放一次
            if (Interlocked.Exchange(ref _released, 1) != 0)
                return;

            // Unlike DisposeAsync, failures here are not caught and reach the caller.
            await _database.ScriptEvaluateAsync(ReleaseScript, [Key], [Value]);
        }

        /// <inheritdoc />
        /// <remarks>
        /// 通过 Interlocked.Exchange 防止重复释放。
        /// 不重复释放时执行 Lua 脚本。
        /// </remarks>
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                try
                {
                    await _database.ScriptEvaluateAsync(ReleaseScript, [Key], [Value]);
                }
                catch (Exception ex)
                {
                    // Dispose only logs failures, so leaving a using block never throws; the key
                    // then lapses at its expiry.
                    Log.Warning("[RedisLock] 释放锁失败 (Key={Key}): {Error}", Key, ex.Message);
                }
            }
        }
    }
}
