namespace SyleZo.Core.Exceptions;

/// <summary>
/// 禁止访问异常（无权限）
/// </summary>
public class ForbiddenException : AppFriendlyException
{
    /// <summary>
    /// Every constructor sets 403 and Authorization itself; a new constructor must set both, or it
    /// keeps the base defaults.
    /// </summary>
    public ForbiddenException() { StatusCode = 403; Category = ExceptionCategory.Authorization; }
    public ForbiddenException(string message) : base(message) { StatusCode = 403; Category = ExceptionCategory.Authorization; }
    public ForbiddenException(object errorCode, string message) : base(errorCode, message) { StatusCode = 403; Category = ExceptionCategory.Authorization; }
    public ForbiddenException(object errorCode, string message, params object[] args) : base(errorCode, message, args) { StatusCode = 403; Category = ExceptionCategory.Authorization; }
    public ForbiddenException(string message, Exception innerException) : base(message, innerException) { StatusCode = 403; Category = ExceptionCategory.Authorization; }
}
