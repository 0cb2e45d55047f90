/*
 * Builds the JSON-style response envelope for HTTP APIs: a success flag, an error code, a message,
 * an optional trace id, a UTC Unix timestamp in milliseconds taken at construction, and optional
 * extras, with ApiResult<T> adding a Data payload. Callers build instances through static
 * factories that fill in a default code and message for each common HTTP failure, or by converting
 * a Result. The generic class hides every base factory with `new`, so calls made through
 * ApiResult<T> return the typed envelope while calls through ApiResult return the untyped one. All
 * properties are init-only, so an envelope keeps its values once it is built.
 */
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Results;

/// <summary>Web API 响应结果</summary>
/// <remarks>用于标准 HTTP API 响应的结果类型，包含时间戳等元数据</remarks>
public class ApiResult : IApiResult
{
    /// <summary>请求是否成功</summary>
    public bool Success { get; init; }

    /// <summary>错误码</summary>
    public object? ErrorCode { get; init; }

    /// <summary>提示消息</summary>
    public string? Message { get; init; }

    /// <summary>请求追踪标识（用于日志关联）</summary>
    public string? TraceId { get; init; }

    /// <summary>响应时间戳</summary>
    public long Timestamp { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>扩展属性字典，用于附加额外信息</summary>
    public Dictionary<string, object>? Extras { get; init; }

    #region 静态工厂方法

    /// <summary>创建成功响应（不含数据）</summary>
    /// <param name="message">提示消息</param>
    public static ApiResult Ok(string? message = null) =>
        new()
        {
            Success = true,
            Message = message ?? "Success"
        };

    /// <summary>创建失败响应（不含数据）</summary>
    /// <param name="errorCode">错误码</param>
    /// <param name="message">错误消息</param>
    public static ApiResult Fail(object errorCode, string? message = null) =>
        new()
        {
            Success = false,
            ErrorCode = errorCode,
            Message = message ?? "操作失败"
        };

    /// <summary>创建失败响应（含追踪）</summary>
    public static ApiResult Fail(object errorCode, string message, string traceId) =>
        new()
        {
            Success = false,
            ErrorCode = errorCode,
            Message = message ?? "操作失败",
            TraceId = traceId
        };

    /// <summary>从 Result 转换（不含数据）</summary>
    /// <param name="result">操作结果</param>
    public static ApiResult FromResult(Result result)
    {
        // The result is passed through Ensure.NotNull before any of its members are read.
        // ErrorCode is then copied whatever the outcome, so a successful Result that carries a
        // code passes that code along.
        Ensure.NotNull(result, nameof(result));
        // On success the message is the literal "Success" and any message on the Result is
        // dropped. On failure result.Error is used as it is, with no fallback text like the one in
        // Fail. TraceId and Extras are not set, so they stay null.
        return new ApiResult
        {
            Success = result.IsSuccess,
            ErrorCode = result.ErrorCode,
            Message = result.IsSuccess ? "Success" : result.Error,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>创建 HTTP 404 资源未找到响应</summary>
    /// <param name="errorCode">自定义错误码</param>
    /// <param name="message">自定义提示消息</param>
    public static ApiResult NotFound(object? errorCode = null, string? message = null) =>
        new()
        {
            Success = false,
            ErrorCode = errorCode ?? "NOT_FOUND",
            Message = message ?? "资源不存在"
        };

    /// <summary>创建 HTTP 401 未授权响应</summary>
    /// <param name="errorCode">自定义错误码</param>
    /// <param name="message">自定义提示消息</param>
    public static ApiResult Unauthorized(object? errorCode = null, string? message = null) =>
        new()
        {
            Success = false,
            ErrorCode = errorCode ?? "UNAUTHORIZED",
            Message = message ?? "未授权访问"
        };

    /// <summary>创建 HTTP 403 禁止访问响应</summary>
    /// <param name="errorCode">自定义错误码</param>
    /// <param name="message">自定义提示消息</param>
    public static ApiResult Forbidden(object? errorCode = null, string? message = null) =>
        new()
        {
            Success = false,
            ErrorCode = errorCode ?? "FORBIDDEN",
            Message = message ?? "禁止访问"
        };

    /// <summary>创建 HTTP 400 错误请求响应</summary>
    /// <param name="errorCode">自定义错误码</param>
    /// <param name="message">自定义提示消息</param>
    public static ApiResult BadRequest(object? errorCode = null, string? message = null) =>
        new()
        {
            Success = false,
            ErrorCode = errorCode ?? "BAD_REQUEST",
            Message = message ?? "参数验证失败"
        };

    /// <summary>创建 HTTP 500 服务器内部错误响应</summary>
    /// <param name="errorCode">自定义错误码</param>
    /// <param name="message">自定义提示消息</param>
    public static ApiResult InternalError(object? errorCode = null, string? message = null) =>
        new()
        {
            Success = false,
            ErrorCode = errorCode ?? "INTERNAL_ERROR",
            Message = message ?? "服务器内部错误"
        };

    #endregion
}

/// <summary>Web API 响应结果（泛型）</summary>
public class ApiResult<T> : ApiResult, IApiResult<T>
{
    /// <summary>返回的数据</summary>
    public T? Data { get; init; }

    #region 静态工厂方法

    /// <summary>创建成功响应</summary>
    public static ApiResult<T> Ok(T data, string? message = null) =>
        new()
        {
            Success = true,
            Data = data,
            Message = message ?? "Success"
        };

    /// <summary>创建失败响应</summary>
    /// <param name="errorCode">错误码</param>
    /// <param name="message">错误消息</param>
    public static new ApiResult<T> Fail(object errorCode, string? message = null) =>
        new()
        {
            Success = false,
            ErrorCode = errorCode,
            Message = message ?? "操作失败"
        };

    /// <summary>创建失败响应（含追踪）</summary>
    public static new ApiResult<T> Fail(object errorCode, string message, string traceId) =>
        new()
        {
            Success = false,
            ErrorCode = errorCode,
            Message = message ?? "操作失败",
            TraceId = traceId
        };

    /// <summary>从 Result 转换</summary>
    public static ApiResult<T> FromResult(Result<T> result)
    {
        // This has the same guard as the untyped FromResult, and the output is built the same way,
        // with Data added.
        Ensure.NotNull(result, nameof(result));
        // Value is read only when the result succeeded. A failed Result leaves Data at default(T),
        // for example null for a reference type or 0 for int, so callers should test Success
        // rather than Data to tell outcomes apart.
        return new ApiResult<T>
        {
            Success = result.IsSuccess,
            Data = result.IsSuccess ? result.Value : default,
            ErrorCode = result.ErrorCode,
            Message = result.IsSuccess ? "Success" : result.Error,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>创建 HTTP 404 资源未找到响应</summary>
    /// <param name="errorCode">自定义错误码</param>
    /// <param name="message">自定义提示消息</param>
    public static new ApiResult<T> NotFound(object? errorCode = null, string? message = null) =>
        new()
        {
            Success = false,
            Data = default,
            ErrorCode = errorCode ?? "NOT_FOUND",
            Message = message ?? "资源不存在"
        };

    /// <summary>创建 HTTP 401 未授权响应</summary>
    /// <param name="errorCode">自定义错误码</param>
    /// <param name="message">自定义提示消息</param>
    public static new ApiResult<T> Unauthorized(object? errorCode = null, string? message = null) =>
        new()
        {
            Success = false,
            Data = default,
            ErrorCode = errorCode ?? "UNAUTHORIZED",
            Message = message ?? "未授权访问"
        };

    /// <summary>创建 HTTP 403 禁止访问响应</summary>
    /// <param name="errorCode">自定义错误码</param>
    /// <param name="message">自定义提示消息</param>
    public static new ApiResult<T> Forbidden(object? errorCode = null, string? message = null) =>
        new()
        {
            Success = false,
            Data = default,
            ErrorCode = errorCode ?? "FORBIDDEN",
            Message = message ?? "禁止访问"
        };

    /// <summary>创建 HTTP 400 错误请求响应</summary>
    /// <param name="errorCode">自定义错误码</param>
    /// <param name="message">自定义提示消息</param>
    public static new ApiResult<T> BadRequest(object? errorCode = null, string? message = null) =>
        new()
        {
            Success = false,
            Data = default,
            ErrorCode = errorCode ?? "BAD_REQUEST",
            Message = message ?? "参数验证失败"
        };

    /// <summary>创建 HTTP 500 服务器内部错误响应</summary>
    /// <param name="errorCode">自定义错误码</param>
    /// <param name="message">自定义提示消息</param>
    public static new ApiResult<T> InternalError(object? errorCode = null, string? message = null) =>
        new()
        {
            Success = false,
            Data = default,
            ErrorCode = errorCode ?? "INTERNAL_ERROR",
            Message = message ?? "服务器内部错误"
        };

    #endregion
}
