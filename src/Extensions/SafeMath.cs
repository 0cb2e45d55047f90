/*
 * Provides decimal arithmetic helpers, plus conversions that return a fallback instead of
 * throwing. Add, Sub and Mult apply the plain operators, so a decimal overflow still throws
 * OverflowException. Only Div and the three conversions substitute a default.
 */
using System;

namespace SyleZo.Core.Extensions;

/// <summary>
/// 安全数学运算工具类
/// </summary>
public static class SafeMath
{
    /// <summary>
    /// 安全加法 — decimal
    /// </summary>
    public static decimal Add(decimal a, decimal b) => a + b;

    /// <summary>
    /// 安全减法 — decimal
    /// </summary>
    public static decimal Sub(decimal a, decimal b) => a - b;

    /// <summary>
    /// 安全乘法 — decimal
    /// </summary>
    public static decimal Mult(decimal a, decimal b) => a * b;

    /// <summary>
    /// 安全除法 — 除数为零时返回指定默认值
    /// </summary>
    public static decimal Div(decimal a, decimal b, decimal defaultValue = 0)
    {
        // A zero divisor returns the fallback, so Div(10, 0, -1) gives -1, while Div(10, 4) gives
        // 2.5.
        if (b == 0)
        {
            return defaultValue;
        }

        return a / b;
    }

    /// <summary>
    /// 安全转 int — 无法转换时返回默认值
    /// </summary>
    public static int SafeConvertToInt(object? value, int defaultValue = 0)
    {
        // Null, or any object that does not implement IConvertible, returns the fallback without
        // attempting a conversion.
        if (value is not IConvertible convertible)
        {
            return defaultValue;
        }

        try
        {
            // Fractional values are rounded to the nearest even integer, so 2.5 gives 2 and 3.5
            // gives 4. Strings are parsed, so "abc" falls through to the fallback, and so does
            // 3000000000 because it overflows.
            return Convert.ToInt32(convertible);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            // Only format, cast and overflow failures map to the fallback; any other exception
            // propagates.
            return defaultValue;
        }
    }

    /// <summary>
    /// 安全转 long — 无法转换时返回默认值
    /// </summary>
    public static long SafeConvertToLong(object? value, long defaultValue = 0)
    {
        if (value is not IConvertible convertible)
        {
            return defaultValue;
        }

        try
        {
            // The rounding and parsing rules are the same as for int, but the range is that of
            // long.
            return Convert.ToInt64(convertible);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// 安全转 decimal — 无法转换时返回默认值
    /// </summary>
    public static decimal SafeConvertToDecimal(object? value, decimal defaultValue = 0)
    {
        if (value is not IConvertible convertible)
        {
            return defaultValue;
        }

        try
        {
            // A double NaN or infinity throws OverflowException here, so it also yields the
            // fallback.
            return Convert.ToDecimal(convertible);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return defaultValue;
        }
    }
}
