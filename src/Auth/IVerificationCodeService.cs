namespace SyleZo.Core.Auth;

/// <summary>
/// 验证码服务接口
/// </summary>
public interface IVerificationCodeService
{
    /// <summary>
    /// 生成验证码
    /// </summary>
    Task<string> GenerateAsync(
        string type,
        string key,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 验证验证码
    /// </summary>
    Task<bool> ValidateAsync(
        string type,
        string key,
        string code,
        bool removeOnSuccess = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送验证码
    /// </summary>
    Task<string> SendAsync(
        string type,
        string target,
        string? templateId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 删除验证码
    /// </summary>
    Task RemoveAsync(
        string type,
        string key,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 检查验证码是否存在
    /// </summary>
    Task<bool> ExistsAsync(
        string type,
        string key,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取剩余尝试次数
    /// </summary>
    Task<int> GetRemainingAttemptsAsync(
        string type,
        string key,
        CancellationToken cancellationToken = default);
}
