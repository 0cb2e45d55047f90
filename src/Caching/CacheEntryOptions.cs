using System;

namespace SyleZo.Core.Caching;

/// <summary>缓存条目选项 - 封装缓存过期策略</summary>
/// <remarks>支持绝对过期、滑动过期和混合过期三种模式</remarks>
public class CacheEntryOptions
{
    /// <summary>绝对过期时间 - 缓存将在此时间后移除，无论访问频率</summary>
    public TimeSpan? AbsoluteExpiration { get; set; }

    /// <summary>滑动过期时间 - 缓存将在此时间内未被访问后移除</summary>
    public TimeSpan? SlidingExpiration { get; set; }

    /// <summary>预定义过期策略 - 仅绝对过期</summary>
    public static CacheEntryOptions Absolute(TimeSpan expiry) => new() { AbsoluteExpiration = expiry };

    /// <summary>预定义过期策略 - 仅滑动过期</summary>
    public static CacheEntryOptions Sliding(TimeSpan expiry) => new() { SlidingExpiration = expiry };

    /// <summary>预定义过期策略 - 混合过期（滑动 + 绝对上限）</summary>
    public static CacheEntryOptions Mixed(TimeSpan sliding, TimeSpan absolute) =>
        new() { SlidingExpiration = sliding, AbsoluteExpiration = absolute };

    /// <summary>预设的短期缓存选项 - 1 分钟</summary>
    public static CacheEntryOptions OneMinute => Absolute(TimeSpan.FromMinutes(1));

    /// <summary>预设的短期缓存选项 - 5 分钟</summary>
    public static CacheEntryOptions FiveMinutes => Absolute(TimeSpan.FromMinutes(5));

    /// <summary>预设的短期缓存选项 - 15 分钟</summary>
    public static CacheEntryOptions FifteenMinutes => Absolute(TimeSpan.FromMinutes(15));

    /// <summary>预设的短期缓存选项 - 30 分钟</summary>
    public static CacheEntryOptions HalfHour => Absolute(TimeSpan.FromMinutes(30));

    /// <summary>预设的中期缓存选项 - 1 小时</summary>
    public static CacheEntryOptions OneHour => Absolute(TimeSpan.FromHours(1));

    /// <summary>预设的中期缓存选项 - 6 小时</summary>
    public static CacheEntryOptions SixHours => Absolute(TimeSpan.FromHours(6));

    /// <summary>预设的中期缓存选项 - 12 小时</summary>
    public static CacheEntryOptions TwelveHours => Absolute(TimeSpan.FromHours(12));

    /// <summary>预设的长期缓存选项 - 1 天</summary>
    public static CacheEntryOptions OneDay => Absolute(TimeSpan.FromDays(1));

    /// <summary>预设的长期缓存选项 - 7 天</summary>
    public static CacheEntryOptions OneWeek => Absolute(TimeSpan.FromDays(7));

    /// <summary>预设的长期缓存选项 - 30 天</summary>
    public static CacheEntryOptions OneMonth => Absolute(TimeSpan.FromDays(30));

    /// <summary>预设的永久缓存选项 - 不过期</summary>
    public static CacheEntryOptions Never => new();

    /// <summary>从 TimeSpan 隐式转换为绝对过期选项</summary>
    public static implicit operator CacheEntryOptions?(TimeSpan? expiry) =>
        expiry.HasValue ? Absolute(expiry.Value) : null;
}
