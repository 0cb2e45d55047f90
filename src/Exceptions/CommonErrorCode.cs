namespace SyleZo.Core.Exceptions;

/// <summary>
/// 通用错误码（全局通用，所有服务共享）
/// 范围: 0-999
/// </summary>
[ErrorCodeType]
public enum CommonErrorCode
{
    /// <summary>操作成功</summary>
    [ErrorCodeItemMetadata("操作成功", StatusCode = 200)]
    Success = 0,

    /// <summary>未知错误</summary>
    [ErrorCodeItemMetadata("未知错误", StatusCode = 500)]
    Unknown = 1000,

    /// <summary>参数无效</summary>
    [ErrorCodeItemMetadata("参数无效: {0}")]
    InvalidParameter = 1001,

    /// <summary>参数缺失</summary>
    [ErrorCodeItemMetadata("参数缺失: {0}")]
    MissingParameter = 1002,

    /// <summary>资源不存在</summary>
    [ErrorCodeItemMetadata("数据不存在", StatusCode = 404)]
    NotFound = 1003,

    /// <summary>资源已存在</summary>
    [ErrorCodeItemMetadata("数据已存在")]
    AlreadyExists = 1004,

    /// <summary>操作失败</summary>
    [ErrorCodeItemMetadata("操作失败: {0}")]
    OperationFailed = 1005,

    /// <summary>验证失败</summary>
    [ErrorCodeItemMetadata("数据验证失败: {0}")]
    ValidationFailed = 1006,

    /// <summary>并发冲突</summary>
    [ErrorCodeItemMetadata("数据已被其他用户修改，请刷新后重试", StatusCode = 409)]
    ConcurrencyConflict = 1007,

    /// <summary>业务规则错误</summary>
    [ErrorCodeItemMetadata("{0}")]
    BusinessError = 1008,

    /// <summary>重复提交</summary>
    [ErrorCodeItemMetadata("数据已存在，请勿重复提交")]
    DuplicateData = 1009,

    /// <summary>操作取消</summary>
    [ErrorCodeItemMetadata("操作已取消")]
    OperationCancelled = 1097,

    /// <summary>功能未实现</summary>
    [ErrorCodeItemMetadata("功能未实现", StatusCode = 501)]
    NotImplemented = 1098,

    /// <summary>数据异常</summary>
    [ErrorCodeItemMetadata("数据损坏，请联系管理员", StatusCode = 500)]
    DataCorruption = 1099
}
