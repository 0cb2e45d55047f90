namespace SyleZo.Core.Caching;

/// <summary>
/// 高级缓存接口（组合所有子接口）
/// </summary>
/// <remarks>
/// <para>此接口继承了单一职责原则的所有子接口：</para>
/// <list type="bullet">
///   <item><description><see cref="ICacheReader"/> - 读取操作</description></item>
///   <item><description><see cref="ICacheWriter"/> - 写入操作</description></item>
///   <item><description><see cref="ICache"/> - 高级操作（GetOrSet、Clear）</description></item>
///   <item><description><see cref="ICacheHash"/> - Hash 操作</description></item>
/// </list>
/// <para>同时添加了 <see cref="GetExpirationAsync"/> 方法用于查询剩余过期时间。</para>
/// </remarks>
public interface IAdvancedCache : ICache, ICacheReader, ICacheWriter, ICacheHash
{
    /// <summary>
    /// 获取缓存剩余过期时间
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>剩余过期时间（如果无过期则返回 null）</returns>
    Task<TimeSpan?> GetExpirationAsync(string key, CancellationToken cancellationToken = default);
}
