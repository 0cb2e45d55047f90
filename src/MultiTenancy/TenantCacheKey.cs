namespace SyleZo.Core.MultiTenancy;

/// <summary>
/// 租户缓存键生成器
/// </summary>
public static class TenantCacheKey
{
    /// <summary>
    /// 前缀
    /// </summary>
    public const string Prefix = "tenant";

    /// <summary>
    /// 为指定租户生成带前缀的缓存键
    /// </summary>
    /// <param name="context">租户上下文</param>
    /// <param name="key">原始键</param>
    /// <returns>带租户前缀的键</returns>
    /// <example>
    /// <code>
    /// var cacheKey = TenantCacheKey.For(_tenantContext, "user:123");
    /// // Host: "user:123"
    /// // Tenant: "tenant:tenant1:user:123"
    /// </code>
    /// </example>
    public static string For(ITenantContext context, string key)
    {
        // The key is checked before the context, so a blank key throws even when context is null.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(context);

        // Host 模式不添加租户前缀
        if (context.IsHost)
        {
            return key;
        }

        // With TenantId "abc" and key "user:123", this returns "tenant:abc:user:123". Host-mode
        // keys are returned without a prefix.
        return $"{Prefix}:{context.TenantId}:{key}";
    }

    /// <summary>
    /// 使用模板为指定租户生成带前缀的缓存键
    /// </summary>
    /// <param name="context">租户上下文</param>
    /// <param name="format">格式模板</param>
    /// <param name="args">模板参数</param>
    /// <returns>带租户前缀的键</returns>
    /// <example>
    /// <code>
    /// var cacheKey = TenantCacheKey.Format(_tenantContext, "user:{0}:profile", userId);
    /// // Tenant: "tenant:tenant1:user:123:profile"
    /// </code>
    /// </example>
    public static string Format(ITenantContext context, string format, params object[] args)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(format);

        // Formatting happens before the prefix is added: "user:{0}:profile" with 123 becomes
        // "user:123:profile" and then receives the tenant prefix.
        var key = string.Format(format, args);
        return For(context, key);
    }

    /// <summary>
    /// 批量为指定租户生成带前缀的缓存键
    /// </summary>
    /// <param name="context">租户上下文</param>
    /// <param name="keys">原始键集合</param>
    /// <returns>带租户前缀的键集合</returns>
    public static IEnumerable<string> ForMany(ITenantContext context, IEnumerable<string> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Select is deferred. A null keys argument throws now, but each key is checked and
        // prefixed only on enumeration, using the tenant current at that moment.
        return keys.Select(k => For(context, k));
    }

    /// <summary>
    /// 生成带通配符的租户缓存键（用于批量删除）
    /// </summary>
    /// <param name="context">租户上下文</param>
    /// <param name="pattern">匹配模式</param>
    /// <returns>带租户前缀的通配符模式</returns>
    /// <example>
    /// <code>
    /// var cachePattern = TenantCacheKey.ForPattern(_tenantContext, "user:*");
    /// // Host: "user:*"
    /// // Tenant: "tenant:tenant1:user:*"
    /// </code>
    /// </example>
    public static string ForPattern(ITenantContext context, string pattern)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pattern);

        // Host 模式不添加租户前缀
        if (context.IsHost)
        {
            return pattern;
        }

        // This uses the same prefix as For, so "user:*" matches the keys For produced for this
        // tenant.
        return $"{Prefix}:{context.TenantId}:{pattern}";
    }
}
