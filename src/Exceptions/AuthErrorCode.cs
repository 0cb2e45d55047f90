/*
 * Gives authentication and authorization failures codes in the 2000-2999 range, each tagged
 * through ErrorCodeItemMetadata with a user-facing message and, for some members, an HTTP status
 * such as 401, 403 or 503. LoginFailed carries a {0} placeholder, so its message needs one format
 * argument. The separate AuthFailureReason enum classifies failures for logging and numbers its
 * members from 0 to 12 independently. Its values therefore cannot be cast to AuthErrorCode by
 * number: InvalidToken is 2 there but 2003 here.
 */
namespace SyleZo.Core.Exceptions;

/// <summary>
/// 认证授权相关错误码
/// 范围: 2000-2999
/// </summary>
[ErrorCodeType]
public enum AuthErrorCode
{
    /// <summary>未认证</summary>
    [ErrorCodeItemMetadata("请先登录", StatusCode = 401)]
    Unauthorized = 2001,

    /// <summary>无权限</summary>
    [ErrorCodeItemMetadata("无权限执行此操作", StatusCode = 403)]
    Forbidden = 2002,

    /// <summary>Token无效</summary>
    [ErrorCodeItemMetadata("Token 无效", StatusCode = 401)]
    InvalidToken = 2003,

    /// <summary>Token已过期</summary>
    [ErrorCodeItemMetadata("Token 已过期，请重新登录", StatusCode = 401)]
    TokenExpired = 2004,

    /// <summary>用户已禁用</summary>
    [ErrorCodeItemMetadata("用户已被禁用", StatusCode = 403)]
    UserDisabled = 2005,

    /// <summary>登录失败</summary>
    [ErrorCodeItemMetadata("登录失败: {0}")]
    LoginFailed = 2006,

    /// <summary>密码错误</summary>
    [ErrorCodeItemMetadata("用户名或密码错误")]
    WrongPassword = 2007,

    /// <summary>账号被锁定</summary>
    [ErrorCodeItemMetadata("账号已被锁定，请稍后再试")]
    AccountLocked = 2008,

    /// <summary>验证码错误</summary>
    [ErrorCodeItemMetadata("验证码错误或已过期")]
    InvalidCaptcha = 2009,

    /// <summary>密码已过期</summary>
    [ErrorCodeItemMetadata("密码已过期，请修改密码")]
    PasswordExpired = 2010,

    /// <summary>密码需修改</summary>
    [ErrorCodeItemMetadata("首次登录需修改密码")]
    PasswordChangeRequired = 2011,

    /// <summary>RefreshToken无效</summary>
    [ErrorCodeItemMetadata("RefreshToken 无效", StatusCode = 401)]
    InvalidRefreshToken = 2012,

    /// <summary>RefreshToken已过期</summary>
    [ErrorCodeItemMetadata("RefreshToken 已过期，请重新登录", StatusCode = 401)]
    RefreshTokenExpired = 2013,

    /// <summary>认证服务真正不可用（基础设施故障）</summary>
    [ErrorCodeItemMetadata("认证服务暂时不可用，请稍后重试", StatusCode = 503)]
    ServiceUnavailable = 2014
}

/// <summary>
/// 认证失败原因 - 用于日志记录具体安全事件类型
/// </summary>
public enum AuthFailureReason
{
    /// <summary>
    /// Zero is the default, so an uninitialized AuthFailureReason reads as Unknown.
    /// </summary>
    Unknown = 0,
    InvalidCredentials = 1,
    InvalidToken = 2,
    TokenExpired = 3,
    UserDisabled = 4,
    AccountLocked = 5,
    InvalidCaptcha = 6,
    PasswordExpired = 7,
    PasswordChangeRequired = 8,
    InvalidRefreshToken = 9,
    RefreshTokenExpired = 10,
    /// <summary>
    /// MfaFailed and SessionExpired have no same-named member in AuthErrorCode above.
    /// </summary>
    MfaFailed = 11,
    SessionExpired = 12
}
