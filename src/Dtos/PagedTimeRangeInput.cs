namespace SyleZo.Core.Dtos;

/// <summary>
/// 带时间范围的分页查询参数
/// <para>继承自 <see cref="PagedKeywordInput" />，增加时间范围过滤功能</para>
/// </summary>
/// <remarks>
/// <para>时间范围过滤用于筛选特定时间段内的数据，适用于：</para>
/// <list type="bullet">
/// <item><description>日志查询（查看某天/某周/某月的日志记录）</description></item>
/// <item><description>订单统计（按时间段查看订单）</description></item>
/// <item><description>数据分析（指定时间范围的数据）</description></item>
/// </list>
/// <para>常用时间范围：</para>
/// <list type="bullet">
/// <item><description>今天：StartTime = Today, EndTime = Today 23:59:59</description></item>
/// <item><description>最近7天：StartTime = Today - 6, EndTime = Today 23:59:59</description></item>
/// <item><description>本月：StartTime = Month Start, EndTime = Month End</description></item>
/// <item><description>自定义范围：StartTime 和 EndTime 都自定义</description></item>
/// </list>
/// </remarks>
/// <example>
/// <code>
/// // 查询最近7天的日志
/// var input = new PagedTimeRangeInput
/// {
///     PageIndex = 1,
///     PageSize = 20,
///     StartTime = DateTime.Today.AddDays(-6),
///     EndTime = DateTime.Today.AddDays(1).AddTicks(-1)
/// };
/// 
/// // 查询今天的数据
/// var todayInput = new PagedTimeRangeInput
/// {
///     PageIndex = 1,
///     PageSize = 20,
///     StartTime = DateTime.Today,
///     EndTime = DateTime.Today.AddDays(1).AddTicks(-1)
/// };
/// </code>
/// </example>
public class PagedTimeRangeInput : PagedKeywordInput
{
    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime? StartTime { get; init; }

    /// <summary>
    /// 结束时间
    /// </summary>
    public DateTime? EndTime { get; init; }

    #region 工厂方法

    /// <summary>
    /// 创建最近 N 天的时间范围
    /// </summary>
    /// <param name="days">天数</param>
    /// <param name="includeToday">是否包含今天</param>
    /// <returns>包含指定时间范围的分页查询参数快照（不可变）</returns>
    /// <example>
    /// <code>
    /// // 最近7天
    /// var input = PagedTimeRangeInput.LastDays(7);
    /// 
    /// // 最近30天（包含今天）
    /// var input = PagedTimeRangeInput.LastDays(30, includeToday: true);
    /// </code>
    /// </example>
    public static PagedTimeRangeInput LastDays(int days, bool includeToday = true)
    {
        // endDate is the last tick of today, or of yesterday when today is excluded.
        var endDate = includeToday
            ? DateTime.Today.AddDays(1).AddTicks(-1)
            : DateTime.Today.AddTicks(-1);

        return new PagedTimeRangeInput
        {
            // The range starts at midnight of the first day, so it spans whole days
            StartTime = endDate.Date.AddDays(-days + 1),
            EndTime = endDate
        };
    }

    /// <summary>
    /// 创建今天的时间范围
    /// </summary>
    /// <returns>包含今天时间范围的分页查询参数快照（不可变）</returns>
    public static PagedTimeRangeInput Today()
    {
        return new PagedTimeRangeInput
        {
            StartTime = DateTime.Today,
            EndTime = DateTime.Today.AddDays(1).AddTicks(-1)
        };
    }

    /// <summary>
    /// 创建本周的时间范围（周一至周日）
    /// </summary>
    /// <param name="startFromMonday">是否从周一开始（默认是）</param>
    /// <returns>包含本周时间范围的分页查询参数快照（不可变）</returns>
    public static PagedTimeRangeInput ThisWeek(bool startFromMonday = true)
    {
        var today = DateTime.Today;
        // DayOfWeek is 0 for Sunday through 6 for Saturday.
        var dayOfWeek = (int)today.DayOfWeek;

        if (startFromMonday)
        {
            // Sunday becomes 7 so that subtracting 1 below moves back six days to Monday instead
            // of forward to tomorrow.
            dayOfWeek = dayOfWeek == 0 ? 7 : dayOfWeek;
        }

        // When starting on Sunday, nothing is subtracted beyond the day number, so Sunday itself
        // is the week's first day.
        var startOfWeek = today.AddDays(-(dayOfWeek - (startFromMonday ? 1 : 0)));

        return new PagedTimeRangeInput
        {
            StartTime = startOfWeek,
            EndTime = startOfWeek.AddDays(7).AddTicks(-1)
        };
    }

    /// <summary>
    /// 创建本月的时间范围
    /// </summary>
    /// <returns>包含本月时间范围的分页查询参数快照（不可变）</returns>
    public static PagedTimeRangeInput ThisMonth()
    {
        // Today is read twice here; a call straddling midnight at month end could mix two months.
        return new PagedTimeRangeInput
        {
            StartTime = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1),
            EndTime = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)
                .AddMonths(1)
                .AddTicks(-1)
        };
    }

    #endregion

    #region 时间范围验证

    /// <summary>
    /// 验证时间范围是否有效
    /// </summary>
    /// <returns>如果时间范围有效，返回 true；否则返回 false</returns>
    /// <remarks>有效条件：</remarks>
    /// <list type="bullet">
    /// <item><description>StartTime 和 EndTime 至少有一个为空时视为有效</description></item>
    /// <item><description>如果两者都有值，StartTime 必须早于或等于 EndTime</description></item>
    /// </list>
    public bool IsValidTimeRange()
    {
        return (!StartTime.HasValue || !EndTime.HasValue || StartTime.Value <= EndTime.Value);
    }

    /// <summary>
    /// 获取时间范围的天数
    /// </summary>
    /// <returns>时间范围的天数（不足一天的部分舍去），如果 StartTime 或 EndTime 为 null，返回 null</returns>
    /// <example>
    /// StartTime: 2026-01-01 00:00:00
    /// EndTime: 2026-01-08 23:59:59
    /// 天数: 7
    /// </example>
    public int? GetDays()
    {
        if (!StartTime.HasValue || !EndTime.HasValue)
        {
            return null;
        }

        // Truncates toward zero; 2026-01-01 00:00 to 2026-01-08 23:59:59 is 7.99 days and returns
        // 7, and a reversed range gives a negative count.
        return (int)(EndTime.Value - StartTime.Value).TotalDays;
    }

    /// <summary>
    /// 检查时间范围是否超过指定天数
    /// </summary>
    /// <param name="maxDays">最大天数</param>
    /// <returns>如果超过最大天数，返回 true；否则返回 false</returns>
    public bool ExceedsDays(int maxDays)
    {
        var days = GetDays();
        // Open-ended ranges never exceed, so a missing start or end passes any limit.
        return days.HasValue && days.Value > maxDays;
    }

    #endregion
}
