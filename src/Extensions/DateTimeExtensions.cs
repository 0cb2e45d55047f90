using System;

namespace SyleZo.Core.Extensions;

/// <summary>
/// 日期时间扩展方法
/// </summary>
public static class DateTimeExtensions
{
    /// <summary>
    /// 获取日期开始时间 (00:00:00)
    /// </summary>
    public static DateTime StartOfDay(this DateTime dt) => dt.Date;

    /// <summary>
    /// 获取日期结束时间 (23:59:59.999)
    /// </summary>
    public static DateTime EndOfDay(this DateTime dt) => dt.Date.AddDays(1).AddTicks(-1);

    /// <summary>
    /// 获取周开始日期 (周一)
    /// </summary>
    public static DateTime StartOfWeek(this DateTime dt)
    {
        // This is the number of days back to Monday. Sunday gives (7 + 0 - 1) % 7 = 6, Wednesday
        // gives 2 and Monday gives 0.
        var diff = (7 + (int)dt.DayOfWeek - (int)DayOfWeek.Monday) % 7;
        // The time of day is dropped, so the result is midnight of that Monday with Kind
        // preserved.
        return dt.Date.AddDays(-diff);
    }

    /// <summary>
    /// 获取周结束日期 (周日)
    /// </summary>
    public static DateTime EndOfWeek(this DateTime dt) => dt.StartOfWeek().AddDays(7).AddTicks(-1);

    /// <summary>
    /// 获取月开始日期
    /// </summary>
    public static DateTime StartOfMonth(this DateTime dt) => new(dt.Year, dt.Month, 1, 0, 0, 0, dt.Kind);

    /// <summary>
    /// 获取月结束日期
    /// </summary>
    public static DateTime EndOfMonth(this DateTime dt) => dt.StartOfMonth().AddMonths(1).AddTicks(-1);

    /// <summary>
    /// 转 UNIX 时间戳 (秒)
    /// </summary>
    public static long ToUnixTimestamp(this DateTime dt) =>
        new DateTimeOffset(dt).ToUnixTimeSeconds();

    /// <summary>
    /// 从 UNIX 时间戳转换
    /// </summary>
    public static DateTime FromUnixTimestamp(long timestamp) =>
        DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;

    /// <summary>
    /// 相对时间描述 (刚刚、5分钟前、2小时前)
    /// </summary>
    public static string ToRelativeTime(this DateTime dt)
    {
        // A future dt gives a negative span and shows as "刚刚". A month counts as 30 days (2592000
        // s) and a year as 365 days (31536000 s).
        var span = DateTime.Now - dt;
        return span.TotalSeconds switch
        {
            < 60 => "刚刚",
            < 3600 => $"{(int)span.TotalMinutes}分钟前",
            < 86400 => $"{(int)span.TotalHours}小时前",
            < 2592000 => $"{(int)span.TotalDays}天前",
            < 31536000 => $"{(int)(span.TotalDays / 30)}个月前",
            _ => $"{(int)(span.TotalDays / 365)}年前"
        };
    }
}
