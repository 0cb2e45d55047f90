namespace SyleZo.Core.Caching;

/// <summary>
/// 缓存计数器操作接口（分布式环境必需）
/// </summary>
/// <remarks>
/// <para>⚠️ 分布式环境注意事项：</para>
/// <list type="bullet">
///   <item><description>此接口依赖底层缓存的原子操作能力，必须实现真正的原子性</description></item>
///   <item><description>不支持跨节点的原子性保证（除非使用支持的后端如 Redis）</description></item>
///   <item><description>MemoryCacheProvider 和 HybridCacheProvider 仅支持单实例原子操作</description></item>
///   <item><description>分布式环境建议使用专门的计数器服务（如 Redis 原子操作）</description></item>
/// </list>
/// </remarks>
public interface ICacheCounter
{
    /// <summary>
    /// 原子递增
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="value">递增值（默认为 1）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>递增后的值</returns>
    /// <remarks>
    /// 分布式警告：此操作必须是原子的。如果底层缓存不支持原子递增（如某些缓存提供者），
    /// 在高并发场景下可能产生竞态条件。建议使用 Redis 或其他支持原子操作的缓存后端。
    /// </remarks>
    Task<long> IncrementAsync(string key, long value = 1, CancellationToken cancellationToken = default);

    /// <summary>
    /// 原子递减
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="value">递减值（默认为 1）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>递减后的值</returns>
    /// <remarks>
    /// 分布式警告：此操作必须是原子的。详见 <see cref="IncrementAsync"/> 的说明。
    /// </remarks>
    Task<long> DecrementAsync(string key, long value = 1, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取计数器当前值
    /// </summary>
    Task<long> GetValueAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 重置计数器
    /// </summary>
    Task ResetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 原子递增并设置过期时间
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="value">递增值</param>
    /// <param name="expiry">过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>递增结果，包含计数值和过期时间</returns>
    /// <remarks>
    /// 原子性保证：
    /// - 递增操作和过期时间设置必须是原子操作（单一 Lua 脚本）
    /// - 防止并发场景下多个请求同时设置不同的过期时间
    /// - Redis 实现：使用 Lua 脚本确保原子性
    /// - HybridCacheProvider 实现：使用 SemaphoreSlim 加锁确保原子性
    /// - MemoryCacheProvider 实现：使用 SemaphoreSlim 加锁确保原子性
    /// 
    /// 使用场景：
    /// - 请求频率限制（Rate Limiting）
    /// - 接口调用计数
    /// - 登录失败次数统计
    /// 
    /// 示例：
    /// <code>
    /// var result = await _cache.IncrementWithExpiryAsync(key, 1, TimeSpan.FromMinutes(1));
    /// if (result.CurrentValue > maxAttempts)
    /// {
    ///     // 超过限制
    /// }
    /// </code>
    /// </remarks>
    Task<IncrementResult> IncrementWithExpiryAsync(string key, long value, TimeSpan expiry, CancellationToken cancellationToken = default);
}
