/*
 * Counts failed logins per identifier in the cache and blocks the identifier once the count
 * reaches MaxFailedAttempts. Two cache entries are kept per identifier: a failure counter that
 * expires after FailureCountExpirationMinutes and a lockout flag that expires after
 * LockoutMinutes. Both keys follow the same UseHashedIdentifier choice, so every method addresses
 * the same pair. Every public method throws on a blank identifier and does nothing when the
 * feature is disabled. A CacheException becomes a logged warning and a neutral result.
 */
using SyleZo.Core.Caching;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Auth;

/// <summary>
/// 登录失败锁定服务实现
/// </summary>
internal sealed class LoginLockoutService : ILoginLockoutService
{
    /// <summary>
    /// 日志记录器
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext<LoginLockoutService>();

    private readonly ICache _cache;
    /// <summary>
    /// Optional. When it is present, failures are counted with its increment call; when it is not,
    /// the count is read and written back through _cache.
    /// </summary>
    private readonly ICacheCounter? _counter;
    /// <summary>
    /// Optional. It is used only to report how long a lockout has left, so without it IsLockedAsync
    /// returns a null remaining time.
    /// </summary>
    private readonly IAdvancedCache? _advancedCache;

    private readonly LoginLockoutOptions _options;

    public LoginLockoutService(
        ICache cache,
        IOptions<LoginLockoutOptions> options,
        ICacheCounter? counter = null,
        IAdvancedCache? advancedCache = null)
    {
        _cache = cache;
        _options = options.Value;
        _counter = counter;
        _advancedCache = advancedCache;
    }

    /// <inheritdoc />
    public async Task<int> RecordFailureAsync(string identifier, CancellationToken cancellationToken = default)
    {
        // The argument check runs before the Enabled check, so a blank identifier throws even when
        // lockout is disabled.
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);

        if (!_options.Enabled)
        {
            // 0 is also returned after a cache failure, so a 0 does not by itself mean that no
            // failures were recorded.
            return 0;
        }

        var failCountKey = GetFailCountKey(identifier);

        try
        {
            int newCount;

            if (_counter != null)
            {
                var expiration = TimeSpan.FromMinutes(_options.FailureCountExpirationMinutes);
                var result = await _counter.IncrementWithExpiryAsync(failCountKey, 1, expiration, cancellationToken);
                newCount = (int)result.NewValue;
            }
            else
            {
                Logger.Debug("非原子递增（未注册 ICacheCounter），高并发场景可能计数不准: Identifier={Identifier}",
                    MaskIdentifier(identifier));
                // Each write passes the full expiration again, so the count lives for
                // FailureCountExpirationMinutes after the latest failure. The first failure relies
                // on GetAsync returning 0 for a missing key.
                var currentCount = await _cache.GetAsync<int>(failCountKey, cancellationToken);
                newCount = currentCount + 1;
                var expiration = TimeSpan.FromMinutes(_options.FailureCountExpirationMinutes);
                await _cache.SetAsync(failCountKey, newCount, expiration, cancellationToken);
            }

            Logger.Debug("登录失败记录: Identifier={Identifier}, Count={Count}",
                MaskIdentifier(identifier), newCount);

            // Locking does not clear the counter. Every further failure at or above the limit
            // writes the lockout flag again with the full duration: with limit 5, failures 5, 6
            // and 7 each set the flag with a 15-minute expiration.
            if (newCount >= _options.MaxFailedAttempts)
            {
                var lockoutKey = GetLockoutKey(identifier);
                var lockoutDuration = TimeSpan.FromMinutes(_options.LockoutMinutes);
                await _cache.SetAsync(lockoutKey, true, lockoutDuration, cancellationToken);

                Logger.Warning("账号已锁定: Identifier={Identifier}, LockoutMinutes={Minutes}",
                    MaskIdentifier(identifier), _options.LockoutMinutes);
            }

            return newCount;
        }
        catch (CacheException ex)
        {
            Logger.Warning("缓存异常，跳过锁定记录: Identifier={Identifier}, Error={Error}",
                MaskIdentifier(identifier), ex.Message);
            return 0;
        }
    }

    /// <inheritdoc />
    public async Task<(bool IsLocked, TimeSpan? Remaining)> IsLockedAsync(string identifier, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);

        if (!_options.Enabled)
        {
            return (false, null);
        }

        var lockoutKey = GetLockoutKey(identifier);

        try
        {
            // A lockout ends when the flag's cache entry expires, which relies on GetAsync<bool>
            // returning false for a missing key.
            var isLocked = await _cache.GetAsync<bool>(lockoutKey, cancellationToken);
            if (!isLocked)
            {
                return (false, null);
            }
            TimeSpan? remaining = null;
            if (_advancedCache != null)
            {
                 remaining = await _advancedCache.GetExpirationAsync(lockoutKey, cancellationToken);
            }

            Logger.Debug("账号已锁定: Identifier={Identifier}, Remaining={Remaining}",
                MaskIdentifier(identifier), remaining);

            return (true, remaining);
        }
        catch (CacheException ex)
        {
            // 缓存异常时，为保证可用性不阻止登录
            Logger.Warning("缓存异常，放行请求: Identifier={Identifier}, Error={Error}",
                MaskIdentifier(identifier), ex.Message);
            return (false, null);
        }
    }

    /// <inheritdoc />
    public async Task<int> GetFailureCountAsync(string identifier, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);

        if (!_options.Enabled)
        {
            return 0;
        }

        var failCountKey = GetFailCountKey(identifier);

        try
        {
            // Returns the raw counter. It keeps rising past MaxFailedAttempts because locking does
            // not reset it.
            return await _cache.GetAsync<int>(failCountKey, cancellationToken);
        }
        catch (CacheException ex)
        {
            Logger.Warning("缓存异常: Identifier={Identifier}, Error={Error}",
                MaskIdentifier(identifier), ex.Message);
            return 0;
        }
    }

    /// <inheritdoc />
    public async Task ResetAsync(string identifier, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);

        if (!_options.Enabled)
        {
            return;
        }

        var failCountKey = GetFailCountKey(identifier);

        try
        {
            // Only the counter is removed. An active lockout flag stays until it expires or
            // UnlockAsync is called.
            await _cache.RemoveAsync(failCountKey, cancellationToken);

            Logger.Debug("失败计数已重置: Identifier={Identifier}", MaskIdentifier(identifier));
        }
        catch (CacheException ex)
        {
            Logger.Warning("缓存异常: Identifier={Identifier}, Error={Error}",
                MaskIdentifier(identifier), ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task UnlockAsync(string identifier, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);

        if (!_options.Enabled)
        {
            return;
        }

        var lockoutKey = GetLockoutKey(identifier);
        var failCountKey = GetFailCountKey(identifier);

        try
        {
            // The flag is removed before the counter. If this first removal throws a
            // CacheException, the counter stays, so with a stored count of 5 and a limit of 5 the
            // next failure makes 6 and locks again at once.
            await _cache.RemoveAsync(lockoutKey, cancellationToken);
            await _cache.RemoveAsync(failCountKey, cancellationToken);

            Logger.Information("账号已解锁: Identifier={Identifier}", MaskIdentifier(identifier));
        }
        catch (CacheException ex)
        {
            Logger.Warning("缓存异常: Identifier={Identifier}, Error={Error}",
                MaskIdentifier(identifier), ex.Message);
        }
    }

    #region 私有方法

    /// <summary>
    /// 获取失败计数缓存键
    /// </summary>
    private string GetFailCountKey(string identifier)
    {
        return _options.UseHashedIdentifier
            ? AuthCacheKeys.LoginFailCountHashed(identifier)
            : AuthCacheKeys.LoginFailCount(identifier);
    }

    /// <summary>
    /// 获取锁定状态缓存键
    /// </summary>
    private string GetLockoutKey(string identifier)
    {
        return _options.UseHashedIdentifier
            ? AuthCacheKeys.LoginLockoutHashed(identifier)
            : AuthCacheKeys.LoginLockout(identifier);
    }

    /// <summary>
    /// 脱敏显示 identifier
    /// </summary>
    private static string MaskIdentifier(string identifier)
    {
        // Identifiers of 4 characters or fewer are fully hidden. Longer ones keep their first and
        // last two characters, so "username01" becomes "us****01".
        if (string.IsNullOrEmpty(identifier) || identifier.Length <= 4)
        {
            return "****";
        }

        return identifier[..2] + "****" + identifier[^2..];
    }

    #endregion
}
