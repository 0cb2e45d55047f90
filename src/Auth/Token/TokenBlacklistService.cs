/*
 * Tracks revoked access tokens and per-user revoke-all timestamps in the shared ICache, keyed
 * through AuthCacheKeys. RevokeAsync stores an entry under a hash of the token, with a TTL taken
 * from the caller, from the token's remaining lifetime, or from a 24-hour fallback. IsRevokedAsync
 * only tests whether that key exists. RevokeAllUserTokensAsync records the revoke time in Unix
 * seconds, and IsTokenVersionExpiredAsync rejects any token issued at or before it. Writes rethrow
 * cache failures, while both checks answer false when the cache fails or the options turn the
 * feature off.
 */
using Microsoft.Extensions.Options;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Logging;

namespace SyleZo.Core.Auth.Token;

/// <summary>
/// Token 黑名单服务
/// </summary>
internal sealed class TokenBlacklistService : ITokenBlacklistService
{
    private static readonly ILogger Logger = Log.ForContext<TokenBlacklistService>();

    private readonly SyleZo.Core.Caching.ICache _cache;
    private readonly TokenBlacklistOptions _options;
    private readonly JwtOptions _jwtOptions;

    public TokenBlacklistService(
        SyleZo.Core.Caching.ICache cache,
        IOptions<TokenBlacklistOptions> options,
        IOptions<JwtOptions> jwtOptions)
    {
        _cache = cache;
        _options = options.Value;
        _jwtOptions = jwtOptions.Value;
    }

    /// <inheritdoc />
    public async Task RevokeAsync(string token, TimeSpan? expiration = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token, nameof(token));

        // When disabled, nothing is written, and IsRevokedAsync also returns false, so revocation
        // has no effect at all.
        if (!_options.Enabled)
        {
            Logger.Debug("Token 黑名单服务已禁用，跳过撤销");
            return;
        }

        // 验证 Token 格式
        if (!IsValidJwtFormat(token))
        {
            // A token without exactly three parts is logged and ignored rather than thrown, so the
            // caller gets no signal that nothing was stored.
            Logger.Warning("尝试撤销无效格式的 Token");
            return;
        }

        // TTL order is: the explicit expiration, else the positive remaining lifetime read from
        // the token, else 24 hours. A token with 90 seconds left and no expiration argument gets a
        // 90-second entry; an already expired one falls through to 24 hours.
        var ttl = expiration ?? CalculateTokenRemainingTtl(token) ?? TimeSpan.FromHours(24);
        var cacheKey = AuthCacheKeys.TokenBlacklistByHash(HashToken(token));

        try
        {
            await _cache.SetAsync(cacheKey, new BlacklistEntry
            {
                RevokedAt = DateTime.UtcNow,
                Reason = "Manual revoke"
            }, ttl, cancellationToken);

            Logger.Information("Token 已撤销: TTL={TTL}", ttl);
        }
        catch (SyleZo.Core.Exceptions.CacheException ex)
        {
            Logger.Error(ex, "撤销 Token 失败（缓存异常）");
            // The failure is logged and rethrown so the caller knows the revoke did not take
            // effect.
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<bool> IsRevokedAsync(string token, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token, nameof(token));

        if (!_options.Enabled)
        {
            return false;
        }

        try
        {
            var cacheKey = AuthCacheKeys.TokenBlacklistByHash(HashToken(token));
            // Only key existence matters here; the stored BlacklistEntry fields are never read
            // back.
            return await _cache.ExistsAsync(cacheKey, CancellationToken.None);
        }
        catch (SyleZo.Core.Exceptions.CacheException ex)
        {
            // 缓存异常时，策略性返回 false（不阻止请求）
            Logger.Warning("检查 Token 黑名单失败（缓存异常），默认返回 false: {Error}", ex.Message);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task RevokeAllUserTokensAsync(string userId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId, nameof(userId));

        if (!_options.Enabled || !_options.EnableUserTokenVersion)
        {
            Logger.Debug("用户 Token 版本功能已禁用，跳过撤销");
            return;
        }

        try
        {
            // 存储当前时间戳（秒，与 Token 的 iat 精度一致）
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The version record lives for the configured refresh-token lifetime; a later call
            // overwrites the timestamp and starts that TTL again.
            var ttl = TimeSpan.FromSeconds(_jwtOptions.RefreshTokenLifetimeSeconds);

            await _cache.SetAsync(
                AuthCacheKeys.UserTokenVersion(userId),
                now,
                ttl,
                cancellationToken);

            Logger.Information("用户所有 Token 已失效: UserId={UserId}", userId);
        }
        catch (SyleZo.Core.Exceptions.CacheException ex)
        {
            Logger.Error(ex, "撤销用户所有 Token 失败（缓存异常）: UserId={UserId}", userId);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<bool> IsTokenVersionExpiredAsync(string userId, DateTime tokenIssuedAt, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId, nameof(userId));

        if (!_options.Enabled || !_options.EnableUserTokenVersion)
        {
            return false;
        }

        try
        {
            // 获取用户的版本时间戳
            var versionTimestamp = await _cache.GetAsync<long>(
                AuthCacheKeys.UserTokenVersion(userId),
                cancellationToken);

            if (versionTimestamp == 0)
            {
                return false; // 没有版本记录，Token 有效
            }

            // Converts the revoke time to a UTC DateTime for comparison. With a revoke at Unix
            // second 100, a token issued at second 100 counts as expired and one issued at second
            // 101 does not.
            var versionTime = DateTimeOffset.FromUnixTimeSeconds(versionTimestamp).UtcDateTime;

            // iat and the revoke time both have whole seconds, so a token issued in the revoke's
            // own second is refused too.
            var expired = tokenIssuedAt <= versionTime;

            if (expired)
            {
                Logger.Debug("Token 版本已过期: UserId={UserId}, TokenIssuedAt={TokenIssuedAt}, VersionTime={VersionTime}",
                    userId, tokenIssuedAt, versionTime);
            }

            return expired;
        }
        catch (SyleZo.Core.Exceptions.CacheException ex)
        {
            // 缓存异常时，策略性返回 false（不阻止请求）
            Logger.Warning("检查用户 Token 版本失败（缓存异常）: UserId={UserId}, Error={Error}", userId, ex.Message);
            return false;
        }
    }

    #region 私有方法

    private TimeSpan? CalculateTokenRemainingTtl(string token)
    {
        var remainingSeconds = JwtParser.GetRemainingSeconds(token);
        // Zero or negative remaining time yields null, so RevokeAsync falls back to its 24-hour
        // TTL.
        return remainingSeconds > 0 ? TimeSpan.FromSeconds(remainingSeconds) : null;
    }

    private static bool IsValidJwtFormat(string token)
    {
        var parts = token.Split('.');
        // No decoding or signature check happens here; "a.b.c" passes.
        return parts.Length == 3; // header.payload.signature
    }

    private static string HashToken(string token)
    {
        // 使用哈希值，避免缓存键中包含敏感的 Token 本身
        return AuthCacheKeys.ComputeTokenHash(token);
    }

    #endregion
}

/// <summary>
/// 黑名单条目
/// </summary>
internal class BlacklistEntry
{
    /// <summary>
    /// Stored as the value under a blacklist key. RevokeAsync sets RevokedAt to UTC now and Reason
    /// to "Manual revoke".
    /// </summary>
    public DateTime RevokedAt { get; set; }
    public string Reason { get; set; } = string.Empty;
}
