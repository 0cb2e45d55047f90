namespace SyleZo.Core.Exceptions;

/// <summary>
/// 异常错误类型
/// </summary>
public enum ResultErrorType
{
    /// <summary>未知错误</summary>
    Unknown = 0,

    /// <summary>验证错误</summary>
    Validation = 1,

    /// <summary>业务错误</summary>
    Business = 2,

    /// <summary>资源未找到</summary>
    NotFound = 3,

    /// <summary>未授权</summary>
    Unauthorized = 4,

    /// <summary>禁止访问</summary>
    Forbidden = 5,

    /// <summary>超时错误</summary>
    Timeout = 6,

    /// <summary>外部服务错误</summary>
    ExternalService = 7
}
