/*
 * Keeps two process-wide tables that turn exceptions into HTTP status codes: one keyed by
 * exception type, seeded with six predefined types, and one keyed by error code, filled by
 * SetStatusCode(object, int). GetStatusCode tries the exception's own status code, then its error
 * code, then its exact type, then mapped base types, and ends at 500. Both tables are
 * ConcurrentDictionary instances shared by all callers. The setters validate and overwrite
 * entries, the clear and reset methods remove them, and an optional callback receives each log
 * template with its arguments.
 */
using SyleZo.Core.Exceptions;
using System.Collections.Concurrent;

namespace SyleZo.Core.Results
{
    /// <summary>
    /// 统一异常上下文 - 处理异常与HTTP状态码映射
    /// </summary>
    public static class UnifyContext
    {
        /// <summary>
        /// 预定义的异常类型集合，不允许被清除
        /// </summary>
        private static readonly HashSet<Type> s_predefinedExceptionTypes = new()
        {
            typeof(BusinessException),
            typeof(ValidationException),
            typeof(NotFoundException),
            typeof(UnauthorizedException),
            typeof(ForbiddenException),
            typeof(AppFriendlyException)
        };

        /// <summary>
        /// 默认异常类型映射表
        /// </summary>
        private static readonly ConcurrentDictionary<Type, int> s_statusCodeMappings =
            new()
            {
                // 预定义的异常类型映射
                [typeof(BusinessException)] = 400,
                [typeof(ValidationException)] = 400,
                [typeof(NotFoundException)] = 404,
                [typeof(UnauthorizedException)] = 401,
                [typeof(ForbiddenException)] = 403,
                [typeof(AppFriendlyException)] = 500,
            };

        /// <summary>
        /// 错误码映射表
        /// </summary>
        private static readonly ConcurrentDictionary<object, int> s_errorCodeStatusCodes =
            new();

        // 静态日志回调
        private static Action<string, object[]>? s_logger;

        /// <summary>
        /// 设置日志回调（由应用程序配置）
        /// </summary>
        public static void SetLogger(Action<string, object[]> logger) => s_logger = logger;

        // 内部日志方法
        private static void LogDebug(string message, params object[] args) => s_logger?.Invoke($"[UnifyContext] {message}", args ?? Array.Empty<object>());
        /// <summary>
        /// Both levels call the same callback with the same prefix, and nothing is logged until
        /// SetLogger has been called. Named placeholders stay in the template, with the matching
        /// values passed separately in order.
        /// </summary>
        private static void LogWarning(string message, params object[] args) => s_logger?.Invoke($"[UnifyContext] {message}", args ?? Array.Empty<object>());

        /// <summary>
        /// 根据异常确定对应的状态码
        /// </summary>
        /// <param name="exception">异常</param>
        /// <returns>HTTP状态码</returns>
        public static int GetStatusCode(Exception exception)
        {
            if (exception == null)
            {
                LogWarning("GetStatusCode 收到 null 异常，返回默认状态码 500");
                // A null exception is answered with 500 after a warning instead of throwing.
                return 500;
            }

            // 优先使用异常携带的状态码（AppFriendlyException）
            if (exception is AppFriendlyException appEx)
            {
                // 如果异常携带了状态码（>0），直接使用
                if (appEx.StatusCode > 0)
                {
                    // A positive StatusCode on the exception takes precedence over both tables and
                    // is not range-checked. For example, StatusCode 409 returns 409 even though
                    // the type table maps AppFriendlyException to 500.
                    return appEx.StatusCode;
                }

                // 其次尝试通过错误码映射
                if (appEx.ErrorCode != null &&
                    s_errorCodeStatusCodes.TryGetValue(appEx.ErrorCode, out var mappedCode))
                {
                    // Error codes are dictionary keys compared with their own Equals, so a boxed
                    // int 1001 and the string "1001" are different keys.
                    return mappedCode;
                }
            }

            var exceptionType = exception.GetType();

            // 首先尝试精确匹配异常类型
            if (s_statusCodeMappings.TryGetValue(exceptionType, out var statusCode))
            {
                return statusCode;
            }

            // 然后尝试继承关系匹配，确保子类会正确映射父类的状态码
            foreach (var (mappedType, code) in s_statusCodeMappings)
            {
                // ConcurrentDictionary enumeration order is unspecified, so when an exception type
                // derives from more than one mapped type, any of them may supply the code. The
                // scan checks every table entry for each unmapped type.
                if (mappedType != exceptionType && // 排除精确匹配，已经在上面检查过了
                    mappedType.IsAssignableFrom(exceptionType))
                {
                    return code;
                }
            }

            // 默认返回500服务器错误
            return 500;
        }
        /// <summary>
        /// 获取异常的元数据信息
        /// </summary>
        /// <param name="exception">异常</param>
        /// <returns>异常元数据</returns>
        public static Dictionary<string, object> GetExceptionMetadata(Exception? exception)
        {
            if (exception == null)
            {
                // A null exception yields an empty dictionary, which also ends the recursion
                // below.
                return new Dictionary<string, object>();
            }

            // 基本信息
            var metadata = new Dictionary<string, object>
            {
                ["type"] = exception.GetType().Name,
                ["message"] = exception.Message
            };

            // 如果是AppFriendlyException，提取更多信息
            if (exception is AppFriendlyException appEx)
            {
                // These three keys are added even when their values are null or zero, so they are
                // present for every AppFriendlyException.
                metadata["errorCode"] = appEx.ErrorCode;
                metadata["errorMessage"] = appEx.ErrorMessage;
                metadata["statusCode"] = appEx.StatusCode;

                // 添加自定义数据
                if (appEx.ExtraData != null)
                {
                    metadata["extras"] = appEx.ExtraData;
                }
            }

            // 添加内部异常信息（如果有）
            if (exception.InnerException != null)
            {
                // Recurses one level per InnerException, nesting each level's dictionary under
                // innerError; only the single InnerException property is followed.
                metadata["innerError"] = GetExceptionMetadata(exception.InnerException);
            }

            return metadata;
        }

        /// <summary>
        /// 添加或更新错误码与状态码映射
        /// </summary>
        /// <param name="errorCode">错误码</param>
        /// <param name="statusCode">HTTP状态码</param>
        public static void SetStatusCode(object errorCode, int statusCode)
        {
            if (errorCode == null)
            {
                LogWarning("尝试设置 null 错误码的状态码映射，已忽略");
                return;
            }

            // 校验状态码范围 (100-599)
            if (statusCode < 100 || statusCode > 599)
            {
                // The bounds are inclusive: 599 is stored, while 600 or 99 is refused and any
                // earlier mapping for the code stays.
                LogWarning("状态码 {StatusCode} 超出有效范围 (100-599)，已忽略错误码 {ErrorCode} 的映射",
                    statusCode, errorCode);
                return;
            }

            // The indexer adds or replaces, so a later call for the same code overrides an earlier
            // one.
            s_errorCodeStatusCodes[errorCode] = statusCode;
            LogDebug("设置错误码状态码映射: ErrorCode={ErrorCode}, StatusCode={StatusCode}",
                errorCode, statusCode);
        }

        /// <summary>
        /// 添加或更新异常类型与状态码映射
        /// </summary>
        /// <typeparam name="TException">异常类型</typeparam>
        /// <param name="statusCode">HTTP状态码</param>
        public static void SetStatusCode<TException>(int statusCode) where TException : Exception
        {
            // 校验状态码范围 (100-599)
            if (statusCode < 100 || statusCode > 599)
            {
                LogWarning("状态码 {StatusCode} 超出有效范围 (100-599)，已忽略异常类型 {Type} 的映射",
                    statusCode, typeof(TException).Name);
                return;
            }

            // This can also replace a predefined mapping, for example setting NotFoundException to
            // 410; only removal of predefined types is refused.
            s_statusCodeMappings[typeof(TException)] = statusCode;
            LogDebug("设置异常类型状态码映射: Type={Type}, StatusCode={StatusCode}",
                typeof(TException).Name, statusCode);
        }

        /// <summary>
        /// 清除指定错误码的映射
        /// </summary>
        /// <param name="errorCode">错误码</param>
        public static void ClearStatusCode(object errorCode)
        {
            if (errorCode == null)
            {
                return;
            }

            // Removing a code that is not present changes nothing, and the debug message is logged
            // either way.
            s_errorCodeStatusCodes.TryRemove(errorCode, out _);
            LogDebug("清除错误码状态码映射: ErrorCode={ErrorCode}", errorCode);
        }

        /// <summary>
        /// 清除指定异常类型的映射
        /// </summary>
        /// <typeparam name="TException">异常类型</typeparam>
        public static void ClearStatusCode<TException>() where TException : Exception
        {
            var exceptionType = typeof(TException);

            // 预定义的异常类型映射不允许清除
            if (s_predefinedExceptionTypes.Contains(exceptionType))
            {
                // The check is on the exact type, so a subclass of a predefined exception can
                // still have its own entry removed. After that, the subclass takes its base type's
                // code through the inheritance scan.
                throw new InvalidOperationException(
                    $"无法清除预定义的异常类型映射: {exceptionType.Name}。预定义映射受保护，以确保系统稳定性。");
            }

            s_statusCodeMappings.TryRemove(exceptionType, out _);
            LogDebug("清除异常类型状态码映射: Type={Type}", exceptionType.Name);
        }

        /// <summary>
        /// 重置所有自定义映射（保留默认异常类型映射）
        /// </summary>
        public static void Reset()
        {
            // Only the error-code table is emptied; every exception-type entry stays, including
            // ones added through SetStatusCode<T>.
            s_errorCodeStatusCodes.Clear();
            LogDebug("重置所有自定义错误码映射");
        }

        /// <summary>
        /// 重置所有映射（包括默认映射）
        /// </summary>
        public static void ResetAll()
        {
            s_errorCodeStatusCodes.Clear();
            // The predefined type entries are removed too, without the check ClearStatusCode<T>
            // applies. Afterwards GetStatusCode returns 500 for every exception except an
            // AppFriendlyException with a positive StatusCode, until mappings are set again
            // through SetStatusCode<T>.
            s_statusCodeMappings.Clear();
            LogDebug("重置所有映射（包括预定义映射）");
        }
    }
}
