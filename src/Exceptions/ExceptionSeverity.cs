namespace SyleZo.Core.Exceptions;

/// <summary>
/// 异常严重程度
/// </summary>
public enum ExceptionSeverity
{
    /// <summary>低 - 可预期的业务异常</summary>
    Low = 0,

    /// <summary>中 - 需要关注的异常</summary>
    Medium = 1,

    /// <summary>高 - 需要立即处理的异常</summary>
    High = 2,

    /// <summary>严重 - 系统级异常</summary>
    Critical = 3,

    /// <summary>错误 - 未分级的一般异常（默认）</summary>
    Error = 4
}
