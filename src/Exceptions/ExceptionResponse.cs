using System.Text.Json.Serialization;

namespace SyleZo.Core.Exceptions;

/// <summary>
/// 异常响应模型（用于统一错误响应格式）
/// </summary>
public class ExceptionResponse
{
    /// <summary>
    /// 请求是否成功
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 响应错误码（可选）
    /// </summary>
    public object? Code { get; set; }

    /// <summary>
    /// 响应消息
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// 响应详细信息（用于调试）
    /// </summary>
    public object? Details { get; set; }

    /// <summary>
    /// HTTP 状态码（不参与序列化）
    /// </summary>
    [JsonIgnore]
    public int HttpStatusCode { get; set; } = 500;

    /// <summary>
    /// 时间戳
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 追踪ID
    /// </summary>
    public string? TraceId { get; set; }

    /// <summary>
    /// 创建成功响应
    /// </summary>
    public static ExceptionResponse Ok(string? message = null)
    {
        // Ok sets code 0 and HTTP 200. Fail defaults to 400 and leaves Code as given, which may be
        // null.
        return new ExceptionResponse
        {
            Success = true,
            Code = 0,
            Message = message ?? "操作成功",
            HttpStatusCode = 200
        };
    }

    /// <summary>
    /// 创建失败响应
    /// </summary>
    public static ExceptionResponse Fail(object? code, string? message, int httpStatusCode = 400)
    {
        // Timestamp is the UTC time at construction, not the time of serialisation.
        return new ExceptionResponse
        {
            Success = false,
            Code = code,
            Message = message,
            HttpStatusCode = httpStatusCode
        };
    }
}
