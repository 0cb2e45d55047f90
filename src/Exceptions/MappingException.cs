namespace SyleZo.Core.Exceptions;

/// <summary>
/// 对象映射异常
/// </summary>
public class MappingException : AppFriendlyException
{
    /// <summary>
    /// A mapping failure is a server fault, not a client one, so 500 and System in every
    /// constructor.
    /// </summary>
    public MappingException() { StatusCode = 500; Category = ExceptionCategory.System; }
    public MappingException(string message) : base(message) { StatusCode = 500; Category = ExceptionCategory.System; }
    public MappingException(object errorCode, string message) : base(errorCode, message) { StatusCode = 500; Category = ExceptionCategory.System; }
    public MappingException(object errorCode, string message, params object[] args) : base(errorCode, message, args) { StatusCode = 500; Category = ExceptionCategory.System; }
    public MappingException(string message, Exception innerException) : base(message, innerException) { StatusCode = 500; Category = ExceptionCategory.System; }
}
