/*
 * Represents the outcome of an operation without throwing. It holds a success flag and, on
 * failure, an error message, an optional error code, a ResultErrorType and an optional captured
 * exception, all fixed at construction. Static factories build successes and failures, each
 * failure kind with its own default message, and generic twins build Result<T> with a default
 * value on failure. Try and TryAsync run a delegate and turn thrown exceptions into failures, and
 * the Combine, CombineAll, Any and CombineValid families fold many results, with the async
 * versions awaiting their factories one at a time. Instance pipeline methods run side effects and
 * return the same instance, while ThrowIfFailed and Match turn the result back into an exception
 * or a chosen value.
 */
using System.Runtime.CompilerServices;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Results;

    /// <summary>
    /// 不会抛异常的结果（函数式设计）
    /// 支持链式调用、异常捕获、组合、Match等模式
    /// </summary>
    public class Result : IResult
    {
        /// <summary>是否成功</summary>
        public bool IsSuccess { get; }

        /// <summary>是否失败</summary>
        public bool IsFailure => !IsSuccess;

        /// <summary>错误信息</summary>
        public string? Error { get; }

        /// <summary>错误码</summary>
        public object? ErrorCode { get; }

        /// <summary>错误类型</summary>
        public ResultErrorType ErrorType { get; }

        /// <summary>原始异常（用于异常捕获场景）</summary>
        public Exception? Exception { get; }
        
        #region constructor

        /// <summary>
        /// 构造函数（不允许直接实例化）
        /// </summary>
        protected Result(bool isSuccess, string? error, object? errorCode, Exception? exception)
            : this(isSuccess, error, errorCode, ResultErrorType.Unknown, exception)
        {
        }

        /// <summary>
        /// 构造函数（不允许直接实例化）
        /// </summary>
        protected Result(bool isSuccess, string? error, object? errorCode, ResultErrorType errorType,
            Exception? exception)
        {
            // All properties are get-only, so these assignments are final for the instance. The
            // pipeline methods below can therefore hand back this instead of a copy.
            IsSuccess = isSuccess;
            Error = error;
            ErrorCode = errorCode;
            ErrorType = errorType;
            Exception = exception;
        }

        #endregion

        #region ok, success

        /// <summary>
        /// 成功（无返回值）
        /// </summary>
        public static Result Ok()
        {
            // The four-argument constructor is used, so a success still reports ErrorType.Unknown.
            // Callers must test IsSuccess rather than ErrorType to tell outcomes apart.
            return new Result(true, null, null, null);
        }

        /// <summary>
        /// 成功（无返回值，别名）
        /// </summary>
        public static Result Success()
        {
            // Delegates to Ok, so the two names produce identical results.
            return Ok();
        }

        /// <summary>
        /// 成功（有返回值）
        /// </summary>
        public static Result<T> Ok<T>(T value)
        {
            // Result<T> takes the value as its first constructor argument, ahead of the success
            // flag.
            return new Result<T>(value, true, null, null, null);
        }

        #endregion

        #region fail, failure

        /// <summary>
        /// 失败（无返回值）
        /// </summary>
        public static Result Fail(string? error, object? errorCode = null, ResultErrorType errorType = ResultErrorType.Unknown)
        {
            // A null error is replaced by the default failure message, so a failure built here
            // always has a non-null Error that the pipeline methods can pass on.
            return new Result(false, error ?? "操作失败", errorCode, errorType, null);
        }

        /// <summary>
        /// 失败（无返回值，别名）
        /// </summary>
        public static Result Failure(string? error, object? errorCode = null, ResultErrorType errorType = ResultErrorType.Unknown)
        {
            // Pure alias; the same defaults and error type apply as in Fail.
            return Fail(error, errorCode, errorType);
        }

        /// <summary>
        /// 失败（有返回值）
        /// </summary>
        public static Result<T> Fail<T>(string? error, object? errorCode = null, ResultErrorType errorType = ResultErrorType.Unknown)
        {
            // The value slot is default(T), for example null for reference types or 0 for int,
            // since a failure carries no data.
            return new Result<T>(default, false, error ?? "操作失败", errorCode, errorType, null);
        }

        /// <summary>
        /// 失败（无返回值，从异常）
        /// </summary>
        public static Result Fail(Exception exception)
        {
            // Overloads are chosen by static type. An exception typed as Exception, such as the
            // one caught in Try, lands here even when it is a BusinessException or
            // ValidationException at runtime. Its error code and type then depend only on the
            // AppFriendlyException test: such exceptions give their ErrorCode and Business, while
            // any other exception gives no code and Unknown.
            var errorCode = exception is AppFriendlyException appEx ? appEx.ErrorCode : null;
            var errorType = exception is AppFriendlyException ? ResultErrorType.Business : ResultErrorType.Unknown;
            return new Result(false, exception.Message ?? "操作失败", errorCode, errorType, exception);
        }

        /// <summary>
        /// 失败（有返回值，从异常）
        /// </summary>
        public static Result<T> Fail<T>(Exception exception)
        {
            // Same classification as the non-generic overload, with default(T) as the value and
            // the exception kept for ThrowIfFailed.
            var errorCode = exception is AppFriendlyException appEx ? appEx.ErrorCode : null;
            var errorType = exception is AppFriendlyException ? ResultErrorType.Business : ResultErrorType.Unknown;
            return new Result<T>(default, false, exception.Message ?? "操作失败", errorCode, errorType, exception);
        }

        /// <summary>
        /// 失败（业务异常）
        /// </summary>
        public static Result Fail(BusinessException exception)
        {
            // The error type is fixed to Business, and the exception is stored so ThrowIfFailed
            // can rethrow this same object later.
            return new Result(false, exception.Message, exception.ErrorCode, ResultErrorType.Business, exception);
        }

        /// <summary>
        /// 失败（业务异常，有返回值）
        /// </summary>
        public static Result<T> Fail<T>(BusinessException exception)
        {
            return new Result<T>(default, false, exception.Message, exception.ErrorCode, ResultErrorType.Business, exception);
        }

        /// <summary>
        /// 失败（验证异常）
        /// </summary>
        public static Result Fail(ValidationException exception)
        {
            // Ensure runs before Message and ErrorCode are read from the exception.
            Ensure.NotNull(exception, nameof(exception));
            return new Result(false, exception.Message, exception.ErrorCode, ResultErrorType.Validation, exception);
        }

        /// <summary>
        /// 失败（验证异常，有返回值）
        /// </summary>
        public static Result<T> Fail<T>(ValidationException exception)
        {
            Ensure.NotNull(exception, nameof(exception));
            return new Result<T>(default, false, exception.Message, exception.ErrorCode, ResultErrorType.Validation,
                exception);
        }

        #endregion

        #region common fail

        /// <summary>
        /// 未找到
        /// </summary>
        public static Result NotFound(string? message = null, object? errorCode = null)
        {
            // Each common-failure factory pairs a fixed ResultErrorType with its own default
            // message, used when message is null; errorCode passes through unchanged and no
            // exception is stored.
            return new Result(false, message ?? "资源不存在", errorCode, ResultErrorType.NotFound, null);
        }

        /// <summary>
        /// 未找到（有返回值）
        /// </summary>
        public static Result<T> NotFound<T>(string? message = null, object? errorCode = null)
        {
            // The generic form keeps the NotFound type and default message and sets the value to
            // default(T).
            return new Result<T>(default, false, message ?? "资源不存在", errorCode, ResultErrorType.NotFound, null);
        }

        /// <summary>
        /// 未授权
        /// </summary>
        public static Result Unauthorized(string? message = null, object? errorCode = null)
        {
            return new Result(false, message ?? "未授权访问", errorCode, ResultErrorType.Unauthorized, null);
        }

        /// <summary>
        /// 未授权（有返回值）
        /// </summary>
        public static Result<T> Unauthorized<T>(string? message = null, object? errorCode = null)
        {
            return new Result<T>(default, false, message ?? "未授权访问", errorCode, ResultErrorType.Unauthorized,
                null);
        }

        /// <summary>
        /// 禁止访问
        /// </summary>
        public static Result Forbidden(string? message = null, object? errorCode = null)
        {
            return new Result(false, message ?? "禁止访问", errorCode, ResultErrorType.Forbidden, null);
        }

        /// <summary>
        /// 禁止访问（有返回值）
        /// </summary>
        public static Result<T> Forbidden<T>(string? message = null, object? errorCode = null)
        {
            return new Result<T>(default, false, message ?? "禁止访问", errorCode, ResultErrorType.Forbidden, null);
        }

        /// <summary>
        /// 超时
        /// </summary>
        public static Result Timeout(string? message = null, object? errorCode = null)
        {
            // Timeout failures get the Timeout type, so callers can branch on ErrorType instead of
            // parsing the message.
            return new Result(false, message ?? "操作超时", errorCode, ResultErrorType.Timeout, null);
        }

        /// <summary>
        /// 超时（有返回值）
        /// </summary>
        public static Result<T> Timeout<T>(string? message = null, object? errorCode = null)
        {
            return new Result<T>(default, false, message ?? "操作超时", errorCode, ResultErrorType.Timeout, null);
        }

        /// <summary>
        /// 外部服务错误
        /// </summary>
        public static Result ExternalServiceError(string? message = null, object? errorCode = null)
        {
            return new Result(false, message ?? "外部服务错误", errorCode, ResultErrorType.ExternalService, null);
        }

        /// <summary>
        /// 外部服务错误（有返回值）
        /// </summary>
        public static Result<T> ExternalServiceError<T>(string? message = null, object? errorCode = null)
        {
            return new Result<T>(default, false, message ?? "外部服务错误", errorCode, ResultErrorType.ExternalService,
                null);
        }

        #endregion

        #region ==== 异常捕获处理 ====

        /// <summary>
        /// 不可捕获的异常类型（关键资源异常需要直接抛出）
        /// </summary>
        private static readonly HashSet<Type> s_nonCatchableExceptions = new()
        {
            typeof(OutOfMemoryException),
            typeof(StackOverflowException),
            typeof(ThreadAbortException),
            typeof(AccessViolationException)
        };

        /// <summary>
        /// 判断异常是否应该被捕获
        /// </summary>
        private static bool ShouldCatch(Exception ex)
        {
            // Contains compares exact runtime types, so a subclass is not matched. For example,
            // InsufficientMemoryException derives from OutOfMemoryException but is not in the set
            // and is caught. Listed types fail the when filter and propagate to the caller of Try.
            return !s_nonCatchableExceptions.Contains(ex.GetType());
        }

        /// <summary>
        /// 尝试执行操作，捕获异常返回Result
        /// </summary>
        public static Result Try(
            Action action)
        {
            // A null delegate produces a failure instead of throwing. It goes through
            // Fail(Exception), so ErrorType is Unknown and Exception holds the
            // ArgumentNullException.
            if (action == null)
                return Fail(new ArgumentNullException(nameof(action)));

            try
            {
                // Ok is reached only if action returns normally; any throw skips it and goes to
                // the filtered catch.
                action();
                return Ok();
            }
            catch (Exception ex) when (ShouldCatch(ex))
            {
                return Fail(ex);
            }
        }

        /// <summary>
        /// 尝试执行操作，捕获异常返回Result（有返回值）
        /// </summary>
        public static Result<T> Try<T>(
            Func<T> func)
        {
            if (func == null)
                return Fail<T>(new ArgumentNullException(nameof(func)));

            try
            {
                // If func throws, Ok is never called and the exception becomes a failure with
                // default(T) as its value.
                return Ok(func());
            }
            catch (Exception ex) when (ShouldCatch(ex))
            {
                return Fail<T>(ex);
            }
        }

        /// <summary>
        /// 尝试异步执行操作，捕获异常返回Result
        /// </summary>
        public static async Task<Result> TryAsync(
            Func<Task> action)
        {
            if (action == null)
                return Fail(new ArgumentNullException(nameof(action)));

            try
            {
                // The await sits inside the try, so exceptions thrown synchronously by action()
                // and faults of the returned task both reach the catch. A null task throws
                // NullReferenceException at the await, which is also turned into a failure.
                await action().ConfigureAwait(false);
                return Ok();
            }
            catch (Exception ex) when (ShouldCatch(ex))
            {
                return Fail(ex);
            }
        }

        /// <summary>
        /// 尝试异步执行操作，捕获异常返回Result（有返回值）
        /// </summary>
        public static async Task<Result<T>> TryAsync<T>(
            Func<Task<T>> func)
        {
            if (func == null)
                return Fail<T>(new ArgumentNullException(nameof(func)));

            try
            {
                // Awaiting before calling Ok means a faulted or cancelled task surfaces its
                // exception here and never produces a success.
                var value = await func().ConfigureAwait(false);
                return Ok(value);
            }
            catch (Exception ex) when (ShouldCatch(ex))
            {
                return Fail<T>(ex);
            }
        }
        #endregion

        #region ==== 组合操作 ====

        /// <summary>
        /// 组合多个Result（Fail-Fast：返回第一个失败）
        /// </summary>
        public static Result Combine(params Result[] results)
        {
            // No inputs count as success.
            if (results == null || results.Length == 0)
                return Ok();

            // Returns the same failed instance rather than a copy, so its ErrorType and Exception
            // are kept. For example, [Ok, NotFound, Timeout] yields the NotFound instance.
            var firstFailure = results.FirstOrDefault(r => r.IsFailure);
            return firstFailure ?? Ok();
        }

        /// <summary>
        /// 组合多个Result（收集所有失败信息，返回聚合错误）
        /// </summary>
        public static Result CombineAll(params Result[] results)
        {
            if (results == null || results.Length == 0)
                return Ok();

            // All inputs are examined, unlike Combine, which stops at the first failure.
            var failures = results.Where(r => r.IsFailure).ToList();
            if (failures.Count == 0)
                return Ok();

            // Messages are joined in input order: failures "A" and "B" give "A; B".
            var aggregatedError = string.Join("; ", failures.Select(f => f.Error));
            var firstErrorCode = failures.FirstOrDefault()?.ErrorCode;

            // Only the first failure's code survives. Because Fail(string, object) is used,
            // ErrorType becomes Unknown and no exception is attached.
            return Fail(aggregatedError, firstErrorCode);
        }

        /// <summary>
        /// 从多个Result中选择第一个成功的，全部失败则返回最后一个失败
        /// （用于健壮性处理，如：尝试多个解析方法）
        /// </summary>
        public static Result Any(params Result[] results)
        {
            // An empty or null input is a failure here, the opposite of Combine, since there is no
            // success to pick.
            if (results == null || results.Length == 0)
                return Fail("没有可用的结果");

            var successResult = results.FirstOrDefault(r => r.IsSuccess);
            // The first success is returned as is. When all inputs fail, a new failure joins every
            // Error with "; ", for example "x; y", and drops codes, types and exceptions.
            return successResult ?? Fail(string.Join("; ", results.Select(r => r.Error)));
        }

        /// <summary>
        /// 组合多个Result（有返回值）
        /// </summary>
        public static Result<T[]> Combine<T>(params Result<T>[] results)
        {
            // An empty input gives a success holding an empty array.
            if (results == null || results.Length == 0)
                return Ok(Array.Empty<T>());

            var firstFailure = results.FirstOrDefault(r => r.IsFailure);
            // The failure is rebuilt as Result<T[]> keeping Error and ErrorCode, but ErrorType
            // resets to Unknown and Exception is dropped.
            if (firstFailure != null)
                return Fail<T[]>(firstFailure.Error!, firstFailure.ErrorCode);

            // Every input succeeded at this point, so values are taken in input order; the
            // null-forgiving operator only silences warnings.
            return Ok(results.Select(r => r.Value!).ToArray());
        }

        /// <summary>
        /// 组合多个Result但只保留成功的
        /// </summary>
        public static Result<T[]> CombineValid<T>(params Result<T>[] results)
        {
            if (results == null || results.Length == 0)
                return Ok(Array.Empty<T>());

            // Failed inputs are dropped without trace and the outcome is always success. For
            // example, three inputs whose middle one fails give a two-element array.
            var valid = results.Where(r => r.IsSuccess).Select(r => r.Value!).ToArray();
            return Ok(valid);
        }

        /// <summary>
        /// 异步组合多个Result（Fail-Fast）
        /// </summary>
        public static async Task<Result> CombineAsync(
            params Func<Task<Result>>[] resultFactories)
        {
            if (resultFactories == null || resultFactories.Length == 0)
                return Ok();

            // Factories run one at a time in order. After the first failure the remaining
            // factories are never invoked, and that failed instance is returned unchanged.
            foreach (var factory in resultFactories)
            {
                var result = await factory().ConfigureAwait(false);
                if (result.IsFailure)
                    return result;
            }

            return Ok();
        }

        /// <summary>
        /// 异步组合多个Result（收集所有失败）
        /// </summary>
        public static async Task<Result> CombineAllAsync(
            params Func<Task<Result>>[] resultFactories)
        {
            if (resultFactories == null || resultFactories.Length == 0)
                return Ok();

            var results = new Result[resultFactories.Length];
            for (var i = 0; i < resultFactories.Length; i++)
            {
                // Every factory is invoked and awaited in sequence, even after failures, before
                // the array is handed to CombineAll for aggregation.
                results[i] = await resultFactories[i]().ConfigureAwait(false);
            }

            return CombineAll(results);
        }

        /// <summary>
        /// 异步选择第一个成功的Result
        /// </summary>
        public static async Task<Result> AnyAsync(
            params Func<Task<Result>>[] resultFactories)
        {
            if (resultFactories == null || resultFactories.Length == 0)
                return Fail("没有可用的结果");

            // Errors are gathered only until a success appears. The first success is returned at
            // once and later factories are skipped.
            var errors = new List<string>();
            foreach (var factory in resultFactories)
            {
                var result = await factory().ConfigureAwait(false);
                if (result.IsSuccess)
                    return result;

                // If every factory fails, the joined messages form one new failure with Unknown
                // type and no code.
                errors.Add(result.Error!);
            }

            return Fail(string.Join("; ", errors));
        }

        /// <summary>
        /// 异步组合多个Result（有返回值、Fail-Fast）
        /// </summary>
        public static async Task<Result<T[]>> CombineAsync<T>(
            params Func<Task<Result<T>>>[] resultFactories)
        {
            if (resultFactories == null || resultFactories.Length == 0)
                return Ok(Array.Empty<T>());

            // Values accumulate in factory order. A failure stops the loop, rebuilding the error
            // as Result<T[]> with the message and code but no type or exception.
            var values = new List<T>();
            foreach (var factory in resultFactories)
            {
                var result = await factory().ConfigureAwait(false);
                if (result.IsFailure)
                    return Fail<T[]>(result.Error!, result.ErrorCode);

                values.Add(result.Value!);
            }

            return Ok(values.ToArray());
        }

        /// <summary>
        /// 异步组合多个Result（有返回值、只保留成功的）
        /// </summary>
        public static async Task<Result<T[]>> CombineValidAsync<T>(
            params Func<Task<Result<T>>>[] resultFactories)
        {
            if (resultFactories == null || resultFactories.Length == 0)
                return Ok(Array.Empty<T>());

            var results = new Result<T>[resultFactories.Length];
            for (var i = 0; i < resultFactories.Length; i++)
            {
                // All factories run sequentially regardless of outcome; CombineValid then keeps
                // only the successful values.
                results[i] = await resultFactories[i]().ConfigureAwait(false);
            }

            return CombineValid(results);
        }

        #endregion

        #region operator

        /// <summary>
        /// 允许Result隐式转换为bool
        /// </summary>
        public static implicit operator bool(Result result) => result?.IsSuccess ?? false;

        #endregion
        
        #region Pipeline-Extensions（链式扩展）

        /// <summary>
        /// 成功时执行操作（同步）
        /// </summary>
        public Result OnSuccess(Action action)
        {
            // A null action is ignored, and the same instance comes back either way so chaining
            // continues.
            if (IsSuccess && action != null)
                action();

            return this;
        }

        /// <summary>
        /// 成功时执行操作（异步）
        /// </summary>
        public async Task<Result> OnSuccessAsync(Func<Task> action)
        {
            if (IsSuccess && action != null)
                await action().ConfigureAwait(false);

            return this;
        }

        /// <summary>
        /// 失败时执行操作（同步）
        /// </summary>
        public Result OnFailure(Action<string> action)
        {
            // The handler receives only the message. TapError also passes the error code.
            if (IsFailure && action != null)
                action(Error!);

            return this;
        }

        /// <summary>
        /// 失败时执行操作（异步）
        /// </summary>
        public async Task<Result> OnFailureAsync(Func<string, Task> action)
        {
            if (IsFailure && action != null)
                await action(Error!).ConfigureAwait(false);

            return this;
        }

        /// <summary>
        /// 最终执行操作（无论成功失败）（同步）
        /// </summary>
        public Result Finally(Action action)
        {
            // Runs whether or not the result succeeded, with the same behaviour as Tap; a null
            // action is skipped.
            if (action != null)
                action();

            return this;
        }

        /// <summary>
        /// 最终执行操作（无论成功失败）（异步）
        /// </summary>
        public async Task<Result> FinallyAsync(Func<Task> action)
        {
            if (action != null)
                await action().ConfigureAwait(false);

            return this;
        }

        /// <summary>
        /// 副作用操作（无论成功失败都执行）
        /// （用于日志、监控等 cross-cutting concerns）
        /// </summary>
        public Result Tap(Action action)
        {
            if (action != null)
                action();

            return this;
        }

        /// <summary>
        /// 异步副作用操作
        /// </summary>
        public async Task<Result> TapAsync(Func<Task> action)
        {
            // The task is awaited before returning, so the side effect finishes before the chain
            // continues; the result itself is unchanged.
            if (action != null)
                await action().ConfigureAwait(false);

            return this;
        }

        /// <summary>
        /// 错误处理（只在失败时执行）（同步）
        /// </summary>
        public Result TapError(Action<string, object?> action)
        {
            // Receives both the message and the error code, which may be null.
            if (IsFailure && action != null)
                action(Error!, ErrorCode);

            return this;
        }

        /// <summary>
        /// 异步错误处理
        /// </summary>
        public async Task<Result> TapErrorAsync(Func<string, object?, Task> action)
        {
            if (IsFailure && action != null)
                await action(Error!, ErrorCode).ConfigureAwait(false);

            return this;
        }

        #endregion
        
        #region ThrowIfFailed（边界场景）

        /// <summary>
        /// 失败时抛出异常（用于程序边界处）
        /// 默认抛出 Exception 或 BusinessException
        /// </summary>
        public void ThrowIfFailed()
        {
            if (IsFailure)
            {
                // Throwing the stored exception object replaces its stack trace with this throw
                // site.
                if (Exception != null)
                    throw Exception;

                // Failures without a stored exception become a BusinessException; a null code
                // becomes 0. For example, NotFound("x") throws BusinessException(0, "x").
                throw new BusinessException(ErrorCode ?? 0, Error ?? "操作失败");
            }
        }

        /// <summary>
        /// 失败时抛出自定义异常（用于程序边界处）
        /// </summary>
        /// <typeparam name="TException">异常类型</typeparam>
        /// <param name="exceptionFactory">异常工厂方法</param>
        public void ThrowIfFailed<TException>(Func<string, TException> exceptionFactory)
            where TException : Exception
        {
            // With a null factory nothing is thrown, even on failure, so the call does nothing.
            if (IsFailure && exceptionFactory != null)
                throw exceptionFactory(Error!);
        }

        #endregion
        
        #region Match（结果匹配）

        /// <summary>
        /// 匹配结果（同步）
        /// </summary>
        public TResult Match<TResult>(
            Func<TResult> onSuccess,
            Func<string, TResult> onFailure)
        {
            // Both delegates are checked even though only one will run, so a null branch is
            // rejected regardless of state.
            Ensure.NotNull(onSuccess, nameof(onSuccess));
            Ensure.NotNull(onFailure, nameof(onFailure));

            return IsSuccess ? onSuccess() : onFailure(Error!);
        }

        /// <summary>
        /// 异步匹配结果
        /// </summary>
        public async Task<TResult> MatchAsync<TResult>(
            Func<Task<TResult>> onSuccess,
            Func<string, Task<TResult>> onFailure)
        {
            Ensure.NotNull(onSuccess, nameof(onSuccess));
            Ensure.NotNull(onFailure, nameof(onFailure));

            // Only the chosen branch is invoked and awaited; the other delegate is never called.
            return IsSuccess
                ? await onSuccess().ConfigureAwait(false)
                : await onFailure(Error!).ConfigureAwait(false);
        }

        #endregion
    }
