/*
 * Carries an error meant to be shown to users, together with an HTTP status, a business code and
 * request details for logging. Each message-taking constructor fills ErrorMessage, and Message
 * returns ErrorMessage ahead of the base message, so assigning ErrorMessage later changes what
 * callers read. The With* methods each set one property and return the same instance, so details
 * can be chained onto a new exception before it is thrown.
 */
using System;
using System.Collections.Generic;

namespace SyleZo.Core.Exceptions;

/// <summary>
/// 应用友好性异常 — 对外暴露用户可读的错误信息，不泄露内部细节
/// </summary>
public class AppFriendlyException : Exception
{
    /// <summary>
    /// HTTP 状态码（默认 500）
    /// </summary>
    public int StatusCode { get; set; } = 500;

    /// <summary>
    /// 业务错误码
    /// </summary>
    public object? ErrorCode { get; set; }

    /// <summary>
    /// 错误消息
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 格式化参数
    /// </summary>
    public object[]? Args { get; set; }

    /// <summary>
    /// 时间戳（UTC）
    /// </summary>
    public DateTime Timestamp { get; } = DateTime.UtcNow;

    /// <summary>
    /// 是否已被处理（避免重复处理）
    /// </summary>
    public bool Handled { get; set; }

    /// <summary>
    /// 异常分类
    /// </summary>
    public ExceptionCategory Category { get; set; } = ExceptionCategory.Unknown;

    /// <summary>
    /// 自定义数据
    /// </summary>
    public Dictionary<string, object?>? ExtraData { get; set; }

    /// <summary>
    /// 链路 ID（用于分布式链路追踪）
    /// </summary>
    public string? TraceId { get; set; }

    /// <summary>
    /// 用户 ID
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// 租户 ID
    /// </summary>
    public string? TenantId { get; set; }

    /// <summary>
    /// 客户端 IP 地址
    /// </summary>
    public string? ClientIp { get; set; }

    /// <summary>
    /// 异常严重程度
    /// </summary>
    public ExceptionSeverity Severity { get; set; } = ExceptionSeverity.Error;

    /// <summary>
    /// 异常消息：ErrorMessage（由 Throw、ErrorCodeExtensions 在构造后设置）优先
    /// </summary>
    public override string Message => ErrorMessage ?? base.Message;

    public AppFriendlyException() : base() { }

    public AppFriendlyException(string message) : base(message)
    {
        ErrorMessage = message;
    }

    public AppFriendlyException(string message, Exception innerException)
        : base(message, innerException)
    {
        ErrorMessage = message;
    }

    public AppFriendlyException(object? errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
        ErrorMessage = message;
    }

    /// <summary>
    /// The template is formatted twice, once for the base constructor and once for ErrorMessage,
    /// and both calls give the same text; for example "Order {0} not found" with args [42] gives
    /// "Order 42 not found".
    /// </summary>
    public AppFriendlyException(object? errorCode, string message, params object?[] args)
        : base(FormatMessage(message, args))
    {
        ErrorCode = errorCode;
        ErrorMessage = FormatMessage(message, args);
        Args = args;
    }

    private static string FormatMessage(string? message, object?[] args)
    {
        // A null message becomes an empty string, and an empty message is returned as is.
        if (string.IsNullOrEmpty(message)) return message ?? string.Empty;
        // With no arguments the text is returned untouched, so literal braces in it are never
        // treated as placeholders.
        if (args == null || args.Length == 0) return message;
        try
        {
            return string.Format(message, args);
        }
        catch (FormatException)
        {
            // A bad template such as "{1}" with only one argument makes string.Format throw; the
            // raw template is kept so that building the exception never fails.
            return message;
        }
    }

    /// <summary>
    /// This is the only constructor that sets StatusCode; the others leave the default of 500.
    /// </summary>
    public AppFriendlyException(object? errorCode, int statusCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
        StatusCode = statusCode;
        ErrorMessage = message;
    }

    /// <summary>
    /// 添加自定义数据到异常
    /// </summary>
    public AppFriendlyException WithData(string key, object? value)
    {
        // The dictionary is created on the first call, and a repeated key overwrites the earlier
        // value.
        ExtraData ??= new Dictionary<string, object?>();
        ExtraData[key] = value;
        return this;
    }

    /// <summary>
    /// 设置链路 ID
    /// </summary>
    public AppFriendlyException WithTraceId(string? traceId)
    {
        TraceId = traceId;
        return this;
    }

    /// <summary>
    /// 设置用户 ID
    /// </summary>
    public AppFriendlyException WithUserId(string? userId)
    {
        UserId = userId;
        return this;
    }

    /// <summary>
    /// 设置租户 ID
    /// </summary>
    public AppFriendlyException WithTenantId(string? tenantId)
    {
        TenantId = tenantId;
        return this;
    }

    /// <summary>
    /// 设置客户端 IP
    /// </summary>
    public AppFriendlyException WithClientIp(string? clientIp)
    {
        ClientIp = clientIp;
        return this;
    }

    /// <summary>
    /// 设置严重程度
    /// </summary>
    public AppFriendlyException WithSeverity(ExceptionSeverity severity)
    {
        Severity = severity;
        return this;
    }

    /// <summary>
    /// 设置分类
    /// </summary>
    public AppFriendlyException WithCategory(ExceptionCategory category)
    {
        Category = category;
        return this;
    }
}
