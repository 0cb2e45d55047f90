/*
 * Static helpers that write log entries under a category taken from a generic type argument or a
 * runtime Type, plus a BeginOperation variant. They are plain static methods, not extension
 * methods on ILogger. Every call builds a new logger through Log.CreateLogger, so nothing is
 * cached here. Each entry therefore uses whichever factory Log holds at that moment, or Log's
 * console fallback when it holds none.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace SyleZo.Core.Logging;

/// <summary>
/// 日志扩展方法类
/// </summary>
public static class LogExtensions
{
    /// <summary>
    /// The category is typeof(TClass).FullName, or "SyleZo.Core" when that is null. These methods
    /// share names with Log's generic methods but bypass its per-type cache, so a factory lookup
    /// happens on every entry.
    /// </summary>
    public static void Information<TClass>(string message, params object[] args)
        => Log.CreateLogger<TClass>().LogInformation(message, args);

    /// <summary>
    /// EventId overloads pass the id unchanged to the matching ILogger call.
    /// </summary>
    public static void Information<TClass>(EventId eventId, string message, params object[] args)
        => Log.CreateLogger<TClass>().LogInformation(eventId, message, args);

    public static void Warning<TClass>(string message, params object[] args)
        => Log.CreateLogger<TClass>().LogWarning(message, args);

    public static void Warning<TClass>(EventId eventId, string message, params object[] args)
        => Log.CreateLogger<TClass>().LogWarning(eventId, message, args);

    public static void Error<TClass>(string message, params object[] args)
        => Log.CreateLogger<TClass>().LogError(message, args);

    public static void Error<TClass>(EventId eventId, string message, params object[] args)
        => Log.CreateLogger<TClass>().LogError(eventId, message, args);

    /// <summary>
    /// The exception comes after the message in this signature but is passed first to LogError, as
    /// the ILogger API expects.
    /// </summary>
    public static void Error<TClass>(string message, Exception exception, params object[] args)
        => Log.CreateLogger<TClass>().LogError(exception, message, args);

    public static void Error<TClass>(EventId eventId, string message, Exception exception, params object[] args)
        => Log.CreateLogger<TClass>().LogError(eventId, exception, message, args);

    public static void Debug<TClass>(string message, params object[] args)
        => Log.CreateLogger<TClass>().LogDebug(message, args);

    public static void Debug<TClass>(EventId eventId, string message, params object[] args)
        => Log.CreateLogger<TClass>().LogDebug(eventId, message, args);

    public static void Trace<TClass>(string message, params object[] args)
        => Log.CreateLogger<TClass>().LogTrace(message, args);

    public static void Trace<TClass>(EventId eventId, string message, params object[] args)
        => Log.CreateLogger<TClass>().LogTrace(eventId, message, args);

    public static void Critical<TClass>(string message, params object[] args)
        => Log.CreateLogger<TClass>().LogCritical(message, args);

    public static void Critical<TClass>(EventId eventId, string message, params object[] args)
        => Log.CreateLogger<TClass>().LogCritical(eventId, message, args);

    public static void Critical<TClass>(string message, Exception exception, params object[] args)
        => Log.CreateLogger<TClass>().LogCritical(exception, message, args);

    public static void Critical<TClass>(EventId eventId, string message, Exception exception, params object[] args)
        => Log.CreateLogger<TClass>().LogCritical(eventId, exception, message, args);

    // ==================== 操作级上下文 ====================

    /// <summary>
    /// 开始一个操作并返回可释放的日志作用域（TClass 参数，自动生成类别名称，同时在 Debug 级别记录操作开始）
    /// </summary>
    /// <typeparam name="TClass">日志来源类型</typeparam>
    /// <param name="operationName">操作名称（常量字符串作为消息模板，保证 CA2254 合规）</param>
    public static IDisposable? BeginOperation<TClass>(string operationName)
    {
        // Unlike Log.BeginOperation, the Debug entry is written before the scope opens, so it does
        // not carry the Operation key; only entries written while the scope is open do. The caller
        // owns the returned scope, which may be null, and must dispose it.
        var logger = Log.CreateLogger<TClass>();
        // 使用常量消息模板，禁止动态消息模板（CA2254 合规）
        logger.LogDebug("开始操作: {OperationName}", operationName);
        return logger.BeginScope(new Dictionary<string, object> { ["Operation"] = operationName });
    }

    // ==================== 运行时 Type 参数扩展方法（动态类型场景）====================

    public static void Information(Type classType, string message, params object[] args)
        => Log.CreateLogger(classType).LogInformation(message, args);

    /// <summary>
    /// The Type overloads, like Information above, take the category from classType.FullName, and a
    /// null classType logs under "SyleZo.Core". They have no EventId or exception variants.
    /// </summary>
    public static void Warning(Type classType, string message, params object[] args)
        => Log.CreateLogger(classType).LogWarning(message, args);

    public static void Error(Type classType, string message, params object[] args)
        => Log.CreateLogger(classType).LogError(message, args);

    public static void Debug(Type classType, string message, params object[] args)
        => Log.CreateLogger(classType).LogDebug(message, args);

    public static void Trace(Type classType, string message, params object[] args)
        => Log.CreateLogger(classType).LogTrace(message, args);

    public static void Critical(Type classType, string message, params object[] args)
        => Log.CreateLogger(classType).LogCritical(message, args);
}
