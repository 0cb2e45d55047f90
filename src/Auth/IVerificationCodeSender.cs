namespace SyleZo.Core.Auth;

/// <summary>
/// 验证码发送器接口
/// </summary>
public interface IVerificationCodeSender
{
    /// <summary>
    /// 发送邮件验证码
    /// </summary>
    Task SendEmailCodeAsync(
        string email,
        string code,
        string? templateId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送短信验证码
    /// </summary>
    Task SendSmsCodeAsync(
        string phone,
        string code,
        string? templateId = null,
        CancellationToken cancellationToken = default);
}
