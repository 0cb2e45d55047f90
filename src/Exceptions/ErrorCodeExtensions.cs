namespace SyleZo.Core.Exceptions;

/// <summary>
/// 错误码扩展方法
/// </summary>
/// <remarks>
/// <para>
/// 提供便捷的扩展方法用于从枚举类型错误码获取元数据（错误消息、状态码），
/// 减少硬编码错误码引用。使用方式如下：
/// <code>
/// throw SysErrorCode.UserNotFound.ToException();
/// throw OrderErrorCode.NotFound.ToException(orderId);
/// </code>
/// </para>
/// </remarks>
public static class ErrorCodeExtensions
{
    /// <summary>
    /// 获取错误码枚举对应的错误消息
    /// </summary>
    /// <typeparam name="TEnum">错误码枚举类型，必须标记 <see cref="ErrorCodeTypeAttribute"/></typeparam>
    /// <param name="errorCode">错误码枚举值</param>
    /// <param name="args">格式化参数（用于替换消息中的占位符 {0}, {1}）</param>
    /// <returns>错误消息，未标记特性时返回枚举值名称</returns>
    /// <example>
    /// <code>
    /// string message = ErrorCodeExtensions.GetMessage(SysErrorCode.UserNotFound);
    /// // 输出: 用户不存在
    /// </code>
    /// </example>
    public static string GetMessage<TEnum>(this TEnum errorCode, params object?[] args)
        where TEnum : struct, Enum
    {
        return ErrorCodeRegistry.GetMessage(errorCode, args);
    }

    /// <summary>
    /// 获取错误码枚举对应的元数据（错误消息、状态码等）
    /// </summary>
    /// <typeparam name="TEnum">错误码枚举类型，必须标记 <see cref="ErrorCodeTypeAttribute"/></typeparam>
    /// <param name="errorCode">错误码枚举值</param>
    /// <returns>元数据，未标记特性时返回 null</returns>
    /// <example>
    /// <code>
    /// var metadata = ErrorCodeExtensions.GetMetadata(SysErrorCode.UserNotFound);
    /// Console.WriteLine($"状态码: {metadata?.StatusCode}");
    /// </code>
    /// </example>
    public static ErrorCodeItemMetadataAttribute? GetMetadata<TEnum>(this TEnum errorCode)
        where TEnum : struct, Enum
    {
        return ErrorCodeRegistry.GetMetadata(errorCode);
    }

    /// <summary>
    /// 获取错误码的 HTTP 状态码
    /// </summary>
    /// <typeparam name="TEnum">错误码枚举类型，必须标记 <see cref="ErrorCodeTypeAttribute"/></typeparam>
    /// <param name="errorCode">错误码枚举值</param>
    /// <returns>HTTP 状态码，未指定时返回 400</returns>
    /// <example>
    /// <code>
    /// int statusCode = ErrorCodeExtensions.GetStatusCode(SysErrorCode.UserNotFound);
    /// // 输出: 404
    /// </code>
    /// </example>
    public static int GetStatusCode<TEnum>(this TEnum errorCode) where TEnum : struct, Enum
    {
        // 400 is returned only when the value has no metadata attribute; otherwise the attribute's
        // StatusCode, which itself defaults to 400.
        return errorCode.GetMetadata()?.StatusCode ?? 400;
    }

    /// <summary>
    /// 基于错误码创建 BusinessException 异常
    /// </summary>
    /// <typeparam name="TEnum">错误码枚举类型，必须标记 <see cref="ErrorCodeTypeAttribute"/></typeparam>
    /// <param name="errorCode">错误码枚举值</param>
    /// <param name="args">格式化参数（用于替换消息中的占位符 {0}, {1}）</param>
    /// <returns>配置好的业务异常实例</returns>
    /// <example>
    /// <code>
    /// throw SysErrorCode.UserNotFound.ToException();
    /// throw OrderErrorCode.NotFound.ToException(orderId);
    /// </code>
    /// </example>
    public static BusinessException ToException<TEnum>(this TEnum errorCode, params object?[] args)
        where TEnum : struct, Enum
    {
        // Metadata is read separately from the message because the message path may format with
        // args, whereas StatusCode needs the raw attribute.
        var metadata = errorCode.GetMetadata();
        var message = errorCode.GetMessage(args);
        // The error code becomes the numeric enum value, e.g. 90004201, not the member name. Enums
        // with values beyond the int range throw here.
        var exception = new BusinessException(Convert.ToInt32(errorCode), message);

        // Without metadata the exception keeps the BusinessException default of 400.
        if (metadata is not null)
        {
            exception.StatusCode = metadata.StatusCode;
        }

        return exception;
    }

    /// <summary>
    /// 基于错误码抛出 BusinessException 异常
    /// </summary>
    /// <typeparam name="TEnum">错误码枚举类型，必须标记 <see cref="ErrorCodeTypeAttribute"/></typeparam>
    /// <param name="errorCode">错误码枚举值</param>
    /// <param name="args">格式化参数（用于替换消息中的占位符 {0}, {1}）</param>
    /// <example>
    /// <code>
    /// SysErrorCode.UserNotFound.Throw();
    /// OrderErrorCode.NotFound.Throw(orderId);
    /// </code>
    /// </example>
    public static void Throw<TEnum>(this TEnum errorCode, params object?[] args)
        where TEnum : struct, Enum
    {
        // This method never returns normally.
        throw errorCode.ToException(args);
    }
}
