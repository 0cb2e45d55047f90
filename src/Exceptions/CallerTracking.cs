/*
 * Records where an exception was raised and stores that on an AppFriendlyException. CallerContext
 * holds the member, file and line that the compiler fills in through caller-info attributes, and
 * formats them as a location string. WithCallerContext writes a CallerContext under the
 * __callerContext key of ExtraData, plus flat callerMember, callerFile and callerLine entries.
 * GetCallerContext and GetCallerLocation read that key back, so they find nothing unless
 * WithCallerContext ran first.
 */
using System.Runtime.CompilerServices;

namespace SyleZo.Core.Exceptions;

/// <summary>
/// 调用者追踪信息
/// </summary>
public class CallerContext
{
    /// <summary>
    /// 调用方法名
    /// </summary>
    public string? MemberName { get; init; }

    /// <summary>
    /// 调用文件路径
    /// </summary>
    public string? FilePath { get; init; }

    /// <summary>
    /// 调用行号
    /// </summary>
    public int LineNumber { get; init; }

    /// <summary>
    /// 附加数据
    /// </summary>
    public Dictionary<string, object> Data { get; } = new();

    /// <summary>
    /// 获取调用者位置描述
    /// </summary>
    public string GetLocation()
    {
        // Without a file path only the member name is returned, which can itself be null.
        if (string.IsNullOrEmpty(FilePath))
            return MemberName;

        var fileName = Path.GetFileName(FilePath);
        return LineNumber > 0
            ? $"{MemberName} ({fileName}:{LineNumber})"
            : $"{MemberName} ({fileName})";
    }

    /// <summary>
    /// 从调用者信息创建上下文
    /// </summary>
    public static CallerContext Create(
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? filePath = null,
        [CallerLineNumber] int lineNumber = 0)
        => new() { MemberName = memberName, FilePath = filePath, LineNumber = lineNumber };
}

/// <summary>
/// 异常扩展方法 - 关联调用者信息
/// </summary>
public static class CallerContextExtensions
{
    /// <summary>
    /// 在异常中附加调用者信息
    /// </summary>
    /// <typeparam name="TException">异常类型</typeparam>
    /// <param name="exception">异常实例</param>
    /// <param name="memberName">调用方法名（自动填充）</param>
    /// <param name="filePath">调用文件路径（自动填充）</param>
    /// <param name="lineNumber">调用行号（自动填充）</param>
    /// <returns>原异常实例（链式调用）</returns>
    /// <exception cref="ArgumentNullException">当 exception 为 null 时抛出</exception>
    public static TException WithCallerContext<TException>(
        this TException exception,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? filePath = null,
        [CallerLineNumber] int lineNumber = 0)
        where TException : AppFriendlyException
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Existing entries are kept; a missing dictionary is created so the writes below cannot
        // hit null.
        exception.ExtraData ??= new Dictionary<string, object>();
        // A later call overwrites this entry, so only the most recent caller is remembered.
        exception.ExtraData["__callerContext"] = new CallerContext { MemberName = memberName, FilePath = filePath, LineNumber = lineNumber };

        // 向后兼容的简单键
        if (!string.IsNullOrEmpty(memberName))
            exception.ExtraData["callerMember"] = memberName;
        // callerFile and callerLine are written only when a path was supplied, and callerLine is
        // then written even if it is 0.
        if (!string.IsNullOrEmpty(filePath))
        {
            var fileName = Path.GetFileName(filePath);
            exception.ExtraData["callerFile"] = fileName;
            exception.ExtraData["callerLine"] = lineNumber;
        }

        return exception;
    }

    /// <summary>
    /// 在异常中附加调用者信息和自定义数据（批量添加）
    /// </summary>
    /// <typeparam name="TException">异常类型</typeparam>
    /// <param name="exception">异常实例</param>
    /// <param name="data">额外数据字典</param>
    /// <param name="memberName">调用方法名（自动填充）</param>
    /// <param name="filePath">调用文件路径（自动填充）</param>
    /// <param name="lineNumber">调用行号（自动填充）</param>
    /// <returns>原异常实例（链式调用）</returns>
    /// <exception cref="ArgumentNullException">当 exception 为 null 时抛出</exception>
    public static TException WithCallerContext<TException>(
        this TException exception,
        Dictionary<string, object>? data,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? filePath = null,
        [CallerLineNumber] int lineNumber = 0)
        where TException : AppFriendlyException
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Caller entries are written first, so a data entry with the same key, such as
        // callerMember, replaces them.
        exception.WithCallerContext(memberName, filePath, lineNumber);

        // A null data dictionary leaves only the caller entries.
        if (data != null)
        {
            exception.ExtraData ??= new Dictionary<string, object>();
            foreach (var kvp in data)
            {
                exception.ExtraData[kvp.Key] = kvp.Value;
            }
        }

        return exception;
    }

    /// <summary>
    /// 获取异常关联的调用者信息
    /// </summary>
    /// <param name="exception">异常实例</param>
    /// <returns>调用者上下文，不存在则返回 null</returns>
    public static CallerContext? GetCallerContext(this AppFriendlyException? exception)
    {
        if (exception?.ExtraData is null)
            return null;

        // Only a value of type CallerContext counts; any other object under this key gives null.
        if (exception.ExtraData.TryGetValue("__callerContext", out var value)
            && value is CallerContext context)
        {
            return context;
        }

        return null;
    }

    /// <summary>
    /// 获取调用者位置描述
    /// </summary>
    /// <param name="exception">异常实例</param>
    /// <returns>调用者位置描述</returns>
    public static string? GetCallerLocation(this AppFriendlyException? exception)
    {
        if (exception?.ExtraData is null)
            return null;

        // Null comes back both when no context was stored and when GetLocation finds neither a
        // file path nor a member name.
        return exception.GetCallerContext()?.GetLocation();
    }
}
