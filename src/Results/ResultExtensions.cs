/*
 * Extension methods that give the IResult and IResult<T> interfaces the chaining surface Result<T>
 * has as instance members, plus Satisfies checks and conversions to ApiResult. C# prefers an
 * applicable instance method over an extension, so on a variable typed Result<T>, calls such as
 * OnSuccess or Match bind to the class members, and these versions apply when the static type is
 * an interface. Satisfies passes a failure through untouched and turns a success into a failure
 * only when its check returns false. ToApiResult maps success to ApiResult.Ok and failure to
 * ApiResult.Fail with the error code and text.
 */
using SyleZo.Core.Exceptions;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
namespace SyleZo.Core.Results
{
    /// <summary>
    /// Result系列扩展方法集合 - 增强业务最佳实践和易用性
    /// </summary>
    public static class ResultExtensions
    {
        #region IResult 接口扩展方法

        /// <summary>
        /// 成功时执行操作
        /// </summary>
        /// <param name="result">Result实例</param>
        /// <param name="action">成功时执行的操作</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public static IResult OnSuccess(this IResult result, Action action)
        {
            // The result itself goes through Ensure.NotNull, while a null action is simply skipped
            // and the result returned unchanged.
            Exceptions.Ensure.NotNull(result, nameof(result));

            if (result.IsSuccess && action != null)
            {
                action();
            }

            return result;
        }

        /// <summary>
        /// 成功时异步执行操作
        /// </summary>
        /// <param name="result">Result实例</param>
        /// <param name="action">成功时执行的异步操作</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public static async Task<IResult> OnSuccessAsync(this IResult result, Func<Task> action)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));

            if (result.IsSuccess && action != null)
            {
                // The same instance is returned only after the awaited action completes, so an
                // async chain resumes with it.
                await action().ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// 失败时执行操作
        /// </summary>
        /// <param name="result">Result实例</param>
        /// <param name="action">失败时执行的操作</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public static IResult OnFailure(this IResult result, Action<string> action)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));

            if (result.IsFailure && action != null)
            {
                // On a failure the stored error text is handed to the action as is.
                action(result.Error);
            }

            return result;
        }

        /// <summary>
        /// 失败时异步执行操作
        /// </summary>
        /// <param name="result">Result实例</param>
        /// <param name="action">失败时执行的异步操作</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public static async Task<IResult> OnFailureAsync(this IResult result, Func<string, Task> action)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));

            if (result.IsFailure && action != null)
            {
                await action(result.Error).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// 无论成功失败都执行操作（类似finally）
        /// </summary>
        /// <param name="result">Result实例</param>
        /// <param name="action">无论成功失败都执行的操作</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public static IResult Finally(this IResult result, Action action)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));

            if (action != null)
            {
                // Runs whether the result succeeded or failed; exceptions from the action are not
                // caught.
                action();
            }

            return result;
        }

        /// <summary>
        /// 匹配成功与失败情况 - 返回指定类型
        /// </summary>
        /// <typeparam name="TResult">返回值类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="onSuccess">成功时的处理函数</param>
        /// <param name="onFailure">失败时的处理函数</param>
        /// <returns>根据结果状态返回的值</returns>
        public static TResult Match<TResult>(this IResult result, Func<TResult> onSuccess, Func<string, TResult> onFailure)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));
            Exceptions.Ensure.NotNull(onSuccess, nameof(onSuccess));
            Exceptions.Ensure.NotNull(onFailure, nameof(onFailure));

            // Exactly one handler runs; the success handler takes no argument because a
            // non-generic result carries no value.
            return result.IsSuccess ? onSuccess() : onFailure(result.Error);
        }

        /// <summary>
        /// 匹配成功与失败情况 - 返回指定类型（异步版本）
        /// </summary>
        /// <typeparam name="TResult">返回值类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="onSuccess">成功时的异步处理函数</param>
        /// <param name="onFailure">失败时的异步处理函数</param>
        /// <returns>根据结果状态返回的值</returns>
        public static async Task<TResult> MatchAsync<TResult>(this IResult result,
                                                            Func<Task<TResult>> onSuccess,
                                                            Func<string, Task<TResult>> onFailure)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));
            Exceptions.Ensure.NotNull(onSuccess, nameof(onSuccess));
            Exceptions.Ensure.NotNull(onFailure, nameof(onFailure));

            // Only the chosen handler's task is created and awaited; the other delegate is never
            // called.
            return result.IsSuccess ? await onSuccess().ConfigureAwait(false)
                                 : await onFailure(result.Error).ConfigureAwait(false);
        }

        #endregion

        #region IResult<T> 接口扩展方法

        /// <summary>
        /// 成功时执行操作，可访问结果值
        /// </summary>
        /// <typeparam name="T">结果数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="action">成功时执行的操作，接收结果值</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public static IResult<T> OnSuccess<T>(this IResult<T> result, Action<T> action)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));

            if (result.IsSuccess && action != null)
            {
                // result.Value is read only after IsSuccess, which for a Result<T> avoids the
                // throwing branch of its Value getter.
                action(result.Value);
            }

            return result;
        }

        /// <summary>
        /// 成功时异步执行操作，可访问结果值
        /// </summary>
        /// <typeparam name="T">结果数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="action">成功时执行的异步操作，接收结果值</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public static async Task<IResult<T>> OnSuccessAsync<T>(this IResult<T> result, Func<T, Task> action)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));

            if (result.IsSuccess && action != null)
            {
                // The awaited action finishes before the original instance is returned; a faulted
                // task propagates out of this method.
                await action(result.Value).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// 函数式编程：成功时继续执行函数，失败时返回失败结果
        /// </summary>
        /// <typeparam name="T">当前结果数据类型</typeparam>
        /// <typeparam name="TNew">返回结果数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="func">成功时执行的函数</param>
        /// <returns>新的Result实例</returns>
        public static IResult<TNew> OnSuccess<T, TNew>(this IResult<T> result, Func<T, IResult<TNew>> func)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));
            // Unlike the instance Result<T>.OnSuccess<TNew>, which returns a failed result for a
            // null func, this version passes func to Ensure.NotNull, and does so before looking at
            // the result's state.
            Exceptions.Ensure.NotNull(func, nameof(func));

            if (!result.IsSuccess)
            {
                // The failure is rebuilt as a result of TNew from the error text, code and type,
                // and func is not called.
                return Result.Fail<TNew>(result.Error, result.ErrorCode, result.ErrorType);
            }

            // func's result is returned unchanged and its exceptions are not caught.
            return func(result.Value);
        }

        /// <summary>
        /// 函数式编程：成功时异步继续执行函数，失败时返回失败结果
        /// </summary>
        /// <typeparam name="T">当前结果数据类型</typeparam>
        /// <typeparam name="TNew">返回结果数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="func">成功时执行的异步函数</param>
        /// <returns>新的Result实例</returns>
        public static async Task<IResult<TNew>> OnSuccessAsync<T, TNew>(
            this IResult<T> result,
            Func<T, Task<IResult<TNew>>> func)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));
            Exceptions.Ensure.NotNull(func, nameof(func));

            // On failure no task is created from func; the failure is wrapped directly.
            return result.IsSuccess
                ? await func(result.Value).ConfigureAwait(false)
                : Result.Fail<TNew>(result.Error, result.ErrorCode, result.ErrorType);
        }

        /// <summary>
        /// 失败时执行操作
        /// </summary>
        /// <typeparam name="T">结果数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="action">失败时执行的操作，接收错误信息</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public static IResult<T> OnFailure<T>(this IResult<T> result, Action<string> action)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));

            if (result.IsFailure && action != null)
            {
                action(result.Error);
            }

            return result;
        }

        /// <summary>
        /// 失败时异步执行操作
        /// </summary>
        /// <typeparam name="T">结果数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="action">失败时执行的异步操作，接收错误信息</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public static async Task<IResult<T>> OnFailureAsync<T>(this IResult<T> result, Func<string, Task> action)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));

            if (result.IsFailure && action != null)
            {
                await action(result.Error).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// 获取结果值或默认值
        /// </summary>
        /// <typeparam name="T">结果数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns>成功时返回结果值，失败时返回默认值</returns>
        public static T GetValueOrDefault<T>(this IResult<T> result, T defaultValue = default)
        {
            // A null result is treated like a failure here, so the default comes back instead of
            // an exception; with no argument for an IResult<int> that default is 0.
            return result is null || !result.IsSuccess ? defaultValue : result.Value;
        }

        /// <summary>
        /// 获取结果值或默认值
        /// </summary>
        /// <typeparam name="T">结果数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="defaultValueFactory">默认值工厂方法</param>
        /// <returns>成功时返回结果值，失败时返回默认值工厂方法的结果</returns>
        public static T GetValueOrDefault<T>(this IResult<T> result, Func<T> defaultValueFactory)
        {
            Exceptions.Ensure.NotNull(defaultValueFactory, nameof(defaultValueFactory));

            // The factory has already been checked, and it is called only for a null or failed
            // result.
            return result is null || !result.IsSuccess ? defaultValueFactory() : result.Value;
        }

        /// <summary>
        /// 匹配成功与失败情况 - 返回指定类型
        /// </summary>
        /// <typeparam name="T">结果数据类型</typeparam>
        /// <typeparam name="TResult">返回值类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="onSuccess">成功时的处理函数，接收结果值</param>
        /// <param name="onFailure">失败时的处理函数，接收错误信息</param>
        /// <returns>根据结果状态返回的值</returns>
        public static TResult Match<T, TResult>(this IResult<T> result, Func<T, TResult> onSuccess, Func<string, TResult> onFailure)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));
            Exceptions.Ensure.NotNull(onSuccess, nameof(onSuccess));
            Exceptions.Ensure.NotNull(onFailure, nameof(onFailure));

            // Both handlers are checked before the branch is chosen, so a null handler for the
            // branch that would not run is still reported.
            return result.IsSuccess ? onSuccess(result.Value) : onFailure(result.Error);
        }

        /// <summary>
        /// 匹配成功与失败情况 - 返回指定类型（异步版本）
        /// </summary>
        /// <typeparam name="T">结果数据类型</typeparam>
        /// <typeparam name="TResult">返回值类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="onSuccess">成功时的异步处理函数，接收结果值</param>
        /// <param name="onFailure">失败时的异步处理函数，接收错误信息</param>
        /// <returns>根据结果状态返回的值</returns>
        public static async Task<TResult> MatchAsync<T, TResult>(
            this IResult<T> result,
            Func<T, Task<TResult>> onSuccess,
            Func<string, Task<TResult>> onFailure)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));
            Exceptions.Ensure.NotNull(onSuccess, nameof(onSuccess));
            Exceptions.Ensure.NotNull(onFailure, nameof(onFailure));

            return result.IsSuccess ? await onSuccess(result.Value).ConfigureAwait(false)
                                 : await onFailure(result.Error).ConfigureAwait(false);
        }

        #endregion

        #region 业务最佳实践扩展方法

        /// <summary>
        /// 满足条件时执行操作
        /// </summary>
        /// <param name="result">Result实例</param>
        /// <param name="condition">条件函数</param>
        /// <param name="error">条件不满足时的错误信息</param>
        /// <param name="errorCode">错误码</param>
        /// <returns>原始Result实例或失败结果</returns>
        public static Result Satisfies(this Result result, Func<bool> condition, string error, object errorCode = null)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));
            Exceptions.Ensure.NotNull(condition, nameof(condition));

            if (result.IsFailure)
            {
                return result;
            }

            // A failure returns unchanged without evaluating condition, so in a chain the first
            // failing check keeps its error. For example, a successful result with a condition
            // returning false, error "x" and code 1 becomes a failure with error "x", code 1 and
            // ResultErrorType.Unknown; a second Satisfies after it skips its condition.
            return condition() ? result : Result.Fail(error, errorCode, ResultErrorType.Unknown);
        }

        /// <summary>
        /// 满足条件时执行操作
        /// </summary>
        /// <typeparam name="T">结果数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="predicate">条件函数</param>
        /// <param name="error">条件不满足时的错误信息</param>
        /// <param name="errorCode">错误码</param>
        /// <returns>原始Result实例或失败结果</returns>
        public static Result<T> Satisfies<T>(this Result<T> result, Func<T, bool> predicate, string error, object errorCode = null)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));
            Exceptions.Ensure.NotNull(predicate, nameof(predicate));

            if (result.IsFailure)
            {
                return result;
            }

            // predicate receives the value only on success; when it returns true the same instance
            // comes back, so the value stays in place.
            return predicate(result.Value) ? result : Result.Fail<T>(error, errorCode, ResultErrorType.Unknown);
        }

        /// <summary>
        /// 满足条件时异步执行操作
        /// </summary>
        /// <typeparam name="T">结果数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="predicate">异步条件函数</param>
        /// <param name="error">条件不满足时的错误信息</param>
        /// <param name="errorCode">错误码</param>
        /// <returns>原始Result实例或失败结果</returns>
        public static async Task<Result<T>> SatisfiesAsync<T>(
            this Result<T> result,
            Func<T, Task<bool>> predicate,
            string error,
            object errorCode = null)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));
            Exceptions.Ensure.NotNull(predicate, nameof(predicate));

            if (result.IsFailure)
            {
                return result;
            }

            // The predicate is awaited only for a success, and an exception from it is not caught.
            return await predicate(result.Value).ConfigureAwait(false)
                ? result
                : Result.Fail<T>(error, errorCode, ResultErrorType.Unknown);
        }


        /// <summary>
        /// 满足条件时异步执行操作
        /// </summary>
        /// <typeparam name="T">结果数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="condition">异步条件函数</param>
        /// <param name="error">条件不满足时的错误信息</param>
        /// <param name="errorCode">错误码</param>
        /// <returns>原始Result实例或失败结果</returns>
        public static async Task<Result> SatisfiesAsync(
            this Result result,
            Func<Task<bool>> condition,
            string error,
            object errorCode = null)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));
            Exceptions.Ensure.NotNull(condition, nameof(condition));

            if (result.IsFailure)
            {
                return result;
            }

            // condition is awaited only when the result succeeded, so the check never runs for an
            // earlier failure.
            return await condition().ConfigureAwait(false)
                ? result
                : Result.Fail(error, errorCode, ResultErrorType.Unknown);
        }

        /// <summary>
        /// 满足条件时执行操作 - 错误消息可依赖于结果值
        /// </summary>
        /// <typeparam name="T">结果数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="predicate">条件函数</param>
        /// <param name="errorFactory">错误消息工厂函数</param>
        /// <returns>原始Result实例或失败结果</returns>
        public static Result<T> Satisfies<T>(this Result<T> result, Func<T, bool> predicate, Func<T, string> errorFactory)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));
            Exceptions.Ensure.NotNull(predicate, nameof(predicate));
            Exceptions.Ensure.NotNull(errorFactory, nameof(errorFactory));

            if (result.IsFailure)
            {
                return result;
            }

            // errorFactory runs only when the predicate fails and gets the same value. For
            // example, value 7 with predicate v => v < 5 and factory v => $"{v} too big" yields
            // error "7 too big" and a null error code.
            return predicate(result.Value) ? result : Result.Fail<T>(errorFactory(result.Value), null, ResultErrorType.Unknown);
        }

        /// <summary>
        /// 转换为Minimal API结果
        /// </summary>
        /// <param name="result">Result实例</param>
        /// <returns>Minimal API结果</returns>
        public static ApiResult ToApiResult(this Result result)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));

            // Success carries a null message and no data; failure copies the code and text from
            // the result.
            return result.IsSuccess
                ? ApiResult.Ok(null)
                : ApiResult.Fail(result.ErrorCode, result.Error);
        }

        /// <summary>
        /// 转换为Minimal API结果，包含TraceId
        /// </summary>
        /// <param name="result">Result实例</param>
        /// <param name="traceId">跟踪ID</param>
        /// <returns>Minimal API结果</returns>
        public static ApiResult ToApiResult(this Result result, string traceId)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));
            // Builds the plain conversion first, then attaches the trace id, so the id is added
            // for success and failure alike.
            return result.ToApiResult().WithTraceId(traceId);
        }

        /// <summary>
        /// 转换为Minimal API结果，这是推荐的方法
        /// </summary>
        /// <param name="result">Result实例</param>
        /// <param name="successMessage">成功时的消息</param>
        /// <param name="traceId">跟踪标识</param>
        /// <returns>Minimal API结果</returns>
        /// <remarks>A single string argument binds here, as the message; a trace id alone is passed by name (traceId:).</remarks>
        [OverloadResolutionPriority(1)]
        public static ApiResult ToApiResult(this Result result, string successMessage, string? traceId = null)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));

            var apiResult = result.IsSuccess
                ? ApiResult.Ok(successMessage)
                : ApiResult.Fail(result.ErrorCode, result.Error);

            // A null traceId skips WithTraceId; any non-null value is attached.
            return traceId == null ? apiResult : apiResult.WithTraceId(traceId);
        }

        /// <summary>
        /// 转换为Minimal API结果，直接返回数据
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <returns>Minimal API结果</returns>
        public static ApiResult<T> ToApiResult<T>(this Result<T> result)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));

            // On success the value is carried into ApiResult<T> with a null message; on failure
            // only the code and text are kept.
            return result.IsSuccess
                ? ApiResult<T>.Ok(result.Value, null)
                : ApiResult<T>.Fail(result.ErrorCode, result.Error);
        }

        /// <summary>
        /// 转换为Minimal API结果，直接返回数据，包含TraceId
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="traceId">跟踪ID</param>
        /// <returns>Minimal API结果</returns>
        public static ApiResult<T> ToApiResult<T>(this Result<T> result, string traceId)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));
            // Because result is a Result<T>, this call binds to the generic parameterless
            // overload, which is an exact match, so the value stays in the output instead of going
            // through the non-generic conversion.
            return result.ToApiResult().WithTraceId(traceId);
        }

        /// <summary>
        /// 转换为Minimal API结果，直接返回数据
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="result">Result实例</param>
        /// <param name="successMessage">成功时的消息</param>
        /// <param name="traceId">跟踪标识</param>
        /// <returns>Minimal API结果</returns>
        /// <remarks>A single string argument binds here, as the message; a trace id alone is passed by name (traceId:).</remarks>
        [OverloadResolutionPriority(1)]
        public static ApiResult<T> ToApiResult<T>(this Result<T> result, string successMessage, string? traceId = null)
        {
            Exceptions.Ensure.NotNull(result, nameof(result));

            // successMessage is used only on success; a failure ignores it and reports the
            // result's own error text.
            var apiResult = result.IsSuccess
                ? ApiResult<T>.Ok(result.Value, successMessage)
                : ApiResult<T>.Fail(result.ErrorCode, result.Error);

            return traceId == null ? apiResult : apiResult.WithTraceId(traceId);
        }

        /// <summary>
        /// 结果转换为适用于Minimal API的结果类型
        /// </summary>
        /// <param name="result">Result实例</param>
        /// <param name="traceId">跟踪标识</param>
        /// <returns>Minimal API结果</returns>
        [return: NotNull]
        public static ApiResult ToApiResult(this IResult result, string? traceId = null)
        {
            // Serves callers holding only the IResult interface; for a Result or Result<T>
            // variable the more specific overloads are chosen. A success here never carries data.
            var apiResult = result.IsSuccess ? ApiResult.Ok(null) : ApiResult.Fail(result.ErrorCode, result.Error);

            return traceId == null ? apiResult : apiResult.WithTraceId(traceId);
        }

        #endregion
    }
}
