/*
 * Rejects a zero or negative failure limit, lockout length or count expiration, adding one message
 * per bad value with its current value.
 */
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Auth;

/// <summary>
/// 登录失败锁定配置校验器
/// </summary>
public class LoginLockoutOptionsValidator : OptionsValidator<LoginLockoutOptions>
{
    protected override void ValidateCore(LoginLockoutOptions options, List<string> errors)
    {
        // With a limit of 0 the service would lock on the first failure, because it locks when the
        // count is at least this value.
        if (options.MaxFailedAttempts <= 0)
        {
            errors.Add($"MaxFailedAttempts 必须大于 0，当前: {options.MaxFailedAttempts}");
        }

        if (options.LockoutMinutes <= 0)
        {
            errors.Add($"LockoutMinutes 必须大于 0，当前: {options.LockoutMinutes}");
        }

        if (options.FailureCountExpirationMinutes <= 0)
        {
            errors.Add($"FailureCountExpirationMinutes 必须大于 0，当前: {options.FailureCountExpirationMinutes}");
        }
    }
}
