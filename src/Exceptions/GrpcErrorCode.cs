namespace SyleZo.Core.Exceptions;

/// <summary>
/// gRPC 相关错误码
/// 范围: 6000-6999
/// 对齐 gRPC 标准状态码 (Status.Code)
/// </summary>
[ErrorCodeType]
public enum GrpcErrorCode
{
    // ---- 传输/连接 ----

    /// <summary>网络连接失败 (服务不可达、Socket 超时)</summary>
    [ErrorCodeItemMetadata("网络连接失败，请检查网络或服务地址")]
    NetworkError = 6000,

    /// <summary>调用超时 (DEADLINE_EXCEEDED)</summary>
    [ErrorCodeItemMetadata("gRPC 调用超时，请稍后重试")]
    Timeout = 6001,

    /// <summary>服务不可用 (UNAVAILABLE)</summary>
    [ErrorCodeItemMetadata("gRPC 服务暂时不可用，请稍后重试")]
    Unavailable = 6002,

    /// <summary>资源耗尽 (RESOURCE_EXHAUSTED)</summary>
    [ErrorCodeItemMetadata("服务资源不足，请稍后重试")]
    ResourceExhausted = 6003,

    /// <summary>未知错误 (UNKNOWN)</summary>
    [ErrorCodeItemMetadata("未知 gRPC 错误")]
    Unknown = 6004,

    /// <summary>数据丢失 (DATA_LOSS)</summary>
    [ErrorCodeItemMetadata("数据传输丢失，请重试")]
    DataLoss = 6005,

    // ---- 请求/业务 ----

    /// <summary>操作取消 (CANCELLED)</summary>
    [ErrorCodeItemMetadata("操作已取消")]
    Cancelled = 6006,

    /// <summary>操作中止 (ABORTED)</summary>
    [ErrorCodeItemMetadata("操作已中止，通常由于并发冲突")]
    Aborted = 6007,

    /// <summary>参数无效 (INVALID_ARGUMENT)</summary>
    [ErrorCodeItemMetadata("请求参数不合法")]
    InvalidArgument = 6008,

    /// <summary>权限拒绝 (PERMISSION_DENIED)</summary>
    [ErrorCodeItemMetadata("没有权限访问此资源", StatusCode = 403)]
    PermissionDenied = 6009,

    /// <summary>未认证 (UNAUTHENTICATED)</summary>
    [ErrorCodeItemMetadata("需要重新登录", StatusCode = 401)]
    Unauthenticated = 6010,

    /// <summary>资源已存在 (ALREADY_EXISTS)</summary>
    [ErrorCodeItemMetadata("资源已存在")]
    AlreadyExists = 6011,

    // ---- 服务端逻辑 ----

    /// <summary>方法未实现 (UNIMPLEMENTED)</summary>
    [ErrorCodeItemMetadata("方法未实现", StatusCode = 501)]
    Unimplemented = 6012,

    /// <summary>内部错误 (INTERNAL)</summary>
    [ErrorCodeItemMetadata("服务内部错误", StatusCode = 500)]
    Internal = 6013
}
