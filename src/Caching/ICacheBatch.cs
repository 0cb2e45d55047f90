namespace SyleZo.Core.Caching;

/// <summary>
/// 缓存批量操作接口
/// </summary>
public interface ICacheBatch
{
    /// <summary>
    /// 批量获取
    /// </summary>
    Task<Dictionary<string, T?>> GetManyAsync<T>(
        IEnumerable<string> keys,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量设置
    /// </summary>
    Task SetManyAsync<T>(
        Dictionary<string, T> items,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量删除
    /// </summary>
    Task RemoveManyAsync(
        IEnumerable<string> keys,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量检查存在性
    /// </summary>
    Task<Dictionary<string, bool>> ExistsManyAsync(
        IEnumerable<string> keys,
        CancellationToken cancellationToken = default);
}
