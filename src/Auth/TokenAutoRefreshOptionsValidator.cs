/*
 * Requires a positive refresh threshold and checks each skip path, reporting problems by list
 * index so the failing entry can be found.
 */
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Auth;

/// <summary>
/// Token 自动续期配置校验器
/// </summary>
public class TokenAutoRefreshOptionsValidator : OptionsValidator<TokenAutoRefreshOptions>
{
    protected override void ValidateCore(TokenAutoRefreshOptions options, List<string> errors)
    {
        if (options.RefreshThresholdSeconds <= 0)
        {
            errors.Add($"RefreshThresholdSeconds 必须大于 0，当前: {options.RefreshThresholdSeconds}");
        }

        if (options.SkipPaths != null)
        {
            for (var i = 0; i < options.SkipPaths.Count; i++)
            {
                var path = options.SkipPaths[i];
                // Paths are not trimmed, so " /api" passes the blank check but fails the
                // leading-slash check. A null list is skipped entirely.
                if (string.IsNullOrWhiteSpace(path))
                {
                    errors.Add($"SkipPaths[{i}] 不能为空字符串");
                }
                else if (!path.StartsWith('/'))
                {
                    errors.Add($"SkipPaths[{i}] '{path}' 必须以 '/' 开头");
                }
            }
        }
    }
}
