/*
 * Shapes the JSON body written when a request is rejected. Both Create overloads copy the status
 * code, message and policy, and the caller sets TraceId afterwards.
 */
namespace SyleZo.Core.RateLimiting;

/// <summary>
/// 限流拒绝响应。
/// </summary>
public class RateLimitRejectionResponse
{
    /// <summary>错误码</summary>
    public int Code { get; set; }
    /// <summary>错误信息</summary>
    public string Message { get; set; } = string.Empty;
    /// <summary>策略名称</summary>
    public string Policy { get; set; } = string.Empty;
    /// <summary>重试等待时间（秒）</summary>
    public int? RetryAfterSeconds { get; set; }
    /// <summary>链路追踪 ID</summary>
    public string? TraceId { get; set; }

    /// <summary>
    /// 创建限流拒绝响应。
    /// </summary>
    /// <param name="code">HTTP 状态码</param>
    /// <param name="message">响应消息</param>
    /// <param name="policy">策略名称</param>
    /// <returns></returns>
    public static RateLimitRejectionResponse Create(int code, string message, string policy)
    {
        // RetryAfterSeconds stays null here, so the serialized body carries no retry hint.
        return new RateLimitRejectionResponse
        {
            Code = code,
            Message = message,
            Policy = policy
        };
    }

    /// <summary>
    /// 创建限流拒绝响应（包含重试时间）。
    /// </summary>
    public static RateLimitRejectionResponse Create(int code, string message, string policy, TimeSpan retryAfter)
    {
        // The cast truncates toward zero, so a retry-after of 14.8 seconds is reported as 14, and
        // anything under one second as 0.
        return new RateLimitRejectionResponse
        {
            Code = code,
            Message = message,
            Policy = policy,
            RetryAfterSeconds = (int)retryAfter.TotalSeconds
        };
    }
}
