/*
 * Represents a failed authentication as an AppFriendlyException whose error code is an
 * AuthErrorCode, whose status comes from that code, and whose category and severity are fixed to
 * Authentication and Low. Each constructor stores the code in the base ErrorCode, which the
 * ErrorCode property casts back. Each also derives or accepts an AuthFailureReason and copies it
 * into ExtraData. The static Throw helpers pair a fixed Chinese message with one code each and
 * always throw; none of them returns.
 */
namespace SyleZo.Core.Exceptions;

/// <summary>
/// 认证异常（认证失败）
/// </summary>
public class AuthenticationException : AppFriendlyException
{
    /// <summary>
    /// 认证错误码
    /// </summary>
    /// <remarks>Stored in <see cref="AppFriendlyException.ErrorCode"/>, which Result and UnifyContext read.</remarks>
    public new AuthErrorCode ErrorCode => (AuthErrorCode)base.ErrorCode!;

    /// <summary>
    /// 认证失败原因
    /// </summary>
    public AuthFailureReason Reason { get; }

    /// <summary>
    /// 初始化认证异常
    /// </summary>
    /// <param name="message">错误消息</param>
    /// <param name="errorCode">认证错误码</param>
    public AuthenticationException(string message, AuthErrorCode errorCode = AuthErrorCode.Unauthorized)
        : base(message)
    {
        // The shadowing ErrorCode property unboxes this value, so replacing it later with
        // something other than an AuthErrorCode makes that property throw InvalidCastException on
        // read.
        base.ErrorCode = errorCode;
        // Several codes share a reason: WrongPassword and LoginFailed both give
        // InvalidCredentials, while Unauthorized, Forbidden and any unlisted code give Unknown, so
        // ThrowWrongPassword ends with Reason InvalidCredentials.
        Reason = MapErrorCodeToReason(errorCode);
        StatusCode = errorCode.GetStatusCode();
        Category = ExceptionCategory.Authentication;
        Severity = ExceptionSeverity.Low;
        // ExtraData is replaced, not merged, so it holds exactly two entries: the code as its
        // integer value and the reason's enum name, e.g. "TokenExpired" for TokenExpired.
        ExtraData = new Dictionary<string, object>
        {
            ["code"] = (int)errorCode,
            ["reason"] = Reason.ToString()
        };
    }

    /// <summary>
    /// 初始化认证异常（指定具体原因）
    /// </summary>
    /// <param name="message">错误消息</param>
    /// <param name="errorCode">认证错误码</param>
    /// <param name="reason">认证失败原因</param>
    public AuthenticationException(string message, AuthErrorCode errorCode, AuthFailureReason reason)
        : base(message)
    {
        base.ErrorCode = errorCode;
        // Here the caller's reason is kept as given even if it differs from what the code would
        // map to, e.g. Unauthorized with AccountLocked.
        Reason = reason;
        StatusCode = errorCode.GetStatusCode();
        Category = ExceptionCategory.Authentication;
        Severity = ExceptionSeverity.Low;
        ExtraData = new Dictionary<string, object>
        {
            ["code"] = (int)errorCode,
            ["reason"] = reason.ToString()
        };
    }

    /// <summary>
    /// 将错误码映射为失败原因
    /// </summary>
    private static AuthFailureReason MapErrorCodeToReason(AuthErrorCode errorCode) => errorCode switch
    {
        AuthErrorCode.Unauthorized => AuthFailureReason.Unknown,
        AuthErrorCode.Forbidden => AuthFailureReason.Unknown,
        AuthErrorCode.InvalidToken => AuthFailureReason.InvalidToken,
        AuthErrorCode.TokenExpired => AuthFailureReason.TokenExpired,
        AuthErrorCode.UserDisabled => AuthFailureReason.UserDisabled,
        AuthErrorCode.LoginFailed => AuthFailureReason.InvalidCredentials,
        AuthErrorCode.WrongPassword => AuthFailureReason.InvalidCredentials,
        AuthErrorCode.AccountLocked => AuthFailureReason.AccountLocked,
        AuthErrorCode.InvalidCaptcha => AuthFailureReason.InvalidCaptcha,
        AuthErrorCode.PasswordExpired => AuthFailureReason.PasswordExpired,
        AuthErrorCode.PasswordChangeRequired => AuthFailureReason.PasswordChangeRequired,
        AuthErrorCode.InvalidRefreshToken => AuthFailureReason.InvalidRefreshToken,
        AuthErrorCode.RefreshTokenExpired => AuthFailureReason.RefreshTokenExpired,
        _ => AuthFailureReason.Unknown
    };

    /// <summary>
    /// 创建无效Token异常
    /// </summary>
    public static void ThrowInvalidToken() =>
        throw new AuthenticationException("Token 无效", AuthErrorCode.InvalidToken);

    /// <summary>
    /// 创建Token过期异常
    /// </summary>
    public static void ThrowTokenExpired() =>
        throw new AuthenticationException("Token 已过期", AuthErrorCode.TokenExpired);

    /// <summary>
    /// 创建用户禁用异常
    /// </summary>
    public static void ThrowUserDisabled() =>
        throw new AuthenticationException("用户已被禁用", AuthErrorCode.UserDisabled);

    /// <summary>
    /// 创建账户锁定异常
    /// </summary>
    public static void ThrowAccountLocked() =>
        throw new AuthenticationException("账号已被锁定", AuthErrorCode.AccountLocked);

    /// <summary>
    /// 创建密码错误异常
    /// </summary>
    public static void ThrowWrongPassword() =>
        throw new AuthenticationException("密码错误", AuthErrorCode.WrongPassword);

    /// <summary>
    /// 创建用户名或密码错误异常
    /// </summary>
    public static void ThrowInvalidCredentials() =>
        throw new AuthenticationException("用户名或密码错误", AuthErrorCode.LoginFailed);

    /// <summary>
    /// 创建验证码错误异常
    /// </summary>
    public static void ThrowInvalidCaptcha() =>
        throw new AuthenticationException("验证码错误或已过期", AuthErrorCode.InvalidCaptcha);
}
