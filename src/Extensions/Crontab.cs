/*
 * Turns a five-field cron expression, or one of five @ aliases, into fixed per-field values, with
 * int.MinValue standing for "*". It then finds the next matching time by stepping forward one
 * minute at a time from a start time. Instances come only from Parse, and their fields never
 * change afterwards. ToString rebuilds the five-field form, so aliases come back in expanded form.
 */
using System;

namespace SyleZo.Core.Extensions;

/// <summary>
/// Cron 表达式解析器 (Linux Crontab 格式的子集)
/// 格式: 分 时 日 月 周；每个字段为 * 或单个数值，步长、范围和列表（*/5、1-5、1,15）不受支持，解析时抛出 ArgumentException
/// </summary>
public class Crontab
{
    /// <summary>
    /// Each field holds its parsed number, or int.MinValue for "*"; the Matches methods and
    /// FormatField check for that value.
    /// </summary>
    private readonly int _minute;
    private readonly int _hour;
    private readonly int _day;
    private readonly int _month;
    private readonly int _week;

    private Crontab(int minute, int hour, int day, int month, int week)
    {
        _minute = minute;
        _hour = hour;
        _day = day;
        _month = month;
        _week = week;
    }

    /// <summary>
    /// 解析 Cron 表达式
    /// </summary>
    public static Crontab Parse(string expression)
    {
        // 特殊表达式转换
        expression = expression switch
        {
            "@hourly" => "0 * * * *",
            "@daily" => "0 0 * * *",
            "@weekly" => "0 0 * * 0",
            "@monthly" => "0 0 1 * *",
            "@yearly" => "0 0 1 1 *",
            _ => expression
        };

        // RemoveEmptyEntries lets repeated spaces through, so "0  0 * * *" still gives five parts,
        // but tabs are not separators.
        var parts = expression.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 5)
        {
            throw new ArgumentException($"Invalid cron expression: {expression}");
        }

        return new Crontab(
            ParseField(parts[0], 0, 59),   // 分
            ParseField(parts[1], 0, 23),   // 时
            ParseField(parts[2], 1, 31),   // 日
            ParseField(parts[3], 1, 12),   // 月
            ParseField(parts[4], 0, 7)     // 周 (0和7都是周日)
        );
    }

    private static int ParseField(string field, int min, int max)
    {
        if (field == "*")
            return int.MinValue; // 任意值

        // Ranges are inclusive, so for example minute 60 or month 0 throws.
        if (int.TryParse(field, out var val) && val >= min && val <= max)
            return val;

        throw new ArgumentException($"Invalid cron field: {field}");
    }

    /// <summary>
    /// 获取下一次执行时间（默认从当前时间开始）
    /// </summary>
    public DateTime GetNextOccurrence(DateTime? from = null)
    {
        var start = from ?? DateTime.Now;
        // Starting one minute later and dropping seconds means a matching from is itself skipped;
        // from 10:00:30 the first candidate is 10:01:00.
        var next = start.AddMinutes(1);
        next = new DateTime(next.Year, next.Month, next.Day, next.Hour, next.Minute, 0, next.Kind);

        while (true)
        {
            if (MatchesMonth(next) &&
                MatchesDay(next) &&
                MatchesWeek(next) &&
                MatchesHour(next) &&
                MatchesMinute(next))
            {
                return next;
            }

            next = next.AddMinutes(1);

            // 防止无限循环
            if (next.Year > start.Year + 10)
                throw new InvalidOperationException("No occurrence found within 10 years");
        }
    }

    private bool MatchesMonth(DateTime dt) => _month == int.MinValue || _month == dt.Month;
    private bool MatchesDay(DateTime dt) => _day == int.MinValue || _day == dt.Day;
    /// <summary>
    /// _week % 7 maps 7 to 0, which equals DayOfWeek.Sunday. When both day and week are set, a time
    /// must match both.
    /// </summary>
    private bool MatchesWeek(DateTime dt) => _week == int.MinValue || _week % 7 == (int)dt.DayOfWeek;
    private bool MatchesHour(DateTime dt) => _hour == int.MinValue || _hour == dt.Hour;
    private bool MatchesMinute(DateTime dt) => _minute == int.MinValue || _minute == dt.Minute;

    /// <summary>
    /// 将 cron 表达式格式化为易读字符串
    /// </summary>
    public override string ToString()
    {
        var min = FormatField(_minute);
        var hour = FormatField(_hour);
        var day = FormatField(_day);
        var month = FormatField(_month);
        var week = FormatField(_week);
        return $"{min} {hour} {day} {month} {week}";
    }

    private static string FormatField(int val) => val == int.MinValue ? "*" : val.ToString();
}
