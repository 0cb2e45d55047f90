namespace SyleZo.Core.Auth;

/// <summary>
/// 密码验证器接口
/// </summary>
public interface IPasswordValidator
{
    /// <summary>
    /// 验证密码（同步）
    /// </summary>
    PasswordValidationResult Validate(string password);

    /// <summary>
    /// 验证密码（异步）
    /// </summary>
    Task<PasswordValidationResult> ValidateAsync(string password, CancellationToken cancellationToken = default);
}
