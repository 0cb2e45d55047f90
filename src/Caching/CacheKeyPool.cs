/*
 * Builds colon-joined cache keys from segments and hands back one shared string instance per
 * distinct key, so repeated builds of the same key return the same reference. Two concurrent
 * dictionaries map each string to itself: _stringPool holds finished keys, and _commonParts holds
 * single segments such as module and action names, seeded by the static constructor. Each
 * multi-part build rents a StringBuilder from a bag, writes the segments, looks the result up in
 * _stringPool and returns the builder in a finally block. Empty input returns an empty string, and
 * single-part input skips the builder.
 */
using System.Collections.Concurrent;
using System.Text;

namespace SyleZo.Core.Caching;

/// <summary>缓存键池 - 优化缓存键构建性能</summary>
/// <remarks>
/// 优化策略:
/// 1. 字符串内部化 - 减少重复字符串分配
/// 2. 池化常用键 - 复用预定义的键
/// 3. 预分配容量 - 减少 StringBuilder 扩容
/// </remarks>
public class CacheKeyPool
{
    /// <summary>
    /// Maps each finished key to itself; GetOrAdd returns the first instance stored, which is what
    /// makes equal keys share one reference. It grows with each distinct key until Clear is called.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _stringPool = new();
    /// <summary>
    /// Segment-level pool, read by GetCommonPart for prefixes and filled by the static constructor
    /// and RegisterCommonParts.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _commonParts = new();
    /// <summary>
    /// Idle builders shared across threads; TryTake and Add may run concurrently.
    /// </summary>
    private readonly ConcurrentBag<StringBuilder> _stringBuilderPool = [];
    /// <summary>
    /// Builders that grew past this capacity are dropped instead of pooled, so one long key doesn't
    /// keep a large buffer alive.
    /// </summary>
    private const int MaxStringBuilderCapacity = 1024;
    private const char DefaultSeparator = ':';

    /// <summary>共享静态实例 - 全局缓存键池</summary>
    public static CacheKeyPool Shared { get; } = new();

    /// <summary>
    /// Runs once before the type is first used, after the Shared initializer, so Shared is already
    /// set here; the indexer overwrites, so a name listed twice leaves one entry.
    /// </summary>
    static CacheKeyPool()
    {
        // 预加载常用部分
        var pool = Shared;
        string[] commonModules = ["user", "config", "dict", "lock", "cache", "session", "token", "auth", "temp", "cache"];
        foreach (var module in commonModules)
        {
            pool._commonParts[module] = module;
        }

        string[] commonActions = ["info", "list", "detail", "count", "data", "meta", "status", "config"];
        foreach (var action in commonActions)
        {
            pool._commonParts[action] = action;
        }
    }

    #region 主要方法

    /// <summary>获取或创建缓存键 - 使用池化和内部化优化</summary>
    public string GetOrCreate(params string[] parts)
    {
        // Null or empty input yields an empty string, which is never pooled.
        if (parts == null || parts.Length == 0)
            return string.Empty;

        // One segment needs no joining, so it is pooled as is without renting a builder.
        if (parts.Length == 1)
            return GetOrAdd(parts[0]);

        // Example: ("user","42","info") writes "user:42:info"; a second call with the same parts
        // gets the same pooled reference.
        var sb = RentStringBuilder();
        try
        {
            BuildKeyInternal(sb, parts);
            var key = sb.ToString();
            return GetOrAdd(key);
        }
        finally
        {
            // Returns the builder even when building or pooling throws.
            ReturnStringBuilder(sb);
        }
    }

    /// <summary>带分隔符构建 - 用于非标准冒号分隔符</summary>
    public string GetOrCreateWithSeparator(char separator, params string[] parts)
    {
        if (parts == null || parts.Length == 0)
            return string.Empty;

        // The separator only matters between two or more segments, so a single segment comes back
        // unchanged.
        if (parts.Length == 1)
            return GetOrAdd(parts[0]);

        var sb = RentStringBuilder();
        try
        {
            BuildKeyWithSeparatorInternal(sb, separator, parts);
            var key = sb.ToString();
            return GetOrAdd(key);
        }
        finally
        {
            ReturnStringBuilder(sb);
        }
    }

    /// <summary>带前缀构建</summary>
    public string GetOrCreateWithPrefix(string prefix, params string[] parts)
    {
        if (string.IsNullOrEmpty(prefix))
            return GetOrCreate(parts);

        // Prefix only: the prefix itself becomes the key, with no trailing separator.
        if (parts == null || parts.Length == 0)
            return GetOrAdd(prefix);

        var sb = RentStringBuilder();
        try
        {
            // Example: prefix "sylezo" with parts ("user","1") gives "sylezo:user:1"; the prefix
            // is also added to the common-part pool.
            sb.Append(GetCommonPart(prefix));
            sb.Append(DefaultSeparator);
            BuildKeyInternal(sb, parts);
            var key = sb.ToString();
            return GetOrAdd(key);
        }
        finally
        {
            ReturnStringBuilder(sb);
        }
    }

    /// <summary>构建多个相关键 - 批量操作场景</summary>
    public string[] GetOrCreateRange(IEnumerable<string> keys)
    {
        if (keys == null)
            return [];
        // Each key is pooled as given, not split or rejoined; null or empty entries come back as
        // empty strings.
        return keys.Select(GetOrAdd).ToArray();
    }

    /// <summary>带租户隔离构建</summary>
    public string GetOrCreateWithTenant(string? tenantId, params string[] parts)
    {
        // Example: tenant "a" with parts ("user","1") gives "t:a:user:1", the same "t:" layout
        // CacheKeyBuilder.Build uses; with no parts the key is just "t:a".
        if (string.IsNullOrEmpty(tenantId))
            return GetOrCreate(parts);

        var sb = RentStringBuilder();
        try
        {
            sb.Append("t:").Append(tenantId);
            if (parts.Length > 0)
            {
                sb.Append(DefaultSeparator);
                BuildKeyInternal(sb, parts);
            }
            var key = sb.ToString();
            return GetOrAdd(key);
        }
        finally
        {
            ReturnStringBuilder(sb);
        }
    }

    /// <summary>带版本构建</summary>
    public string GetOrCreateWithVersion(string? version, params string[] parts)
    {
        if (string.IsNullOrEmpty(version))
            return GetOrCreate(parts);

        var sb = RentStringBuilder();
        try
        {
            // Same shape with a "v:" marker: version "2" with part "dict" gives "v:2:dict".
            sb.Append("v:").Append(version);
            if (parts.Length > 0)
            {
                sb.Append(DefaultSeparator);
                BuildKeyInternal(sb, parts);
            }
            var key = sb.ToString();
            return GetOrAdd(key);
        }
        finally
        {
            ReturnStringBuilder(sb);
        }
    }

    #endregion

    #region 公共工具方法

    /// <summary>获取常用键部分的内部化字符串</summary>
    public string GetCommonPart(string part)
    {
        if (string.IsNullOrEmpty(part))
            return string.Empty;

        // Adds the segment on first sight, so any segment passed here stays pooled until
        // Clear(true).
        return _commonParts.GetOrAdd(part, p => p);
    }

    /// <summary>注册常用键部分 - 用于预热</summary>
    public void RegisterCommonParts(params string[] parts)
    {
        if (parts == null)
            return;

        foreach (var part in parts)
        {
            if (!string.IsNullOrEmpty(part))
            {
                _commonParts[part] = part;
            }
        }
    }

    /// <summary>清除池化的字符串 - 用于内存回收</summary>
    public void Clear(bool clearAll = false)
    {
        // Clearing the dictionary drops the pooled strings, so they can be collected.
        _stringPool.Clear();
        // Common parts, seeded ones included, go only when clearAll is true, and the static
        // seeding does not run again afterwards.
        if (clearAll)
        {
            _commonParts.Clear();
        }
    }

    /// <summary>获取池统计信息</summary>
    public CacheKeyPoolStats GetStats()
    {
        // Each count is read on its own from a concurrent collection, so under load the three
        // numbers need not match one moment.
        return new CacheKeyPoolStats
        {
            StringPoolCount = _stringPool.Count,
            CommonPartsCount = _commonParts.Count,
            StringBuilderPoolCount = _stringBuilderPool.Count
        };
    }

    #endregion

    #region 私有方法

    /// <summary>获取或添加池中的字符串</summary>
    private string GetOrAdd(string key)
    {
        if (string.IsNullOrEmpty(key))
            return string.Empty;

        // 使用 ConcurrentDictionary 实现池化
        return _stringPool.GetOrAdd(key, k => k);
    }

    /// <summary>内部构建逻辑 - 单次拼接</summary>
    private static void BuildKeyInternal(StringBuilder sb, string[] parts)
    {
        // The separator goes before every segment but the first, so n segments get n-1 colons; a
        // null segment appends nothing, leaving two colons side by side.
        for (var i = 0; i < parts.Length; i++)
        {
            if (i > 0)
                sb.Append(DefaultSeparator);
            sb.Append(parts[i]);
        }
    }

    /// <summary>内部构建逻辑（带分隔符）</summary>
    private static void BuildKeyWithSeparatorInternal(StringBuilder sb, char separator, string[] parts)
    {
        for (var i = 0; i < parts.Length; i++)
        {
            if (i > 0)
                sb.Append(separator);
            sb.Append(parts[i]);
        }
    }

    /// <summary>租借 StringBuilder</summary>
    private StringBuilder RentStringBuilder()
    {
        // Clear resets the length but keeps the capacity, so a reused builder skips reallocation.
        if (_stringBuilderPool.TryTake(out var sb))
        {
            sb.Clear();
            return sb;
        }

        return new StringBuilder(64);
    }

    /// <summary>归还 StringBuilder</summary>
    private void ReturnStringBuilder(StringBuilder sb)
    {
        // 只池化小容量的 StringBuilder
        if (sb.Capacity <= MaxStringBuilderCapacity)
        {
            _stringBuilderPool.Add(sb);
        }
    }

    #endregion
}

/// <summary>缓存键池统计信息</summary>
public class CacheKeyPoolStats
{
    /// <summary>字符串池中的键数量</summary>
    public int StringPoolCount { get; init; }

    /// <summary>常用部分数量</summary>
    public int CommonPartsCount { get; init; }

    /// <summary>池化的 StringBuilder 数量</summary>
    public int StringBuilderPoolCount { get; init; }
}

/// <summary>缓存键池扩展方法</summary>
public static class CacheKeyPoolExtensions
{
    /// <summary>构建带池化的键（供自定义使用）</summary>
    public static string BuildPooled(this CacheKeyBuilder builder, CacheKeyPool? pool = null)
    {
        // Build() is passed as a single segment, so its string is pooled as is rather than split
        // on its colons.
        pool ??= CacheKeyPool.Shared;
        return pool.GetOrCreate(builder.Build());
    }

    /// <summary>构建批次键</summary>
    public static Dictionary<string, string> BuildBatch(
        this CacheKeyPool pool,
        string prefix,
        IEnumerable<string> ids)
    {
        var result = new Dictionary<string, string>();
        foreach (var id in ids)
        {
            // Each id maps to prefix:id; a repeated id just rewrites its own entry with the same
            // key.
            result[id] = pool.GetOrCreate(prefix, id);
        }
        return result;
    }

    /// <summary>构建带过期时间的键（用于键过期监控）</summary>
    public static string BuildWithExpiry(this CacheKeyPool pool, string baseKey, DateTime expiresAt)
    {
        // The expiry goes in as raw ticks, so two times that differ by a single tick give
        // different keys, and each distinct time adds one more pooled key.
        var ticks = expiresAt.Ticks;
        return pool.GetOrCreate(baseKey, "exp", ticks.ToString());
    }
}
