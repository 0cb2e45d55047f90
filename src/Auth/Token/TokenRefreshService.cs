/*
 * Exchanges a refresh token for a new access token and keeps the refresh tokens themselves as
 * RefreshTokenEntry values in ICache. RefreshAsync validates through ValidateAsync, which needs a
 * stored entry and asks ITokenBlacklistService whether a revoke-all came after the entry's issue
 * time, then hands off to RefreshCoreAsync. With rotation on, RefreshCoreAsync deletes the old
 * entry, issues a new refresh token and stores it through StoreAsync. With rotation off, the old
 * token stays usable and no new refresh token is returned. When rotation is on and an
 * IDistributedLock is supplied, the exchange runs under a per-user lock with a second validation
 * inside it.
 */
using System.Security.Claims;
using Microsoft.Extensions.Options;
using SyleZo.Core.Caching;
using SyleZo.Core.Locking;
using SyleZo.Core.Logging;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Auth.Token;

/// <summary>
/// Token 自动刷新服务
/// 支持可选的分布式锁：当注册了 IDistributedLock 时，启用 RefreshToken 轮换的并发安全保护
/// </summary>
internal sealed class TokenRefreshService : ITokenRefreshService
{
    private readonly ICache _cache;
    private readonly ITokenBlacklistService _blacklistService;
    private readonly IJwtGenerator _jwtGenerator;
    private readonly JwtOptions _jwtOptions;
    private readonly TokenAutoRefreshOptions _refreshOptions;

    /// <summary>
    /// 分布式锁（可选）。仅在启用 RotateRefreshToken 且注册了 IDistributedLock 时使用。
    /// </summary>
    private readonly IDistributedLock? _distributedLock;

    /// <summary>
    /// RefreshToken 轮换锁的超时时间
    /// </summary>
    private static readonly TimeSpan RefreshLockTtl = TimeSpan.FromSeconds(30);

    public TokenRefreshService(
        ICache cache,
        ITokenBlacklistService blacklistService,
        IJwtGenerator jwtGenerator,
        IOptions<JwtOptions> jwtOptions,
        IOptions<TokenAutoRefreshOptions> refreshOptions,
        IDistributedLock? distributedLock = null)
    {
        _cache = cache;
        _blacklistService = blacklistService;
        _jwtGenerator = jwtGenerator;
        _jwtOptions = jwtOptions.Value;
        _refreshOptions = refreshOptions.Value;
        _distributedLock = distributedLock;
    }

    /// <inheritdoc />
    public async Task<TokenRefreshResult> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken, nameof(refreshToken));

        try
        {
            var (isValid, userId) = await ValidateAsync(refreshToken, cancellationToken);
            // A failed check and an entry without a user both end in the same InvalidRefreshToken
            // result.
            if (!isValid || string.IsNullOrEmpty(userId))
            {
                Log.Warning("RefreshToken 无效或已过期");
                return TokenRefreshResult.Failed(AuthErrorCode.InvalidRefreshToken);
            }

            // 如果启用了 RefreshToken 轮换且有分布式锁，使用锁保护整个刷新过程
            if (_refreshOptions.RotateRefreshToken && _distributedLock != null)
            {
                // The lock key is built from the user id, not the token, so refreshes of different
                // tokens for the same user are also serialized.
                var lockKey = LockKeys.Resource("refresh-token", userId);
                await using var handle = await _distributedLock.AcquireAsync(
                    lockKey, RefreshLockTtl, cancellationToken: cancellationToken);

                // 在锁内再次验证（双重检查：防止并发请求同时通过首次验证后使用同一个 RefreshToken）
                var (stillValid, checkUserId) = await ValidateAsync(refreshToken, cancellationToken);
                // The first request to get the lock removes the old entry in RefreshCoreAsync, so
                // a second request holding the same token fails this re-check once it gets the
                // lock. The await using releases the handle only after RefreshCoreAsync returns.
                if (!stillValid || checkUserId != userId)
                {
                    Log.Information("RefreshToken 已被并发请求轮换，拒绝重复刷新: UserId={UserId}", userId);
                    return TokenRefreshResult.Failed(AuthErrorCode.InvalidRefreshToken, "Token 已刷新，请使用新 Token");
                }

                // 轮换逻辑：旧 Token 作废，生成新 Token（全部在锁保护下）
                return await RefreshCoreAsync(refreshToken, userId, cancellationToken);
            }

            // 不启用轮换或无分布式锁时，直接刷新
            return await RefreshCoreAsync(refreshToken, userId, cancellationToken);
        }
        catch (CacheException ex)
        {
            // 缓存异常时返回服务暂时不可用
            Log.Error(ex, "Token 刷新失败（缓存异常）");
            // Cache failures from any step, including those from RevokeAsync and StoreAsync,
            // become InvalidRefreshToken with a retry message. Any other exception, such as one
            // from the lock or the token generator, becomes plain InvalidRefreshToken.
            return TokenRefreshResult.Failed(AuthErrorCode.InvalidRefreshToken, "服务暂时不可用，请稍后重试");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Token 刷新失败");
            return TokenRefreshResult.Failed(AuthErrorCode.InvalidRefreshToken);
        }
    }

    /// <summary>
    /// 核心刷新逻辑（支持可选轮换）。分布式锁包裹由调用方控制。
    /// </summary>
    private async Task<TokenRefreshResult> RefreshCoreAsync(string refreshToken, string userId, CancellationToken cancellationToken)
    {
        // 轮换逻辑：旧 Token 作废，生成新 Token
        if (_refreshOptions.RotateRefreshToken)
        {
            // The old entry is removed before anything new is issued, so an exception later in
            // this method still leaves the old token unusable.
            await RevokeAsync(refreshToken, cancellationToken);
        }

        // 生成新的 Access Token
        var newAccessToken = _jwtGenerator.GenerateAccessToken(
            userId,
            _jwtOptions,
            null);

        // 使用 JwtGenerator 统一生成 Refresh Token
        string? newRefreshToken = null;
        if (_refreshOptions.RotateRefreshToken)
        {
            var refreshTokenResult = _jwtGenerator.GenerateRefreshToken(userId, _jwtOptions);
            newRefreshToken = refreshTokenResult.Token;
            // 计算剩余有效期
            var remainingTtl = refreshTokenResult.ExpiresAt - DateTime.UtcNow;
            // The cache TTL is ExpiresAt minus now, so the stored entry lapses about when the new
            // token itself expires.
            await StoreAsync(newRefreshToken, userId, remainingTtl, cancellationToken);
            Log.Debug("RefreshToken 已轮换: UserId={UserId}", userId);
        }

        Log.Information("Token 刷新成功: UserId={UserId}", userId);

        // newRefreshToken is null when rotation is off, and the caller goes on using its existing
        // refresh token.
        return TokenRefreshResult.Succeeded(newAccessToken, newRefreshToken, userId);
    }

    /// <inheritdoc />
    public async Task StoreAsync(string refreshToken, string userId, TimeSpan expiration, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken, nameof(refreshToken));
        ArgumentException.ThrowIfNullOrWhiteSpace(userId, nameof(userId));

        try
        {
            var cacheKey = AuthCacheKeys.RefreshToken(refreshToken);
            // The issue time lets ValidateAsync refuse tokens stored before a revoke-all
            var entry = new RefreshTokenEntry(userId, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            await _cache.SetAsync(cacheKey, entry, expiration, cancellationToken);
            Log.Debug("RefreshToken 已存储: UserId={UserId}", userId);
        }
        catch (CacheException ex)
        {
            Log.Error(ex, "存储 RefreshToken 失败: UserId={UserId}", userId);
            // Cache failures are rethrown; inside RefreshAsync they become the retry message.
            throw;
        }
    }

    /// <inheritdoc />
    public async Task RevokeAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken, nameof(refreshToken));

        var cacheKey = AuthCacheKeys.RefreshToken(refreshToken);
        // No try/catch here, so cache failures propagate to the caller.
        await _cache.RemoveAsync(cacheKey, cancellationToken);
        Log.Debug("RefreshToken 已撤销");
    }

    /// <inheritdoc />
    public async Task RevokeAllUserTokensAsync(string userId, CancellationToken cancellationToken = default)
    {
        // Only the user's version timestamp changes. Stored refresh entries stay in the cache and
        // are rejected later by ValidateAsync's issue-time check.
        await _blacklistService.RevokeAllUserTokensAsync(userId, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<(bool IsValid, string? UserId)> ValidateAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken, nameof(refreshToken));

        try
        {
            var cacheKey = AuthCacheKeys.RefreshToken(refreshToken);
            var entry = await _cache.GetAsync<RefreshTokenEntry>(cacheKey, cancellationToken);

            // A missing entry and an entry with an empty UserId both count as invalid.
            if (string.IsNullOrEmpty(entry?.UserId))
            {
                return (false, null);
            }

            // 用户 Token 版本：RevokeAllUserTokensAsync 之前签发的 RefreshToken 失效
            var issuedAt = DateTimeOffset.FromUnixTimeSeconds(entry.IssuedAt).UtcDateTime;
            // Issue time is in whole seconds, so an entry stored in the same second as a
            // revoke-all is also rejected. Cache failures inside this call are handled by the
            // blacklist service and count as not expired.
            if (await _blacklistService.IsTokenVersionExpiredAsync(entry.UserId, issuedAt, cancellationToken))
            {
                return (false, null);
            }

            return (true, entry.UserId);
        }
        catch (CacheException ex)
        {
            Log.Warning("验证 RefreshToken 失败（缓存异常）: {Error}", ex.Message);
            // A cache failure here makes the token invalid, so RefreshAsync reports plain
            // InvalidRefreshToken rather than the retry message.
            return (false, null);
        }
    }
}

/// <summary>
/// RefreshToken 缓存条目：所属用户与签发时间（Unix 秒）
/// </summary>
internal sealed record RefreshTokenEntry(string UserId, long IssuedAt);
