/*
 * Walks an exception's InnerException chain from the outermost exception inward, to join the
 * messages, collect them, or return the innermost one.
 */
using System.Text;

namespace SyleZo.Core.Exceptions;

/// <summary>
/// 异常扩展方法
/// </summary>
public static class ExceptionExtensions
{
    /// <summary>
    /// 获取完整的异常消息（包含内部异常）
    /// </summary>
    public static string GetFullMessage(this Exception ex)
    {
        var sb = new StringBuilder();
        var current = ex;

        while (current != null)
        {
            // The separator goes only between messages: outer "Save failed" with inner "Timeout"
            // gives "Save failed -> Timeout".
            if (sb.Length > 0)
                sb.Append(" -> ");
            sb.Append(current.Message);
            current = current.InnerException;
        }

        return sb.ToString();
    }

    /// <summary>
    /// 获取根异常
    /// </summary>
    public static Exception GetRootException(this Exception ex)
    {
        // An exception without an inner one is its own root.
        while (ex.InnerException != null)
        {
            ex = ex.InnerException;
        }
        return ex;
    }

    /// <summary>
    /// 获取所有异常消息
    /// </summary>
    public static List<string> GetAllMessages(this Exception ex)
    {
        var messages = new List<string>();
        var current = ex;

        while (current != null)
        {
            messages.Add(current.Message);
            current = current.InnerException;
        }

        return messages;
    }
}
