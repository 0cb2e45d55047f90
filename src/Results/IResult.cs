using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Results;

/// <summary>
/// 非泛型执行结果接口
/// </summary>
public interface IResult
{
    /// <summary>
    /// 操作是否成功
    /// </summary>
    bool IsSuccess { get; }

    /// <summary>
    /// 操作是否失败
    /// </summary>
    bool IsFailure { get; }

    /// <summary>
    /// 错误信息（成功时为 null）
    /// </summary>
    string? Error { get; }

    /// <summary>
    /// 错误码（成功时为 null）
    /// 类型为 object 以兼容 CommonErrorCode（明确失败场景）
    /// 和 int | null（兜底场景）两种错误码。
    /// 语义约定：Failure 中的 ErrorCode 必须非 null。
    /// </summary>
    object? ErrorCode { get; }

    /// <summary>
    /// 异常类型标识（成功时为 null）
    /// </summary>
    ResultErrorType ErrorType { get; }

    /// <summary>
    /// 原始异常信息（保留调用栈）
    /// </summary>
    Exception? Exception { get; }
}

/// <summary>
/// 泛型执行结果接口
/// </summary>
/// <typeparam name="T">值类型</typeparam>
public interface IResult<T> : IResult
{
    /// <summary>
    /// 操作成功的值（失败时抛出异常）
    /// </summary>
    T Value { get; }

    /// <summary>
    /// 操作成功的值，失败时返回默认值
    /// </summary>
    T? GetValueOrDefault(T? defaultValue = default);

    /// <summary>
    /// 操作成功的值，失败时调用工厂方法返回默认值
    /// </summary>
    T GetValueOrDefault(Func<T> defaultValueFactory);
}
