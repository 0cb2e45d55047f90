/*
 * Checks the password rule settings for consistency and records each violated rule as a separate
 * message.
 */
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Auth;

/// <summary>
/// 密码验证配置校验器
/// </summary>
public class PasswordValidatorOptionsValidator : OptionsValidator<PasswordValidatorOptions>
{
    protected override void ValidateCore(PasswordValidatorOptions options, List<string> errors)
    {
        if (options.MinLength < 1)
        {
            errors.Add($"MinLength 必须大于 0，当前: {options.MinLength}");
        }

        // This check runs even when MinLength is invalid. MinLength 0 with MaxLength 0 reports
        // only the MinLength error, while MinLength 8 with MaxLength 6 reports this one.
        if (options.MaxLength < options.MinLength)
        {
            errors.Add($"MaxLength ({options.MaxLength}) 不能小于 MinLength ({options.MinLength})");
        }

        if (options.MinUniqueChars < 1)
        {
            errors.Add($"MinUniqueChars 必须大于 0，当前: {options.MinUniqueChars}");
        }

        if (string.IsNullOrEmpty(options.SpecialChars) && options.RequireSpecialChar)
        {
            errors.Add("RequireSpecialChar 为 true 时，SpecialChars 不能为空");
        }
    }
}
