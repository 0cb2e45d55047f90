namespace SyleZo.Core.Exceptions;

/// <summary>
/// 数据库操作相关错误码
/// 范围: 3000-3999
/// </summary>
[ErrorCodeType]
public enum DatabaseErrorCode
{
    /// <summary>数据库错误</summary>
    [ErrorCodeItemMetadata("数据库操作失败", StatusCode = 500)]
    DatabaseError = 3000,

    /// <summary>查询失败</summary>
    [ErrorCodeItemMetadata("查询数据失败", StatusCode = 500)]
    QueryFailed = 3001,

    /// <summary>插入失败</summary>
    [ErrorCodeItemMetadata("新增数据失败", StatusCode = 500)]
    InsertFailed = 3002,

    /// <summary>更新失败</summary>
    [ErrorCodeItemMetadata("更新数据失败", StatusCode = 500)]
    UpdateFailed = 3003,

    /// <summary>删除失败</summary>
    [ErrorCodeItemMetadata("删除数据失败", StatusCode = 500)]
    DeleteFailed = 3004,

    /// <summary>事务失败</summary>
    [ErrorCodeItemMetadata("事务执行失败", StatusCode = 500)]
    TransactionFailed = 3005,

    /// <summary>连接失败</summary>
    [ErrorCodeItemMetadata("数据库连接失败", StatusCode = 503)]
    ConnectionFailed = 3006,

    /// <summary>数据库超时</summary>
    [ErrorCodeItemMetadata("数据库操作超时", StatusCode = 504)]
    Timeout = 3007,

    /// <summary>CodeFirst 指纹缓存操作失败</summary>
    [ErrorCodeItemMetadata("CodeFirst 指纹缓存操作失败", StatusCode = 500)]
    FingerprintCacheFailed = 3008
}
