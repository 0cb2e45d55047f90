using System.Diagnostics.CodeAnalysis;
using SyleZo.Core.Configuration;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.EventBus;

/// <summary>
/// 事件总线异常（连接或发布失败）
/// </summary>
public class EventBusException : AppFriendlyException
{
    public EventBusException(string message, Exception innerException)
        : base(message, innerException)
    {
        // Only the category is set; the status code stays at the base class default.
        Category = ExceptionCategory.Messaging;
    }

    /// <summary>
    /// 抛出连接失败异常（连接字符串中的密码已脱敏）
    /// </summary>
    [DoesNotReturn]
    public static void ThrowConnectionFailed(string connectionString, Exception innerException) =>
        throw new EventBusException($"RabbitMQ 连接失败: {SensitiveValueMasker.MaskConnectionString(connectionString)}", innerException);

    /// <summary>
    /// 抛出发布失败异常
    /// </summary>
    [DoesNotReturn]
    public static void ThrowPublishFailed(string routingKey, Exception innerException) =>
        throw new EventBusException($"事件发布失败: {routingKey}", innerException);
}
