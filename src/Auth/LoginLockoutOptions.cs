/*
 * Settings for locking an identifier after repeated login failures, bound from the LoginLockout
 * section and checked by LoginLockoutOptionsValidator.
 */
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Auth;

/// <summary>
/// 登录失败锁定配置
/// </summary>
public class LoginLockoutOptions : IConfigurableOptions, IConfigurableOptions<LoginLockoutOptions>
{
    public const string SectionName = "LoginLockout";

    Type IConfigurableOptions<LoginLockoutOptions>.ValidatorType => typeof(LoginLockoutOptionsValidator);

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The lockout starts when the count reaches this value, not when it exceeds it: with 5, the
    /// fifth failure locks.
    /// </summary>
    public int MaxFailedAttempts { get; set; } = 5;

    
    public int LockoutMinutes { get; set; } = 15;

    /// <summary>
    /// 失败计数过期时间（分钟）- 超过此时间无新的失败则重置计数
    /// 默认 30 分钟
    /// </summary>
    public int FailureCountExpirationMinutes { get; set; } = 30;

    /// <summary>
    /// 使用哈希标识符存储（安全，防止枚举攻击）
    /// 默认 true
    /// </summary>
    public bool UseHashedIdentifier { get; set; } = true;
}
