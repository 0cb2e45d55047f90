namespace SyleZo.Core.Results;

/// <summary>
/// API 统一响应格式接口
/// 约定: GlobalExceptionMiddleware 写入 object 类型
/// </summary>
public interface IApiResult
{
    /// <summary>
    /// 是否成功
    /// </summary>
    bool Success { get; }

    /// <summary>
    /// 错误码 (成功时可为业务码或 null)
    /// 400 和 500 均可有错误码
    /// </summary>
    object? ErrorCode { get; }

    /// <summary>
    /// 响应消息
    /// </summary>
    string? Message { get; }

    /// <summary>
    /// 追踪ID
    /// </summary>
    string? TraceId { get; }

    /// <summary>
    /// 时间戳 (毫秒)
    /// </summary>
    long Timestamp { get; }

    /// <summary>
    /// 额外数据
    /// </summary>
    Dictionary<string, object>? Extras { get; }
}

/// <summary>
/// 带数据的 API 响应接口
/// </summary>
/// <typeparam name="T">数据类型</typeparam>
public interface IApiResult<T> : IApiResult
{
    /// <summary>
    /// 响应数据
    /// </summary>
    T? Data { get; }
}
