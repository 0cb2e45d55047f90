/*
 * Builds AppFriendlyException subclasses from enum error codes, plain codes or messages, logs each
 * at debug level through LogDebug, and throws it. Each throwing method declares an
 * AppFriendlyException return type but never returns, which lets a caller write throw
 * Throw.NotFound(...) where the compiler needs a throw. Enum codes passed as object go through
 * CreateException, which reads ErrorCodeItemMetadataAttribute by reflection on every call, whereas
 * Biz<TEnum> uses the cached ErrorCodeRegistry lookups. Logging is switched globally by
 * EnableLogging.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SyleZo.Core.Exceptions;

/// <summary>
/// 异常抛出辅助类 - 提供统一的异常抛出方式，支持日志记录
/// </summary>
public static class Throw
{
    /// <summary>
    /// Stored as an int so reads and writes can go through Interlocked; 1 means enabled, the
    /// default.
    /// </summary>
    private static int _enableLogging = 1;

    /// <summary>
    /// 是否启用异常日志记录
    /// </summary>
    public static bool EnableLogging
    {
        // Comparing with 0 and swapping in 0 leaves the value unchanged, so this is an atomic
        // read.
        get => Interlocked.CompareExchange(ref _enableLogging, 0, 0) == 1;
        set => Interlocked.Exchange(ref _enableLogging, value ? 1 : 0);
    }
    #region 泛型方法（强类型）

    /// <summary>
    /// 基于错误码枚举抛出业务异常（推荐使用）
    /// </summary>
    /// <typeparam name="TEnum">错误码枚举类型</typeparam>
    /// <param name="errorCode">错误码枚举值</param>
    /// <param name="args">格式化参数</param>
    public static AppFriendlyException Biz<TEnum>(TEnum errorCode, params object?[] args) where TEnum : struct, Enum
    {
        // The message comes from the registry, so a bad format template falls back to the raw
        // message rather than throwing.
        var message = errorCode.GetMessage(args);
        var metadata = errorCode.GetMetadata();
        LogDebug("Biz", errorCode, message);
        // The code is stored as the enum's integer value, and the initializer's status replaces
        // BusinessException's default 400 only after the constructor has run.
        throw new BusinessException(Convert.ToInt32(errorCode), message) { StatusCode = metadata?.StatusCode ?? 400 };
    }

    #endregion

    #region 实例方法

    /// <summary>
    /// 基于错误码抛出业务异常（统一方法）
    /// </summary>
    public static AppFriendlyException Biz(object errorCode, params object?[] args)
    {
        // With no args the params array is empty, so CreateException uses any Args declared in the
        // enum's metadata.
        var ex = CreateException<BusinessException>(errorCode, null, args);
        LogDebug("Biz", errorCode, ex.Message);
        throw ex;
    }

    /// <summary>
    /// 基于消息和错误码抛出业务异常（统一方法）
    /// </summary>
    public static AppFriendlyException Biz(string? message, object? errorCode = null)
    {
        // With a null message and an annotated enum code, CreateException takes the message from
        // the metadata.
        LogDebug("Biz", errorCode, message);
        throw CreateException<BusinessException>(errorCode, message);
    }

    /// <summary>
    /// 基于错误码抛出验证异常
    /// </summary>
    public static AppFriendlyException Validation(object errorCode, params object?[] args)
    {
        var ex = CreateException<ValidationException>(errorCode, null, args);
        LogDebug("Validation", errorCode, ex.Message);
        throw ex;
    }

    /// <summary>
    /// 基于消息抛出验证异常
    /// </summary>
    public static AppFriendlyException Validation(string? message)
    {
        LogDebug("Validation", null, message);
        throw CreateException<ValidationException>(null, message);
    }

    /// <summary>
    /// 抛出系统异常
    /// </summary>
    public static AppFriendlyException SystemError(string? message, Exception? innerException = null)
    {
        LogDebug("SystemError", "SYSTEM_ERROR", message);
        // Uses the base type with the string code SYSTEM_ERROR and status 500, keeping any inner
        // exception.
        throw new AppFriendlyException(message, innerException) { ErrorCode = "SYSTEM_ERROR", StatusCode = 500 };
    }

    /// <summary>
    /// 抛出资源不存在异常
    /// </summary>
    public static AppFriendlyException NotFound(string message)
    {
        LogDebug("NotFound", CommonErrorCode.NotFound, message);
        throw new NotFoundException(message);
    }

    /// <summary>
    /// 抛出资源不存在异常（类型安全）
    /// </summary>
    public static AppFriendlyException NotFound<T>(object resourceId)
    {
        // This text is only logged; the exception itself is built from the type and the id.
        var message = $"{typeof(T).Name} with id '{resourceId}' was not found";
        LogDebug("NotFound", CommonErrorCode.NotFound, message);
        throw new NotFoundException(typeof(T), resourceId);
    }

    /// <summary>
    /// 抛出未授权异常
    /// </summary>
    public static AppFriendlyException Unauthorized(string message = "Unauthorized")
    {
        LogDebug("Unauthorized", AuthErrorCode.Unauthorized, message);
        throw new UnauthorizedException(message);
    }

    /// <summary>
    /// 抛出禁止访问异常
    /// </summary>
    public static AppFriendlyException Forbidden(string message = "Forbidden")
    {
        LogDebug("Forbidden", AuthErrorCode.Forbidden, message);
        throw new ForbiddenException(message);
    }

    #endregion

    #region 常用简写方法

    /// <summary>
    /// 条件满足时抛出业务异常（错误码）
    /// </summary>
    public static void If(bool condition, object errorCode, params object?[] args)
    {
        if (condition)
        {
            // The exception is built only when the condition holds, so a false condition costs no
            // reflection.
            var ex = CreateException<BusinessException>(errorCode, null, args);
            LogDebug("If", errorCode, ex.Message);
            throw ex;
        }
    }

    /// <summary>
    /// 条件满足时抛出业务异常（消息）
    /// </summary>
    public static void If(bool condition, string message)
    {
        if (condition)
        {
            LogDebug("If", null, message);
            throw new BusinessException(message);
        }
    }

    /// <summary>
    /// 条件判断是否为空，为空则抛出异常
    /// </summary>
    public static void IfNull([NotNull] object? obj, string? message = null, [CallerArgumentExpression(nameof(obj))] string? paramName = null)
    {
        if (obj is null)
        {
            // Without a message the argument's expression names what is missing
            message ??= $"{paramName} 不能为空";
            LogDebug("IfNull", null, message);
            throw new BusinessException(message);
        }
    }

    /// <summary>
    /// 条件判断是否为空，为空则抛出异常
    /// </summary>
    public static void IfNullOrWhiteSpace([NotNull] string? value, string? message = null, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            // Whitespace-only strings count as missing, the same as null and empty.
            message ??= $"{paramName} 不能为空";
            LogDebug("IfNullOrWhiteSpace", null, message);
            throw new BusinessException(message);
        }
    }

    /// <summary>
    /// 条件判断是否为空集合，为空则抛出异常
    /// </summary>
    public static void IfNullOrEmpty<T>(IEnumerable<T>? collection, string message)
    {
        // Any may start enumerating the sequence, pulling at most one element.
        if (collection is null || !collection.Any())
        {
            LogDebug("IfNullOrEmpty", null, message);
            throw new BusinessException(message);
        }
    }

    /// <summary>
    /// 抛出异常的简写（兼容旧代码）
    /// </summary>
    public static AppFriendlyException Oh(string? message, params object?[] args)
    {
        // Formatting runs even with no args, so a null message throws ArgumentNullException and an
        // unpaired brace throws FormatException from string.Format, before anything is logged.
        var formattedMessage = string.Format(message, args);
        LogDebug("Oh", "UNKNOWN", formattedMessage);
        throw new AppFriendlyException("UNKNOWN", formattedMessage);
    }

    /// <summary>
    /// 抛出异常的简写（兼容旧代码）
    /// </summary>
    public static AppFriendlyException Oh(object errorCode, params object?[] args)
    {
        // A string first argument binds to the string overload above; other codes come here.
        var ex = CreateException<AppFriendlyException>(errorCode, null, args);
        LogDebug("Oh", errorCode, ex.Message);
        throw ex;
    }

    /// <summary>
    /// 抛出无效参数异常
    /// </summary>
    public static AppFriendlyException InvalidParam(string paramName)
    {
        var message = "参数无效: " + paramName;
        LogDebug("InvalidParam", CommonErrorCode.InvalidParameter, message);
        throw new ValidationException(message) { ErrorCode = CommonErrorCode.InvalidParameter };
    }

    /// <summary>
    /// 抛出数据不存在异常
    /// </summary>
    public static AppFriendlyException DataNotFound(string entityName, object? id = null)
    {
        // With an id, entityName User and id 5 give "User不存在: 5"; without one, "User不存在".
        var message = id is not null ? $"{entityName}不存在: {id}" : entityName + "不存在";
        LogDebug("DataNotFound", CommonErrorCode.NotFound, message);
        throw new NotFoundException(message);
    }

    /// <summary>
    /// 抛出数据不存在异常（类型安全）
    /// </summary>
    public static AppFriendlyException DataNotFound<T>(object id)
    {
        var message = $"{typeof(T).Name} with id '{id}' was not found";
        LogDebug("DataNotFound", CommonErrorCode.NotFound, message);
        throw new NotFoundException(typeof(T), id);
    }

    /// <summary>
    /// 抛出数据重复异常
    /// </summary>
    public static AppFriendlyException Duplicate(string message = "数据已存在")
    {
        LogDebug("Duplicate", CommonErrorCode.DuplicateData, message);
        throw new BusinessException(message) { ErrorCode = CommonErrorCode.DuplicateData };
    }

    /// <summary>
    /// 抛出功能未实现异常
    /// </summary>
    public static AppFriendlyException NotImplemented(string? message = null)
    {
        var msg = message ?? "功能未实现";
        LogDebug("NotImplemented", CommonErrorCode.NotImplemented, msg);
        // 501 replaces BusinessException's default 400 because the initializer runs after the
        // constructor.
        throw new BusinessException(msg) { ErrorCode = CommonErrorCode.NotImplemented, StatusCode = 501 };
    }

    #endregion

    #region 日志辅助方法

    /// <summary>
    /// 记录异常抛出日志
    /// </summary>
    private static void LogDebug(string method, object? errorCode, string? message)
    {
        // Checked first so nothing is formatted or logged when logging is off.
        if (!EnableLogging)
            return;

        try
        {
            // The code segment is left out of the template when no code was given.
            if (errorCode is not null)
            {
                Logging.Log.Debug("[{Method}] 抛出异常 | Code: {Code} | Message: {Message}",
                    method, errorCode, message ?? "N/A");
            }
            else
            {
                Logging.Log.Debug("[{Method}] 抛出异常 | Message: {Message}",
                    method, message ?? "N/A");
            }
        }
        catch (Exception logEx)
        {
            // 日志失败不应影响异常抛出，仅降级
            System.Diagnostics.Trace.WriteLine($"[SyleZo.Throw] 日志记录失败: {logEx.Message} (method={method})");
        }
    }

    /// <summary>
    /// 根据错误码创建异常实例
    /// </summary>
    private static T CreateException<T>(object? errorCode, string? message, object?[]? args = null)
        where T : AppFriendlyException, new()
    {
        string? resolvedMessage = message;
        object? resolvedCode = errorCode;

        // 如果传入的是枚举错误码，尝试获取其定义的消息和状态码
        if (errorCode != null && errorCode.GetType().IsEnum)
        {
            // An enum value with no named field, such as an undefined number, finds no field and
            // takes the default path below.
            var field = errorCode.GetType().GetField(errorCode.ToString()!);
            if (field != null)
            {
                var metadata = field.GetCustomAttribute<ErrorCodeItemMetadataAttribute>();
                if (metadata != null)
                {
                    // An explicit message wins over the metadata's.
                    if (resolvedMessage == null)
                        resolvedMessage = metadata.ErrorMessage;

                    // 如果设置了 ErrorCode，使用它；否则使用枚举值作为错误码
                    resolvedCode = metadata.ErrorCode ?? errorCode;

                    // 如果没有提供 args（params 调用不传参时为空数组），使用 metadata 中的 args
                    if (args is not { Length: > 0 })
                        args = metadata.Args;

                    // new T() runs the subclass constructor first, so for BusinessException its
                    // 400 is then replaced by the metadata status. Unlike
                    // ErrorCodeRegistry.GetMessage, the formatting below does not catch
                    // FormatException, so a template needing more arguments than given throws
                    // here.
                    var ex = new T();
                    ex.ErrorCode = resolvedCode;
                    // 有参数时才用 string.Format 格式化消息，如 ErrorCodeRegistry.GetMessage
                    ex.ErrorMessage = args is { Length: > 0 }
                        ? string.Format(resolvedMessage ?? string.Empty, args)
                        : resolvedMessage;
                    ex.StatusCode = metadata.StatusCode;
                    return ex;
                }
            }
        }

        // Non-enum codes and enums without metadata end here with the code unchanged; no message
        // is looked up, so ErrorMessage stays null unless one was passed.
        var defaultException = new T();
        defaultException.ErrorCode = resolvedCode!;
        defaultException.ErrorMessage = args is { Length: > 0 } && message is not null
            ? string.Format(message, args)
            : message;
        // Args is recorded only on this path, as an empty array when none were given.
        defaultException.Args = args ?? Array.Empty<object>();
        return defaultException;
    }

    #endregion
}
