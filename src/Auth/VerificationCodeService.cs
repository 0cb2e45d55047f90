/*
 * Issues, stores, checks and sends one-time codes held in the cache under a key built from a type
 * and a key or target. SendAsync enforces a per-target send interval and a daily count, calls
 * GenerateAsync, records both limits, then hands the code to the optional sender, rolling back the
 * code and interval if sending throws. ValidateAsync counts every attempt before comparing, either
 * in the optional ICacheCounter under the cache key plus ":attempts" or inside the cached entry.
 * GetRemainingAttemptsAsync reads the count from the same place. When the options disable the
 * service, generation returns an empty string and validation returns false.
 */
namespace SyleZo.Core.Auth;

using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using SyleZo.Core.Caching;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using SyleZo.Core.Security.Encryption;

/// <summary>
/// 验证码服务实现
/// </summary>
internal sealed class VerificationCodeService : IVerificationCodeService
{
    private static readonly Microsoft.Extensions.Logging.ILogger Logger = Log.ForContext<VerificationCodeService>();

    private readonly ICache _cache;
    /// <summary>
    /// Whether a counter is present decides where attempt counts are kept for every method below.
    /// </summary>
    private readonly ICacheCounter? _counter;
    private readonly VerificationCodeOptions _options;
    /// <summary>
    /// Without a sender, codes are still generated, stored and returned, just not delivered.
    /// </summary>
    private readonly IVerificationCodeSender? _sender;

    public VerificationCodeService(
        ICache cache,
        IOptions<VerificationCodeOptions> options,
        IVerificationCodeSender? sender = null,
        ICacheCounter? counter = null)
    {
        _cache = cache;
        _options = options.Value;
        _sender = sender;
        _counter = counter;
    }

    public async Task<string> GenerateAsync(
        string type,
        string key,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        if (!_options.Enabled)
        {
            Logger.Warning("验证码服务已禁用");
            // The empty string also flows out of SendAsync, because SendAsync checks the same flag
            // first.
            return string.Empty;
        }

        var code = GenerateCode();
        var cacheKey = GetCacheKey(type, key);
        // A null expiration falls back to ExpirationSeconds, e.g. 300 gives a five-minute code.
        var ttl = expiration ?? TimeSpan.FromSeconds(_options.ExpirationSeconds);

        var codeData = new VerificationCodeData
        {
            Code = code,
            Attempts = 0,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow + ttl
        };

        try
        {
            // ExpiresAt is taken from the same ttl, so the fallback path in ValidateAsync can
            // rewrite the entry with only the time it has left.
            await _cache.SetAsync(cacheKey, codeData, ttl);

            // 新验证码重新开始计算尝试次数
            if (_counter != null)
            {
                // Resetting here stops attempts made against an earlier code for the same key from
                // counting against the new one.
                await _counter.ResetAsync(cacheKey + ":attempts");
            }

            Logger.Debug("验证码已生成: Type={Type}, Key={Key}", type, MaskKey(key));
            return code;
        }
        catch (CacheException ex)
        {
            Logger.Error(ex, "存储验证码失败: Type={Type}, Key={Key}", type, MaskKey(key));
            // The rethrow means SendAsync stops before it sets the interval or daily count.
            throw;
        }
    }

    public async Task<bool> ValidateAsync(
        string type,
        string key,
        string code,
        bool removeOnSuccess = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);

        if (!_options.Enabled)
        {
            Logger.Warning("验证码服务已禁用，验证失败");
            return false;
        }

        var cacheKey = GetCacheKey(type, key);

        try
        {
            var codeData = await _cache.GetAsync<VerificationCodeData>(cacheKey);

            if (codeData == null)
            {
                Logger.Debug("验证码不存在或已过期: Type={Type}, Key={Key}", type, MaskKey(key));
                // A missing or expired code does not count as an attempt.
                return false;
            }

            // 检查尝试次数（使用原子计数器，防止 TOCTOU 竞态条件）
            var attemptsKey = cacheKey + ":attempts";
            int currentAttempts;

            if (_counter != null)
            {
                // 使用原子计数器
                var newAttempts = await _counter.IncrementAsync(attemptsKey, 1, cancellationToken);
                // The attempt is counted before the comparison, so a correct code also uses one
                // up.
                currentAttempts = (int)newAttempts;
            }
            else
            {
                // 回退到非原子方式（仅测试环境使用）
                codeData.Attempts++;
                currentAttempts = codeData.Attempts;
                // Without a counter, the count is kept inside the cached entry. It is rewritten
                // with the time the code has left, so a wrong try does not extend its lifetime.
                var remaining = codeData.ExpiresAt - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero)
                {
                    // An entry already past its ExpiresAt is treated as absent and not written
                    // back.
                    return false;
                }

                await _cache.SetAsync(cacheKey, codeData, remaining, cancellationToken);
            }

            // With MaxAttempts 3, calls one to three are compared; the fourth sees 4 > 3, deletes
            // the code, and any later call finds no entry.
            if (currentAttempts > _options.MaxAttempts)
            {
                Logger.Warning(
                    "验证码尝试次数超限: Type={Type}, Key={Key}, Attempts={Attempts}",
                    type, MaskKey(key), currentAttempts);

                // 验证失败次数过多，删除验证码
                await _cache.RemoveAsync(cacheKey, cancellationToken);
                return false;
            }

            // 验证码比较
            var inputCode = _options.IgnoreCase ? code.ToLowerInvariant() : code;
            // Both sides are lowered with the invariant culture, so "AbC" matches "abc" only when
            // IgnoreCase is set.
            var storedCode = _options.IgnoreCase ? codeData.Code.ToLowerInvariant() : codeData.Code;

            if (inputCode != storedCode)
            {
                Logger.Debug(
                    "验证码错误: Type={Type}, Key={Key}, Attempts={Attempts}",
                    type, MaskKey(key), currentAttempts);
                // A wrong code leaves the entry in place so the user can retry until the limit.
                return false;
            }

            // 验证成功
            if (removeOnSuccess)
            {
                // With removeOnSuccess false the code stays valid, but each further validation
                // still adds an attempt toward MaxAttempts.
                await _cache.RemoveAsync(cacheKey);
                if (_counter != null)
                {
                    // Without a counter the count lives inside the entry just removed, so there is
                    // no separate key to delete.
                    await _cache.RemoveAsync(attemptsKey);
                }
            }

            Logger.Debug("验证码验证成功: Type={Type}, Key={Key}", type, MaskKey(key));
            return true;
        }
        catch (CacheException ex)
        {
            Logger.Warning("验证码验证失败（缓存异常）: Type={Type}, Key={Key}, Error={Error}", type, MaskKey(key), ex.Message);
            // Cache failures here become a plain false, unlike GenerateAsync, which rethrows them.
            return false;
        }
    }

    public async Task<string> SendAsync(
        string type,
        string target,
        string? templateId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentException.ThrowIfNullOrWhiteSpace(target);

        if (!_options.Enabled)
        {
            Logger.Warning("验证码服务已禁用");
            return string.Empty;
        }

        // 检查发送间隔
        var intervalKey = GetIntervalKey(type, target);
        // The interval marker lives for SendIntervalSeconds after each successful send.
        var exists = await _cache.ExistsAsync(intervalKey);

        if (exists)
        {
            Logger.Warning("验证码发送间隔未到: Type={Type}, Target={Target}", type, MaskKey(target));
            throw new RateLimitException("验证码发送过于频繁，请稍后再试");
        }

        // 检查每日发送次数
        var dailyCountKey = GetDailyCountKey(type, target);
        var dailyCount = await _cache.GetAsync<int>(dailyCountKey);

        // With MaxDailyCount 10, a target that has already received 10 codes today is refused on
        // the eleventh request.
        if (dailyCount >= _options.MaxDailyCount)
        {
            Logger.Warning("验证码每日发送次数超限: Type={Type}, Target={Target}", type, MaskKey(target));
            throw new RateLimitException("今日验证码发送次数已达上限");
        }

        // 生成验证码
        var code = await GenerateAsync(type, target);

        // 设置发送间隔
        await _cache.SetAsync(intervalKey, true, TimeSpan.FromSeconds(_options.SendIntervalSeconds));

        // 更新每日发送次数
        var dailyTtl = DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow;
        // The TTL runs to the next UTC midnight, e.g. six hours when sending at 18:00 UTC, and the
        // key also carries the date, so each day starts a fresh count.
        await _cache.SetAsync(dailyCountKey, dailyCount + 1, dailyTtl);

        // 发送验证码（如果有发送器）
        if (_sender != null)
        {
            try
            {
                // Types other than email and sms call neither sender method but still log as sent.
                if (type.Equals("email", StringComparison.OrdinalIgnoreCase))
                {
                    await _sender.SendEmailCodeAsync(target, code, templateId, cancellationToken);
                }
                else if (type.Equals("sms", StringComparison.OrdinalIgnoreCase))
                {
                    await _sender.SendSmsCodeAsync(target, code, templateId, cancellationToken);
                }

                Logger.Information(
                    "验证码已发送: Type={Type}, Target={Target}, TemplateId={TemplateId}", type, MaskKey(target), templateId);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "验证码发送失败: Type={Type}, Target={Target}", type, MaskKey(target));

                // 发送失败时回滚已设置的发送间隔和验证码
                await _cache.RemoveAsync(GetCacheKey(type, target));
                // The daily count is not rolled back, so a failed delivery still uses one of the
                // day's sends.
                await _cache.RemoveAsync(intervalKey);

                throw;
            }
        }
        else
        {
            Logger.Information(
                "验证码已生成（未发送，未注册 IVerificationCodeSender）: Type={Type}, Target={Target}",
                type, MaskKey(target));
        }

        return code;
    }

    public async Task RemoveAsync(
        string type,
        string key,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var cacheKey = GetCacheKey(type, key);
        await _cache.RemoveAsync(cacheKey);
        Logger.Debug("验证码已删除: Type={Type}, Key={Key}", type, MaskKey(key));
    }

    public async Task<bool> ExistsAsync(
        string type,
        string key,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var cacheKey = GetCacheKey(type, key);
        return await _cache.ExistsAsync(cacheKey);
    }

    public async Task<int> GetRemainingAttemptsAsync(
        string type,
        string key,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var cacheKey = GetCacheKey(type, key);
        var codeData = await _cache.GetAsync<VerificationCodeData>(cacheKey);

        if (codeData == null)
        {
            // A missing or expired code reports no attempts left.
            return 0;
        }

        // 使用原子计数器时，尝试次数保存在计数器中
        if (_counter != null)
        {
            var attempts = await _counter.GetValueAsync(cacheKey + ":attempts");
            // With MaxAttempts 5 and a counter at 2 this returns 3; a counter above the limit is
            // clamped to 0.
            return (int)Math.Max(0L, _options.MaxAttempts - attempts);
        }

        return Math.Max(0, _options.MaxAttempts - codeData.Attempts);
    }

    private string GenerateCode()
    {
        var charSet = _options.CharacterSet.ToCharArray();
        var code = new char[_options.CodeLength];
        // 生成更多字节作为缓冲，减少重试概率
        var randomBytes = SecureRandom.GenerateBytes(_options.CodeLength * 2);
        int byteIdx = 0;

        for (int i = 0; i < _options.CodeLength; i++)
        {
            // 拒绝采样：丢弃会导致分布不均的字节
            int maxAllowedValue = 255 - (255 % charSet.Length) - 1;
            byte randomByte;
            do
            {
                // 防止数组越界：当所有字节用完时重新生成
                if (byteIdx >= randomBytes.Length)
                {
                    randomBytes = SecureRandom.GenerateBytes(_options.CodeLength);
                    byteIdx = 0;
                }
                randomByte = randomBytes[byteIdx++];
            } while (randomByte > maxAllowedValue);

            // 使用模运算取得字符
            code[i] = charSet[randomByte % charSet.Length];
        }

        return new string(code);
    }

    private string GetCacheKey(string type, string key)
    {
        // 如果启用哈希密钥，先对 key 进行哈希处理
        if (_options.UseHashedKey)
        {
            // UseHashedKey changes every code key, so codes stored before the setting changes are
            // no longer found.
            return AuthCacheKeys.VerificationCodeHashed(type, key);
        }

        return AuthCacheKeys.VerificationCode(type, key);
    }

    private static string GetIntervalKey(string type, string target)
    {
        // Interval and daily keys always use the SHA-256 hex of the target, whatever UseHashedKey
        // says.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(target));
        return $"sylezo:auth:code_interval:{type}:{HashHelper.ConvertToHexString(hash)}";
    }

    private static string GetDailyCountKey(string type, string target)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(target));
        var date = DateTime.UtcNow.Date.ToString("yyyyMMdd");
        return $"sylezo:auth:code_daily:{type}:{HashHelper.ConvertToHexString(hash)}:{date}";
    }

    private static string MaskKey(string key)
    {
        // Keys of four characters or fewer are fully masked; longer ones keep two characters at
        // each end, e.g. "abcdefgh" becomes "ab****gh".
        if (string.IsNullOrEmpty(key) || key.Length <= 4)
        {
            return "****";
        }

        return key.Substring(0, 2) + "****" + key.Substring(key.Length - 2);
    }

    /// <summary>
    /// 验证码缓存数据
    /// </summary>
    private class VerificationCodeData
    {
        public string Code { get; set; } = string.Empty;
        /// <summary>
        /// Attempts is only read and written when no counter is registered.
        /// </summary>
        public int Attempts { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
    }
}
