namespace SyleZo.Core.Exceptions;

/// <summary>
/// 未认证异常
/// </summary>
public class UnauthorizedException : AppFriendlyException
{
    /// <summary>
    /// 401 means no valid identity, unlike ForbiddenException's 403. Every constructor sets status
    /// and category.
    /// </summary>
    public UnauthorizedException() { StatusCode = 401; Category = ExceptionCategory.Authentication; }
    public UnauthorizedException(string message) : base(message) { StatusCode = 401; Category = ExceptionCategory.Authentication; }
    public UnauthorizedException(object errorCode, string message) : base(errorCode, message) { StatusCode = 401; Category = ExceptionCategory.Authentication; }
    public UnauthorizedException(object errorCode, string message, params object[] args) : base(errorCode, message, args) { StatusCode = 401; Category = ExceptionCategory.Authentication; }
    public UnauthorizedException(string message, Exception innerException) : base(message, innerException) { StatusCode = 401; Category = ExceptionCategory.Authentication; }
}
