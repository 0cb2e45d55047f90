/*
 * Wraps an operation's outcome with a typed value. It builds on the base Result's success flag,
 * error text, error code, error type and exception, which the members read through IsSuccess,
 * IsFailure, Error, ErrorCode and ErrorType. Map, Bind, their async forms and the OnSuccess
 * overloads taking a function carry a failure's error, code and type forward into a Result of the
 * new type, and call the user delegate only on success. OnSuccess with an action, OnFailure,
 * Finally, Tap and TapError run a delegate and return this same instance for chaining. Instances
 * come from Result.Ok and Result.Fail, since the constructors are internal.
 */
using SyleZo.Core.Exceptions;
using System.Diagnostics.CodeAnalysis;

namespace SyleZo.Core.Results
{
    /// <summary>
    /// 表示一个操作的结果，包含成功或失败状态以及可选的错误消息和结果数据
    /// </summary>
    /// <typeparam name="T">结果数据类型</typeparam>
    public class Result<T> : Result, IResult<T>
    {
        /// <summary>
        /// 结果数据
        /// </summary>
        private readonly T? _value;

        /// <summary>
        /// 获取结果数据
        /// </summary>
        /// <exception cref="InvalidOperationException">在失败结果上尝试获取值时抛出</exception>
        public T Value
        {
            get
            {
                // A failed result throws here instead of returning the stored field. Callers must
                // test IsSuccess first, or use GetValueOrDefault, Match or the implicit
                // conversion, none of which read Value on failure.
                return IsSuccess ? _value
                    : throw new InvalidOperationException($"无法获取失败结果的值: {Error}");
            }
        }

        /// <summary>
        /// 初始化结果实例
        /// </summary>
        /// <param name="value">结果数据</param>
        /// <param name="isSuccess">是否成功</param>
        /// <param name="error">错误消息</param>
        /// <param name="errorCode">错误码</param>
        /// <param name="exception">异常信息</param>
        internal Result(T value, bool isSuccess, string? error, object? errorCode, Exception? exception)
            : base(isSuccess, error, errorCode, exception)
        {
            // The value is stored even when isSuccess is false, but every reader of the field in
            // this class returns it only after checking IsSuccess.
            _value = value;
        }

        /// <summary>
        /// Same as the constructor above but forwards an explicit ResultErrorType to the base; the
        /// other form leaves the error type to the base constructor.
        /// </summary>
        internal Result(T value, bool isSuccess, string? error, object? errorCode, ResultErrorType errorType, Exception? exception)
            : base(isSuccess, error, errorCode, errorType, exception)
        {
            _value = value;
        }

        /// <summary>
        /// 获取结果值或提供默认值
        /// </summary>
        /// <param name="defaultValue">默认值</param>
        /// <returns>成功时返回结果值，失败时返回默认值</returns>
        public T? GetValueOrDefault(T? defaultValue = default)
        {
            // Never throws: a failure returns defaultValue, which is default(T) when omitted, for
            // example null for a reference type or 0 for int.
            return IsSuccess ? _value : defaultValue;
        }

        /// <summary>
        /// 获取结果值或提供默认值（延迟求值）
        /// </summary>
        /// <param name="defaultValueFactory">默认值工厂方法</param>
        /// <returns>成功时返回结果值，失败时返回默认值工厂方法的结果</returns>
        public T GetValueOrDefault(Func<T> defaultValueFactory)
        {
            // The factory is checked before IsSuccess is read, so a null factory reaches the check
            // even on a successful result that would not need it; the factory itself runs only on
            // failure.
            Exceptions.Ensure.NotNull(defaultValueFactory, nameof(defaultValueFactory));

            return IsSuccess ? _value! : defaultValueFactory();
        }

        /// <summary>
        /// 转换结果值到新类型
        /// </summary>
        /// <typeparam name="TNew">新的结果数据类型</typeparam>
        /// <param name="mapper">转换函数</param>
        /// <returns>转换后的结果</returns>
        public Result<TNew> Map<TNew>(Func<T, TNew> mapper)
        {
            if (mapper == null)
            {
                // A null mapper yields a failed result carrying an ArgumentNullException rather
                // than throwing. This check comes before the success test, so a failed input also
                // returns this new failure instead of its own error.
                return Result.Fail<TNew>(new ArgumentNullException(nameof(mapper)));
            }

            if (!IsSuccess)
            {
                // Forwards the original error text, code and type so a failure travels unchanged
                // through a chain of Map calls; the mapper is never invoked.
                return Result.Fail<TNew>(Error!, ErrorCode, ErrorType);
            }

            try
            {
                // Any exception the mapper throws is caught below and turned into a failed result
                // built from that exception, so Map does not throw for mapper errors.
                return Result.Ok<TNew>(mapper(_value!));
            }
            catch (Exception ex)
            {
                return Result.Fail<TNew>(ex);
            }
        }

        /// <summary>
        /// 异步转换结果值到新类型
        /// </summary>
        /// <typeparam name="TNew">新的结果数据类型</typeparam>
        /// <param name="mapper">异步转换函数</param>
        /// <returns>转换后的结果</returns>
        public async Task<Result<TNew>> MapAsync<TNew>(Func<T, Task<TNew>> mapper)
        {
            if (mapper == null)
            {
                return Result.Fail<TNew>(new ArgumentNullException(nameof(mapper)));
            }

            if (!IsSuccess)
            {
                return Result.Fail<TNew>(Error!, ErrorCode, ErrorType);
            }

            try
            {
                // The mapper call sits inside the try, so an exception thrown before the task is
                // returned and one surfacing at the await both end as a failed result;
                // ConfigureAwait(false) keeps the continuation off the captured context.
                var result = await mapper(_value!).ConfigureAwait(false);
                return Result.Ok(result);
            }
            catch (Exception ex)
            {
                return Result.Fail<TNew>(ex);
            }
        }

        /// <summary>
        /// 绑定操作 (Monadic Bind/FlatMap)
        /// </summary>
        /// <typeparam name="TNew">新的结果数据类型</typeparam>
        /// <param name="binder">绑定函数</param>
        /// <returns>绑定操作结果</returns>
        public Result<TNew> Bind<TNew>(Func<T, Result<TNew>> binder)
        {
            if (binder == null)
            {
                return Result.Fail<TNew>(new ArgumentNullException(nameof(binder)));
            }

            if (!IsSuccess)
            {
                return Result.Fail<TNew>(Error!, ErrorCode, ErrorType);
            }

            try
            {
                // Unlike Map, the binder's own Result is returned as is, so a binder that fails
                // decides the error, code and type; only thrown exceptions are wrapped.
                return binder(_value!);
            }
            catch (Exception ex)
            {
                return Result.Fail<TNew>(ex);
            }
        }

        /// <summary>
        /// 异步绑定操作 (Monadic Bind/FlatMap)
        /// </summary>
        /// <typeparam name="TNew">新的结果数据类型</typeparam>
        /// <param name="binder">异步绑定函数</param>
        /// <returns>绑定操作结果</returns>
        public async Task<Result<TNew>> BindAsync<TNew>(Func<T, Task<Result<TNew>>> binder)
        {
            if (binder == null)
            {
                return Result.Fail<TNew>(new ArgumentNullException(nameof(binder)));
            }

            if (!IsSuccess)
            {
                return Result.Fail<TNew>(Error!, ErrorCode, ErrorType);
            }

            try
            {
                // Awaiting inside the try turns a faulted binder task into a failed result instead
                // of an exception from BindAsync.
                return await binder(_value!).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return Result.Fail<TNew>(ex);
            }
        }

        #region IResult<T> 接口实现

        /// <summary>
        /// 成功时执行操作
        /// </summary>
        /// <param name="action">成功时执行的操作，接收结果值</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public Result<T> OnSuccess(Action<T> action)
        {
            // A null action is skipped silently; an exception thrown by the action is not caught
            // and reaches the caller.
            if (IsSuccess && action != null)
            {
                action(Value);
            }

            return this;
        }

        /// <summary>
        /// 成功时异步执行操作
        /// </summary>
        /// <param name="action">成功时执行的异步操作，接收结果值</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public async Task<Result<T>> OnSuccessAsync(Func<T, Task> action)
        {
            if (IsSuccess && action != null)
            {
                await action(Value).ConfigureAwait(false);
            }

            return this;
        }

        /// <summary>
        /// 函数式编程：成功时继续执行函数，失败时返回失败结果
        /// </summary>
        /// <typeparam name="TNew">返回结果数据类型</typeparam>
        /// <param name="func">成功时执行的函数</param>
        /// <returns>新的Result实例</returns>
        public Result<TNew> OnSuccess<TNew>(Func<T, Result<TNew>> func)
        {
            if (func == null)
            {
                return Result.Fail<TNew>(new ArgumentNullException(nameof(func)));
            }

            if (!IsSuccess)
            {
                return Result.Fail<TNew>(Error!, ErrorCode, ErrorType);
            }

            // Same shape as Bind but without a try block: an exception from func propagates to the
            // caller instead of becoming a failed result.
            return func(Value);
        }

        /// <summary>
        /// 函数式编程：成功时异步继续执行函数，失败时返回失败结果
        /// </summary>
        /// <typeparam name="TNew">返回结果数据类型</typeparam>
        /// <param name="func">成功时执行的异步函数</param>
        /// <returns>新的Result实例</returns>
        public async Task<Result<TNew>> OnSuccessAsync<TNew>(Func<T, Task<Result<TNew>>> func)
        {
            if (func == null)
            {
                return Result.Fail<TNew>(new ArgumentNullException(nameof(func)));
            }

            // The failure branch builds its result without invoking func; on success the awaited
            // result is returned unchanged and exceptions from func are not caught.
            return IsSuccess
                ? await func(Value).ConfigureAwait(false)
                : Result.Fail<TNew>(Error!, ErrorCode, ErrorType);
        }

        /// <summary>
        /// 失败时执行操作
        /// </summary>
        /// <param name="action">失败时执行的操作，接收错误信息</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public Result<T> OnFailure(Action<string> action)
        {
            if (IsFailure && action != null)
            {
                // The action receives whatever text the base stored as the error; it runs only
                // when IsFailure is true.
                action(Error!);
            }

            return this;
        }

        /// <summary>
        /// 失败时异步执行操作
        /// </summary>
        /// <param name="action">失败时执行的异步操作，接收错误信息</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public async Task<Result<T>> OnFailureAsync(Func<string, Task> action)
        {
            if (IsFailure && action != null)
            {
                await action(Error!).ConfigureAwait(false);
            }

            return this;
        }

        /// <summary>
        /// 无论成功失败都执行操作（类似finally）
        /// </summary>
        /// <param name="action">无论成功失败都执行的操作</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public Result<T> Finally(Action action)
        {
            // Runs on success and failure alike, after the earlier links in the chain have run,
            // and returns the same instance.
            if (action != null)
            {
                action();
            }

            return this;
        }

        /// <summary>
        /// 无论成功失败都异步执行操作（类似finally）
        /// </summary>
        /// <param name="action">无论成功失败都执行的异步操作</param>
        /// <returns>原始Result实例，支持方法链调用</returns>
        public async Task<Result<T>> FinallyAsync(Func<Task> action)
        {
            if (action != null)
            {
                await action().ConfigureAwait(false);
            }

            return this;
        }

        /// <summary>
        /// 在成功时执行动作，但不影响返回结果
        /// </summary>
        /// <param name="action">要执行的动作，接收结果值</param>
        /// <returns>当前结果实例（支持链式调用）</returns>
        public Result<T> Tap(Action<T> action)
        {
            // Behaves like OnSuccess(Action<T>): the action sees the value only on success, and
            // its outcome does not change the returned instance.
            if (IsSuccess && action != null)
            {
                action(Value);
            }
            return this;
        }

        /// <summary>
        /// 在成功时执行异步动作，但不影响返回结果
        /// </summary>
        /// <param name="action">要执行的异步动作，接收结果值</param>
        /// <returns>当前结果实例（支持链式调用）</returns>
        public async Task<Result<T>> TapAsync(Func<T, Task> action)
        {
            if (IsSuccess && action != null)
            {
                await action(Value).ConfigureAwait(false);
            }
            return this;
        }

        /// <summary>
        /// 无论成功失败都执行动作，但不影响返回结果
        /// </summary>
        /// <param name="action">要执行的动作，不接收参数</param>
        /// <returns>当前结果实例（支持链式调用）</returns>
        public Result<T> Tap(Action action)
        {
            if (action != null)
            {
                action();
            }
            return this;
        }

        /// <summary>
        /// 无论成功失败都执行异步动作，但不影响返回结果
        /// </summary>
        /// <param name="action">要执行的异步动作，不接收参数</param>
        /// <returns>当前结果实例（支持链式调用）</returns>
        public async Task<Result<T>> TapAsync(Func<Task> action)
        {
            if (action != null)
            {
                await action().ConfigureAwait(false);
            }
            return this;
        }

        /// <summary>
        /// 在失败时执行动作，但不影响返回结果
        /// </summary>
        /// <param name="action">要执行的动作，接收错误信息和错误码</param>
        /// <returns>当前结果实例（支持链式调用）</returns>
        public Result<T> TapError(Action<string?, object?> action)
        {
            if (IsFailure && action != null)
            {
                // The delegate is typed to accept a null error text and a null code, so both are
                // passed without null-forgiving.
                action(Error, ErrorCode);
            }
            return this;
        }

        /// <summary>
        /// 在失败时执行异步动作，但不影响返回结果
        /// </summary>
        /// <param name="action">要执行的异步动作，接收错误信息和错误码</param>
        /// <returns>当前结果实例（支持链式调用）</returns>
        public async Task<Result<T>> TapErrorAsync(Func<string?, object?, Task> action)
        {
            if (IsFailure && action != null)
            {
                await action(Error, ErrorCode).ConfigureAwait(false);
            }
            return this;
        }

        /// <summary>
        /// 匹配成功与失败情况 - 返回指定类型
        /// </summary>
        /// <typeparam name="TResult">返回值类型</typeparam>
        /// <param name="onSuccess">成功时的处理函数，接收结果值</param>
        /// <param name="onFailure">失败时的处理函数，接收错误信息</param>
        /// <returns>根据结果状态返回的值</returns>
        public TResult Match<TResult>(Func<T, TResult> onSuccess, Func<string, TResult> onFailure)
        {
            // Both handlers are checked before the branch is chosen, so a null handler is reported
            // even for the branch that would not run.
            Exceptions.Ensure.NotNull(onSuccess, nameof(onSuccess));
            Exceptions.Ensure.NotNull(onFailure, nameof(onFailure));

            return IsSuccess ? onSuccess(Value) : onFailure(Error!);
        }

        /// <summary>
        /// 匹配成功与失败情况 - 返回指定类型（异步版本）
        /// </summary>
        /// <typeparam name="TResult">返回值类型</typeparam>
        /// <param name="onSuccess">成功时的异步处理函数，接收结果值</param>
        /// <param name="onFailure">失败时的异步处理函数，接收错误信息</param>
        /// <returns>根据结果状态返回的值</returns>
        public async Task<TResult> MatchAsync<TResult>(
            Func<T, Task<TResult>> onSuccess,
            Func<string, Task<TResult>> onFailure)
        {
            Exceptions.Ensure.NotNull(onSuccess, nameof(onSuccess));
            Exceptions.Ensure.NotNull(onFailure, nameof(onFailure));

            return IsSuccess ? await onSuccess(Value).ConfigureAwait(false)
                                 : await onFailure(Error!).ConfigureAwait(false);
        }

        #endregion

        /// <summary>
        /// 隐式转换为结果值类型
        /// </summary>
        /// <param name="result">结果实例</param>
        /// <returns>结果值</returns>
        public static implicit operator T?([AllowNull] Result<T> result)
        {
            // A null reference or a failed result converts to default(T) instead of throwing as
            // Value does. For an unconstrained T that is a value type, T? is T itself, so a failed
            // Result<int> converts to 0, the same as a stored 0.
            return result?.IsSuccess == true ? result._value : default;
        }

        /// <summary>
        /// 创建成功结果，值类型
        /// </summary>
        /// <param name="value">结果数据</param>
        /// <returns>成功结果</returns>
        public static Result<T> Success(T value)
        {
            // Static factory matching Result.Ok, for callers that name the value type on
            // Result<T>.
            return Result.Ok(value);
        }

        /// <summary>
        /// 创建失败结果
        /// </summary>
        /// <param name="error">错误消息</param>
        /// <param name="errorCode">错误码</param>
        /// <param name="errorType">错误类型</param>
        /// <returns>失败结果</returns>
        public static Result<T> Failure(string error, object? errorCode = null,
            ResultErrorType errorType = ResultErrorType.Unknown)
        {
            // errorType falls back to ResultErrorType.Unknown when the caller supplies none.
            return Result.Fail<T>(error, errorCode, errorType);
        }

        /// <summary>
        /// 从异常创建失败结果
        /// </summary>
        /// <param name="exception">异常</param>
        /// <returns>失败结果</returns>
        public static Result<T> FromException(Exception exception)
        {
            return Result.Fail<T>(exception);
        }
    }
}
