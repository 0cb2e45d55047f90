/*
 * Checks the verification code settings and adds one message for each out-of-range value.
 */
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Auth;

/// <summary>
/// 验证码配置校验器
/// </summary>
public class VerificationCodeOptionsValidator : OptionsValidator<VerificationCodeOptions>
{
    protected override void ValidateCore(VerificationCodeOptions options, List<string> errors)
    {
        // Both ends are inclusive: 1 and 20 pass, while 0 and 21 fail.
        if (options.CodeLength <= 0 || options.CodeLength > 20)
        {
            errors.Add($"CodeLength 必须在 1-20 之间，当前: {options.CodeLength}");
        }

        if (options.ExpirationSeconds <= 0)
        {
            errors.Add($"ExpirationSeconds 必须大于 0，当前: {options.ExpirationSeconds}");
        }

        if (options.MaxAttempts <= 0)
        {
            errors.Add($"MaxAttempts 必须大于 0，当前: {options.MaxAttempts}");
        }

        // Zero is allowed here, unlike the other counts and durations, which must be positive.
        if (options.SendIntervalSeconds < 0)
        {
            errors.Add($"SendIntervalSeconds 不能为负数，当前: {options.SendIntervalSeconds}");
        }

        if (options.MaxDailyCount <= 0)
        {
            errors.Add($"MaxDailyCount 必须大于 0，当前: {options.MaxDailyCount}");
        }

        // Only a null or empty set is rejected, so a whitespace-only set passes.
        if (string.IsNullOrEmpty(options.CharacterSet))
        {
            errors.Add("CharacterSet 不能为空");
        }
    }
}
