using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Auth;

/// <summary>
/// Token 刷新結果
/// </summary>
public class TokenRefreshResult
{
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 新的 Access Token
    /// </summary>
    public string? AccessToken { get; set; }

    /// <summary>
    /// 新的 Refresh Token
    /// </summary>
    public string? RefreshToken { get; set; }

    /// <summary>
    /// 用户 ID
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// 错误码
    /// </summary>
    public AuthErrorCode? ErrorCode { get; set; }

    /// <summary>
    /// 错误消息
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 创建成功结果
    /// </summary>
    public static TokenRefreshResult Succeeded(string accessToken, string refreshToken, string userId) => new()
    {
        Success = true,
        AccessToken = accessToken,
        RefreshToken = refreshToken,
        UserId = userId
    };

    /// <summary>
    /// 创建失败结果
    /// </summary>
    public static TokenRefreshResult Failed(AuthErrorCode errorCode, string? errorMessage = null) => new()
    {
        Success = false,
        ErrorCode = errorCode,
        ErrorMessage = errorMessage ?? errorCode.GetMessage()
    };
}
