namespace SyleZo.Core.Caching;

/// <summary>
/// 缓存 Hash 操作接口
/// </summary>
public interface ICacheHash
{
    /// <summary>
    /// 设置 Hash 字段
    /// </summary>
    Task HashSetAsync<T>(string key, string field, T value, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取 Hash 字段
    /// </summary>
    Task<T?> HashGetAsync<T>(string key, string field, CancellationToken cancellationToken = default);

    /// <summary>
    /// 删除 Hash 字段
    /// </summary>
    Task HashDeleteAsync(string key, string field, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取 Hash 所有字段
    /// </summary>
    Task<Dictionary<string, T?>> HashGetAllAsync<T>(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 检查 Hash 字段是否存在
    /// </summary>
    Task<bool> HashExistsAsync(string key, string field, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取 Hash 大小
    /// </summary>
    Task<long> HashLengthAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量设置 Hash 字段
    /// </summary>
    /// <remarks>
    /// 将多个字段一次性设置到同一个哈希表中。如果字段已存在，则覆盖；
    /// 如果不存在，则创建新字段。
    /// 这是设置 Hash 字段的高效方式，与 <see cref="HashSetAsync{T}"/> 相比减少了多次网络往返。
    /// </remarks>
    /// <typeparam name="T">字段值类型</typeparam>
    /// <param name="key">哈希表键</param>
    /// <param name="fields">字段名到值的字典</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>表示异步操作的任务</returns>
    /// <exception cref="ArgumentNullException">当 fields 为 null 时抛出</exception>
    /// <example>
    /// <code>
    /// var fields = new Dictionary&lt;string, string&gt;
    /// {
    ///     ["name"] = "John",
    ///     ["age"] = "30",
    ///     ["email"] = "john@example.com"
    /// };
    /// await cache.HashSetManyAsync("user:1001", fields);
    /// </code>
    /// </example>
    Task HashSetManyAsync<T>(string key, Dictionary<string, T?> fields, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量获取 Hash 字段
    /// </summary>
    /// <remarks>
    /// 从指定的哈希表中获取多个字段的值。如果某个字段不存在，则返回 null。
    /// 这是获取多个 Hash 字段的高效方式，与多次调用 <see cref="HashGetAsync{T}"/> 相比减少了网络往返。
    /// </remarks>
    /// <typeparam name="T">字段值类型</typeparam>
    /// <param name="key">哈希表键</param>
    /// <param name="fields">要获取的字段名列表</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>字段名到值的字典，不存在的字段值为 null</returns>
    /// <exception cref="ArgumentNullException">当 fields 为 null 时抛出</exception>
    /// <example>
    /// <code>
    /// var result = await cache.HashGetManyAsync&lt;string&gt;("user:1001", new[] { "name", "age" });
    /// // result = { ["name"] = "John", ["age"] = "30" }
    /// </code>
    /// </example>
    Task<Dictionary<string, T?>> HashGetManyAsync<T>(string key, IEnumerable<string> fields, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量删除 Hash 字段
    /// </summary>
    /// <remarks>
    /// 从指定的哈希表中删除多个字段。不存在的字段会被忽略。
    /// 这是删除多个 Hash 字段的高效方式，与多次调用 <see cref="HashDeleteAsync"/> 相比减少了网络往返。
    /// </remarks>
    /// <param name="key">哈希表键</param>
    /// <param name="fields">要删除的字段名列表</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>表示异步操作的任务</returns>
    /// <exception cref="ArgumentNullException">当 fields 为 null 时抛出</exception>
    /// <example>
    /// <code>
    /// await cache.HashDeleteManyAsync("user:1001", new[] { "name", "age" });
    /// </code>
    /// </example>
    Task HashDeleteManyAsync(string key, IEnumerable<string> fields, CancellationToken cancellationToken = default);
}
