/*
 * Checks cache keys before use: a key must be non-empty and at most MaxKeyLength characters long.
 * The two single-key methods differ only in the exception they raise. ValidateMany applies the
 * single-key rule to each key of a non-empty collection.
 */
namespace SyleZo.Core.Caching.Internal;

using SyleZo.Core.Exceptions;

/// <summary>
/// 缓存键验证器
/// </summary>
internal static class CacheKeyValidator
{
    /// <summary>
    /// 最大键长度
    /// </summary>
    public const int MaxKeyLength = 256;

    /// <summary>
    /// 验证缓存键
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <exception cref="ArgumentException">无效的缓存键</exception>
    public static void Validate(string key)
    {
        Ensure.NotNullOrEmpty(key, nameof(key));

        // Length counts UTF-16 chars, so a 256-char key passes and a 257-char key fails.
        if (key.Length > MaxKeyLength)
            throw new ArgumentException($"缓存键过长: {key.Length} 字符，最大 {MaxKeyLength} 字符", nameof(key));
    }

    /// <summary>
    /// 验证缓存键（抛出框架异常）
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <exception cref="CacheException">无效的缓存键</exception>
    public static void ValidateAndThrow(string? key)
    {
        // A null key is reported as the text "(null)" in the exception.
        if (string.IsNullOrEmpty(key))
            CacheException.ThrowInvalidKey(key ?? "(null)", "缓存键不能为空");

        if (key!.Length > MaxKeyLength)
            CacheException.ThrowInvalidKey(key, $"缓存键过长: {key.Length} 字符，最大 {MaxKeyLength} 字符");
    }

    /// <summary>
    /// 验证缓存键集合
    /// </summary>
    /// <param name="keys">缓存键集合</param>
    /// <exception cref="ArgumentException">无效的缓存键集合</exception>
    public static void ValidateMany(IEnumerable<string> keys)
    {
        Ensure.NotNull(keys, nameof(keys));

        // Copied to a list so the input is enumerated only once. The loop stops at the first
        // invalid key.
        var keyList = keys.ToList();
        if (keyList.Count == 0)
            throw new ArgumentException("缓存键集合不能为空", nameof(keys));

        foreach (var key in keyList)
        {
            Validate(key);
        }
    }
}
