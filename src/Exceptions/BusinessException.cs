/*
 * Marks expected business-rule failures: every constructor forwards to AppFriendlyException and
 * then sets HTTP status 400 and the Business category.
 */
namespace SyleZo.Core.Exceptions;

/// <summary>
/// 业务异常基类（可预期异常）
/// </summary>
/// <remarks>
/// 推荐使用 <see cref="ErrorCodeExtensions.ToException{TEnum}"/> 来创建异常，
/// 可自动从枚举定义中获取错误消息和状态码：
/// <code>
/// throw SysErrorCode.UserNotFound.ToException();
/// throw OrderErrorCode.NotFound.ToException(orderId);
/// </code>
/// </remarks>
public class BusinessException : AppFriendlyException
{
    /// <summary>
    /// These defaults are set in the constructor body, so an object initializer such as StatusCode
    /// = 501 at the call site runs afterwards and replaces them.
    /// </summary>
    public BusinessException() { StatusCode = 400; Category = ExceptionCategory.Business; }
    public BusinessException(string message) : base(message) { StatusCode = 400; Category = ExceptionCategory.Business; }
    public BusinessException(object errorCode, string message) : base(errorCode, message) { StatusCode = 400; Category = ExceptionCategory.Business; }
    public BusinessException(object errorCode, string message, params object[] args) : base(errorCode, message, args) { StatusCode = 400; Category = ExceptionCategory.Business; }
    public BusinessException(string message, Exception innerException) : base(message, innerException) { StatusCode = 400; Category = ExceptionCategory.Business; }
}
