namespace SyleZo.Core.Caching;

/// <summary>
/// 原子递增操作结果
/// 用于限流计数器等场景，在一次 Redis 往返中完成递增、TTL 设置和 TTL 查询
/// </summary>
public record IncrementResult
{
    /// <summary>
    /// 递增后的新值
    /// </summary>
    public long NewValue { get; init; }

    /// <summary>
    /// 键的剩余 TTL（如有）
    /// </summary>
    public TimeSpan? Ttl { get; init; }

    /// <summary>
    /// 创建递增结果
    /// </summary>
    /// <param name="newValue">递增后的值</param>
    /// <param name="ttl">TTL（可选）</param>
    public static IncrementResult Create(long newValue, TimeSpan? ttl = null)
    {
        // Ttl stays null when the caller gives none.
        return new IncrementResult
        {
            NewValue = newValue,
            Ttl = ttl
        };
    }
}
