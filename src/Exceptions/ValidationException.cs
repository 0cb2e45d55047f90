namespace SyleZo.Core.Exceptions;

/// <summary>
/// 验证异常（参数或数据校验失败）
/// </summary>
public class ValidationException : AppFriendlyException
{
    /// <summary>
    /// Every constructor sets 400 and Validation; a new constructor has to do the same.
    /// </summary>
    public ValidationException() { StatusCode = 400; Category = ExceptionCategory.Validation; }
    public ValidationException(string message) : base(message) { StatusCode = 400; Category = ExceptionCategory.Validation; }
    public ValidationException(object errorCode, string message) : base(errorCode, message) { StatusCode = 400; Category = ExceptionCategory.Validation; }
    public ValidationException(object errorCode, string message, params object[] args) : base(errorCode, message, args) { StatusCode = 400; Category = ExceptionCategory.Validation; }
    public ValidationException(string message, Exception innerException) : base(message, innerException) { StatusCode = 400; Category = ExceptionCategory.Validation; }
}
