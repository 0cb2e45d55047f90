/*
 * Collects cache-key segments through a fluent chain and joins them with colons. The tenant and
 * version markers always come before the other segments, whatever order they were set in. Tenant
 * and Version overwrite any earlier value, while every other call appends to one ordered list, so
 * segments keep call order and repeats stay. Build reads the state without changing it, so it can
 * be called more than once, and later appends extend the same key.
 */
using System.Collections.Generic;

namespace SyleZo.Core.Caching;

/// <summary>缓存键构建器 - 统一的缓存键命名规范</summary>
/// <remarks>
/// 支持链式调用，自动添加租户隔离和版本控制
/// </remarks>
public class CacheKeyBuilder
{
    /// <summary>
    /// Kept apart from _parts so Build can put these first; null or empty means the segment is left
    /// out.
    /// </summary>
    private string? _tenantId;
    private string? _version;
    /// <summary>
    /// Segments in call order; every append method writes here.
    /// </summary>
    private readonly List<string> _parts = [];

    /// <summary>
    /// Private so instances come only from Create.
    /// </summary>
    private CacheKeyBuilder() { }

    /// <summary>创建新的构建器</summary>
    public static CacheKeyBuilder Create() => new();

    /// <summary>设置租户 ID - 用于多租户数据隔离</summary>
    public CacheKeyBuilder Tenant(string? tenantId)
    {
        // A later call replaces the earlier value; null or empty drops the tenant segment.
        _tenantId = tenantId;
        return this;
    }

    /// <summary>设置版本号 - 用于缓存版本管理</summary>
    public CacheKeyBuilder Version(string? version)
    {
        _version = version;
        return this;
    }

    /// <summary>添加模块名 - 用于按模块组织缓存键</summary>
    public CacheKeyBuilder Module(string module)
    {
        _parts.Add(module);
        return this;
    }

    /// <summary>添加实体 ID - 用于实体级别缓存</summary>
    public CacheKeyBuilder Entity(object entityId)
    {
        // A null id becomes the literal segment "null", so Entity(null) and Entity("null") give
        // the same key.
        _parts.Add(entityId?.ToString() ?? "null");
        return this;
    }

    /// <summary>添加操作类型 - 用于区分同一实体的不同操作</summary>
    public CacheKeyBuilder Action(string action)
    {
        _parts.Add(action);
        return this;
    }

    /// <summary>添加锁标识 - 用于分布式锁场景</summary>
    public CacheKeyBuilder Lock()
    {
        _parts.Add("lock");
        return this;
    }

    /// <summary>添加幂等标识 - 用于幂等性检查</summary>
    public CacheKeyBuilder Idempotency()
    {
        _parts.Add("idempotency");
        return this;
    }

    /// <summary>添加自定义部分</summary>
    public CacheKeyBuilder Append(string part)
    {
        _parts.Add(part);
        return this;
    }

    /// <summary>添加多个自定义部分</summary>
    public CacheKeyBuilder AppendRange(params string[] parts)
    {
        _parts.AddRange(parts);
        return this;
    }

    /// <summary>构建最终的缓存键（不带前缀）</summary>
    public string Build()
    {
        // Example: Tenant("a"), Version("2"), Module("user"), Entity(5) gives "t:a:v:2:user:5";
        // with nothing set the result is an empty string, and BuildWithPrefix("p") then gives
        // "p:".
        var parts = new List<string>();

        if (!string.IsNullOrEmpty(_tenantId))
            parts.Add($"t:{_tenantId}");

        if (!string.IsNullOrEmpty(_version))
            parts.Add($"v:{_version}");

        parts.AddRange(_parts);

        return string.Join(":", parts);
    }

    /// <summary>构建带全局前缀的缓存键</summary>
    public string BuildWithPrefix(string prefix) => $"{prefix}:{Build()}";

    /// <summary>隐式转换为字符串</summary>
    public static implicit operator string(CacheKeyBuilder builder) => builder.Build();

    /// <summary>ToString 重写</summary>
    public override string ToString() => Build();
}
