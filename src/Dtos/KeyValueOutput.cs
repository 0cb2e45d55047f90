using System.ComponentModel.DataAnnotations;

namespace SyleZo.Core.Dtos;

/// <summary>
/// 键值对输出（字符串键）
/// </summary>
public class KeyValueOutput
{
    /// <summary>
    /// 键
    /// </summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>
    /// 值（可为 null）
    /// </summary>
    public string Value { get; init; } = string.Empty;

    /// <summary>
    /// 创建键值对输出
    /// </summary>
    /// <param name="key">键</param>
    /// <param name="value">值</param>
    public static KeyValueOutput Create(string key, string? value) => new()
    {
        Key = key,
        Value = value!
    };

    /// <summary>
    /// 从字典创建键值对列表
    /// </summary>
    public static List<KeyValueOutput> FromDictionary(Dictionary<string, string?>? dictionary)
    {
        // A null dictionary gives an empty list rather than an exception.
        if (dictionary == null)
            return [];

        // Null values pass through into Value even though its type is non-nullable, so readers may
        // see null.
        return dictionary.Select(kv => new KeyValueOutput
        {
            Key = kv.Key,
            Value = kv.Value!
        }).ToList();
    }
}

/// <summary>
/// 键值对输出（泛型键）
/// 用于枚举、选择项等场景
/// </summary>
/// <typeparam name="T">键类型</typeparam>
public class KeyValueOutput<T>
{
    /// <summary>
    /// 键（数据标识）
    /// </summary>
    public T Key { get; init; } = default!;

    /// <summary>
    /// 显示值
    /// </summary>
    public string Value { get; init; } = string.Empty;

    /// <summary>
    /// 创建键值对输出
    /// </summary>
    public static KeyValueOutput<T> Create(T key, string value)
    {
        return new KeyValueOutput<T>
        {
            Key = key,
            Value = value
        };
    }

    /// <summary>
    /// 从实体列表创建键值对列表
    /// </summary>
    public static List<KeyValueOutput<T>> FromEntities<TEntity>(
        IEnumerable<TEntity> entities,
        Func<TEntity, T> keySelector,
        Func<TEntity, string> valueSelector)
    {
        // A null source gives an empty list. Otherwise both selectors run once per entity,
        // eagerly, in source order.
        if (entities == null)
            return [];

        return entities.Select(e => new KeyValueOutput<T>
        {
            Key = keySelector(e),
            Value = valueSelector(e)
        }).ToList();
    }
}
