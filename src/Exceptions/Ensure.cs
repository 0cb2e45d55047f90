using System.Runtime.CompilerServices;

namespace SyleZo.Core.Exceptions;

/// <summary>
/// 提供一组 <c>Argument</c> 验证，可应用于方法调用，以保证先决条件 parameters、field、property满足
/// 若验证失败则抛出相应的
/// <code>ArgumentException</code>
/// /<code>ArgumentNullException</code>
/// /<code>ArgumentOutOfRangeException</code>
/// 格式:public static TReturnTyle MethodName(TParameter parameter ,...)...
/// 以泛型的方式验证
/// </summary>
public static class Ensure
{
    /// <summary>
    /// 验证值不为 null
    /// </summary>
    /// <typeparam name="T">引用类型</typeparam>
    /// <param name="value">要验证的值</param>
    /// <returns>验证通过后返回原值</returns>
    /// <exception cref="ArgumentNullException">当 value 为 null 时抛出</exception>
    public static T NotNull<T>(this T value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
        where T : class
    {
        // paramName comes from CallerArgumentExpression, so the exception reports the caller's
        // expression text, e.g. "request.User".
        if (value == null)
            throw new ArgumentNullException(paramName);

        return value;
    }

    /// <summary>
    /// 验证字符串不为 null 且不为空白
    /// </summary>
    /// <param name="value">字符串值</param>
    /// <returns>验证通过后返回原值</returns>
    /// <exception cref="ArgumentException">当字符串为 null、空或仅含空白时抛出</exception>
    public static string NotNullOrWhiteSpace(string? value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        // Whitespace-only strings such as "  " are rejected as well as null and empty.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("字符串不能为空或空白", paramName);

        return value;
    }

    /// <summary>
    /// 验证整数为正数
    /// </summary>
    /// <param name="value">整数值</param>
    /// <returns>验证通过后返回原值</returns>
    /// <exception cref="ArgumentOutOfRangeException">当值小于等于 0 时抛出</exception>
    public static int Positive(int value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        // Zero counts as invalid; only values of 1 and above pass.
        if (value <= 0)
            throw new ArgumentOutOfRangeException(paramName, value, "必须为正数");

        return value;
    }

    /// <summary>
    /// 验证 Guid 不为空
    /// </summary>
    /// <param name="value">Guid 值</param>
    /// <returns>验证通过后返回原值</returns>
    /// <exception cref="ArgumentException">当 Guid 为空时抛出</exception>
    public static Guid NotEmpty(Guid value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        if (value == Guid.Empty)
            throw new ArgumentException("Guid 不能为空", paramName);

        return value;
    }

    /// <summary>
    /// 验证集合不为 null 或空
    /// </summary>
    /// <typeparam name="T">集合元素类型</typeparam>
    /// <param name="collection">集合</param>
    /// <returns>验证通过后返回原值</returns>
    /// <exception cref="ArgumentException">当集合为 null 或空时抛出</exception>
    public static IEnumerable<T> NotNullOrEmpty<T>(IEnumerable<T>? collection, [CallerArgumentExpression(nameof(collection))] string? paramName = null)
    {
        // Any() enumerates the first element, so a lazy or single-pass sequence may be partly
        // consumed before it is returned to the caller.
        if (collection is null || !collection.Any())
            throw new ArgumentException("集合不能为空", paramName);

        return collection;
    }
}
