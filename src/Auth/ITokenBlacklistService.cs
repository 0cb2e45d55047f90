namespace SyleZo.Core.Auth;

/// <summary>
/// Token 黑名单服务接口
/// </summary>
public interface ITokenBlacklistService
{
    /// <summary>
    /// 将 Token 加入黑名单
    /// </summary>
    Task RevokeAsync(string token, TimeSpan? expiration = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 检查 Token 是否在黑名单中
    /// </summary>
    Task<bool> IsRevokedAsync(string token, CancellationToken cancellationToken = default);

    /// <summary>
    /// 将用户的所有 Token 加入黑名单
    /// </summary>
    Task RevokeAllUserTokensAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 检查 Token 是否在用户撤销检查点之前签发
    /// </summary>
    Task<bool> IsTokenVersionExpiredAsync(string userId, DateTime tokenIssuedAt, CancellationToken cancellationToken = default);
}
