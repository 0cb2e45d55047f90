namespace SyleZo.Core.Exceptions;

/// <summary>
/// 限流异常（请求过于频繁）
/// </summary>
public class RateLimitException : AppFriendlyException
{
    /// <summary>
    /// 429 but the Business category, so throttling is not reported as a system fault; every
    /// constructor sets both.
    /// </summary>
    public RateLimitException() { StatusCode = 429; Category = ExceptionCategory.Business; }
    public RateLimitException(string message) : base(message) { StatusCode = 429; Category = ExceptionCategory.Business; }
    public RateLimitException(object errorCode, string message) : base(errorCode, message) { StatusCode = 429; Category = ExceptionCategory.Business; }
    public RateLimitException(object errorCode, string message, params object[] args) : base(errorCode, message, args) { StatusCode = 429; Category = ExceptionCategory.Business; }
    public RateLimitException(string message, Exception innerException) : base(message, innerException) { StatusCode = 429; Category = ExceptionCategory.Business; }
}
