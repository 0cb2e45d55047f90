/*
 * Validates CacheOptions by appending one message to errors per broken rule. The checks are
 * independent, so one bad configuration can yield several messages. Type comparisons ignore case,
 * so "redis" counts as Redis.
 */
using SyleZo.Core.Configuration;
using System.Collections.Generic;

namespace SyleZo.Core.Caching.Configuration;
/// <summary>
/// 缓存配置校验器
/// </summary>
public class CacheOptionsValidator : OptionsValidator<CacheOptions>
{
    /// <inheritdoc />
    protected override void ValidateCore(CacheOptions options, List<string> errors)
    {
        // 校验缓存类型
        if (!options.Type.Equals("Memory", StringComparison.OrdinalIgnoreCase) &&
            !options.Type.Equals("Redis", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"Type 必须是 Memory 或 Redis，当前值: {options.Type}");
        }

        // Redis 类型必须配置连接字符串
        if (options.Type.Equals("Redis", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(options.ConnectionString))
        {
            // Without this check, Type=Redis with a blank string would leave IsRedis false even
            // though Redis was requested.
            errors.Add("Type=Redis 时 ConnectionString 不能为空");
        }

        // 校验过期时间
        if (options.DefaultExpirationSeconds < 0)
        {
            // Zero passes, because GetDefaultExpiration turns 0 into null, meaning no default
            // expiration.
            errors.Add($"DefaultExpirationSeconds 不能为负数，当前值: {options.DefaultExpirationSeconds}");
        }

        // 校验并发保护相关配置
        if (options.EnableConcurrencyProtection)
        {
            // Lock settings are checked only while concurrency protection is on. With it off, any
            // lock values pass.
            if (options.LockWaitTimeoutSeconds <= 0)
            {
                errors.Add($"LockWaitTimeoutSeconds 必须大于 0，当前值: {options.LockWaitTimeoutSeconds}");
            }

            if (options.LockExpirySeconds <= 0)
            {
                errors.Add($"LockExpirySeconds 必须大于 0，当前值: {options.LockExpirySeconds}");
            }
        }

        // 校验本地缓存配置
        if (options.LocalCacheMaxItems <= 0)
        {
            errors.Add($"LocalCacheMaxItems 必须大于 0，当前值: {options.LocalCacheMaxItems}");
        }

        // 校验空值缓存配置
        if (options.NullValueTTLSeconds <= 0)
        {
            errors.Add($"NullValueTTLSeconds 必须大于 0，当前值: {options.NullValueTTLSeconds}");
        }

        // 校验 Redis 超时配置
        if (options.ConnectTimeout <= 0)
        {
            // ConnectTimeout and SyncTimeout are both in milliseconds.
            errors.Add($"ConnectTimeout 必须大于 0，当前值: {options.ConnectTimeout}");
        }

        if (options.SyncTimeout <= 0)
        {
            errors.Add($"SyncTimeout 必须大于 0，当前值: {options.SyncTimeout}");
        }

        // 校验过期时间浮动配置
        if (options.ExpirationJitterPercent < 0)
        {
            errors.Add($"ExpirationJitterPercent 不能为负数，当前值: {options.ExpirationJitterPercent}");
        }

        // Values above 50 still add an error, even though ApplyJitter clamps the percentage to 50.
        // For example, 80 yields at most ±50% jitter.
        if (options.ExpirationJitterPercent > 50)
        {
            errors.Add($"ExpirationJitterPercent 不建议超过 50，当前值: {options.ExpirationJitterPercent}（实际会被限制为 50）");
        }
    }
}
