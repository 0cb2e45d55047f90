namespace SyleZo.Core.Exceptions;

/// <summary>
/// 异常类别枚举
/// </summary>
public enum ExceptionCategory
{
    /// <summary>业务逻辑异常</summary>
    Business = 0,

    /// <summary>验证异常</summary>
    Validation = 1,

    /// <summary>认证异常</summary>
    Authentication = 2,

    /// <summary>授权异常</summary>
    Authorization = 3,

    /// <summary>资源异常 (未找到/已存在等)</summary>
    Resource = 4,

    /// <summary>数据库异常</summary>
    Database = 5,

    /// <summary>外部服务异常</summary>
    ExternalService = 6,

    /// <summary>网络异常</summary>
    Network = 7,

    /// <summary>消息队列异常</summary>
    Messaging = 8,

    /// <summary>安全相关异常</summary>
    Security = 9,

    /// <summary>系统异常</summary>
    System = 10,

    /// <summary>未知异常</summary>
    Unknown = 99
}
