namespace SyleZo.Core.Exceptions;

/// <summary>
/// 资源不存在异常
/// </summary>
public class NotFoundException : AppFriendlyException
{
    /// <summary>
    /// Every constructor sets 404 and Resource. The type-and-id constructor chains through the
    /// errorCode overload, so it gets them too: typeof(Order) and 42 give "Order with id '42' was
    /// not found".
    /// </summary>
    public NotFoundException() { StatusCode = 404; Category = ExceptionCategory.Resource; }
    public NotFoundException(string message) : base(message) { StatusCode = 404; Category = ExceptionCategory.Resource; }
    public NotFoundException(object errorCode, string message) : base(errorCode, message) { StatusCode = 404; Category = ExceptionCategory.Resource; }
    public NotFoundException(object errorCode, string message, params object[] args) : base(errorCode, message, args) { StatusCode = 404; Category = ExceptionCategory.Resource; }
    public NotFoundException(string message, Exception innerException) : base(message, innerException) { StatusCode = 404; Category = ExceptionCategory.Resource; }

    /// <summary>
    /// 按资源类型与标识创建（消息："{类型名} with id '{id}' was not found"）
    /// </summary>
    public NotFoundException(Type resourceType, object resourceId)
        : this(CommonErrorCode.NotFound, $"{resourceType.Name} with id '{resourceId}' was not found") { }
}
