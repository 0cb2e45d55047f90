/*
 * Checks only the skip paths: each must be non-blank and start with '/', and each error names the
 * list index, such as SkipPaths[2]. The boolean settings are not checked.
 */
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Auth;

/// <summary>
/// Token 黑名单配置校验器
/// </summary>
public class TokenBlacklistOptionsValidator : OptionsValidator<TokenBlacklistOptions>
{
    protected override void ValidateCore(TokenBlacklistOptions options, List<string> errors)
    {
        // A null list is accepted and produces no errors.
        if (options.SkipPaths != null)
        {
            for (var i = 0; i < options.SkipPaths.Count; i++)
            {
                var path = options.SkipPaths[i];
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
