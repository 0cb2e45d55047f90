namespace SyleZo.Core.Auth;

/// <summary>
/// Token 刷新服务接口
/// </summary>
public interface ITokenRefreshService
{
    /// <summary>
    /// 使用刷新令牌刷新访问令牌
    /// </summary>
    Task<TokenRefreshResult> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// 存储刷新令牌
    /// </summary>
    Task StoreAsync(string refreshToken, string userId, TimeSpan expiration, CancellationToken cancellationToken = default);

    /// <summary>
    /// 撤销刷新令牌
    /// </summary>
    Task RevokeAsync(string refreshToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// 撤销用户的所有刷新令牌
    /// </summary>
    Task RevokeAllUserTokensAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 验证刷新令牌
    /// </summary>
    Task<(bool IsValid, string? UserId)> ValidateAsync(string refreshToken, CancellationToken cancellationToken = default);
}
