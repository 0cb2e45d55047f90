namespace SyleZo.Core.Exceptions;

/// <summary>
/// 外部服务和集成相关错误码
/// 范围: 4000-4999
/// </summary>
[ErrorCodeType]
public enum ExternalServiceErrorCode
{
    /// <summary>服务不可用</summary>
    [ErrorCodeItemMetadata("服务暂时不可用", StatusCode = 503)]
    ServiceUnavailable = 4000,

    /// <summary>服务超时</summary>
    [ErrorCodeItemMetadata("服务响应超时", StatusCode = 504)]
    ServiceTimeout = 4001,

    /// <summary>外部API错误</summary>
    [ErrorCodeItemMetadata("调用外部服务失败: {0}", StatusCode = 502)]
    ExternalServiceError = 4002,

    /// <summary>消息发送失败</summary>
    [ErrorCodeItemMetadata("消息发送失败")]
    MessageSendFailed = 4003,

    /// <summary>文件上传失败</summary>
    [ErrorCodeItemMetadata("文件上传失败: {0}")]
    FileUploadFailed = 4004,

    /// <summary>锁获取失败</summary>
    [ErrorCodeItemMetadata("锁获取失败")]
    LockFailed = 4005,

    /// <summary>缓存操作失败</summary>
    [ErrorCodeItemMetadata("缓存操作失败")]
    CacheError = 4006
}
