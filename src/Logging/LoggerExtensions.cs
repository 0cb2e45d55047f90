using System;
using Microsoft.Extensions.Logging;

namespace SyleZo.Core.Logging;

/// <summary>
/// ILogger扩展方法，提供便捷的日志记录功能
/// </summary>
public static class LoggerExtensions
{
    /// <summary>
    /// 记录调试级别日志
    /// </summary>
    /// <param name="logger">日志记录器</param>
    /// <param name="message">日志消息</param>
    /// <param name="args">消息参数</param>
    public static void Debug(this ILogger logger, string message, params object[] args) =>
        logger.LogDebug(message, args);

    /// <summary>
    /// 记录信息级别日志
    /// </summary>
    /// <param name="logger">日志记录器</param>
    /// <param name="message">日志消息</param>
    /// <param name="args">消息参数</param>
    public static void Information(this ILogger logger, string message, params object[] args) =>
        logger.LogInformation(message, args);

    /// <summary>
    /// 记录警告级别日志
    /// </summary>
    /// <param name="logger">日志记录器</param>
    /// <param name="message">日志消息</param>
    /// <param name="args">消息参数</param>
    public static void Warning(this ILogger logger, string message, params object[] args) =>
        logger.LogWarning(message, args);

    /// <summary>
    /// 记录错误级别日志
    /// </summary>
    /// <param name="logger">日志记录器</param>
    /// <param name="message">日志消息</param>
    /// <param name="args">消息参数</param>
    public static void Error(this ILogger logger, string message, params object[] args) =>
        logger.LogError(message, args);

    /// <summary>
    /// 记录错误级别日志
    /// </summary>
    /// <param name="logger">日志记录器</param>
    /// <param name="exception">异常</param>
    /// <param name="message">日志消息</param>
    /// <param name="args">消息参数</param>
    public static void Error(this ILogger logger, Exception exception, string message, params object[] args) =>
        logger.LogError(exception, message, args);

    /// <summary>
    /// 记录严重错误级别日志
    /// </summary>
    /// <param name="logger">日志记录器</param>
    /// <param name="message">日志消息</param>
    /// <param name="args">消息参数</param>
    public static void Critical(this ILogger logger, string message, params object[] args) =>
        logger.LogCritical(message, args);
}
