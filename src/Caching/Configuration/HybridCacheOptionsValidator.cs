/*
 * Validates HybridCacheOptions by adding one message to errors for each rule broken. Every check
 * runs regardless of earlier failures. Both ratios use the half-open range (0, 1]: a ratio of 1
 * passes, while 0 or 1.5 fails.
 */
using SyleZo.Core.Configuration;
using System.Collections.Generic;

namespace SyleZo.Core.Caching.Configuration;

/// <summary>
/// 混合缓存配置验证器
/// <para>验证 <see cref="HybridCacheOptions"/> 的配置有效性</para>
/// </summary>
public class HybridCacheOptionsValidator : OptionsValidator<HybridCacheOptions>
{
    /// <summary>
    /// 核心验证逻辑
    /// </summary>
    /// <param name="options">待验证的配置选项</param>
    /// <param name="errors">收集到的错误信息</param>
    protected override void ValidateCore(HybridCacheOptions options, List<string> errors)
    {
        if (options.LocalExpirationSeconds <= 0)
        {
            errors.Add($"LocalExpirationSeconds 必须大于 0，当前值: {options.LocalExpirationSeconds}");
        }

        if (options.LocalMaxItems <= 0)
        {
            errors.Add($"LocalMaxItems 必须大于 0，当前值: {options.LocalMaxItems}");
        }

        // A whitespace-only prefix counts as empty.
        if (string.IsNullOrWhiteSpace(options.KeyPrefix))
        {
            errors.Add("KeyPrefix 不能为空");
        }

        // A null ratio skips this check entirely, since null disables smart local expiration. Only
        // a value that is actually set must fall within range.
        if (options.LocalCacheExpirationRatio.HasValue)
        {
            if (options.LocalCacheExpirationRatio.Value <= 0 || options.LocalCacheExpirationRatio.Value > 1)
            {
                errors.Add($"LocalCacheExpirationRatio 必须在 (0, 1] 范围内，当前值: {options.LocalCacheExpirationRatio.Value}");
            }
        }

        if (options.DefaultDistributedExpirationSeconds <= 0)
        {
            errors.Add($"DefaultDistributedExpirationSeconds 必须大于 0，当前值: {options.DefaultDistributedExpirationSeconds}");
        }

        // This is checked even when EnableSlidingExpiration is false, because the ratio is
        // validated unconditionally.
        if (options.SlidingExpirationRatio <= 0 || options.SlidingExpirationRatio > 1)
        {
            errors.Add($"SlidingExpirationRatio 必须在 (0, 1] 范围内，当前值: {options.SlidingExpirationRatio}");
        }
    }
}
