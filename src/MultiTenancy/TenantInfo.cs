namespace SyleZo.Core.MultiTenancy;

/// <summary>
/// 租户信息
/// </summary>
public class TenantInfo
{
    /// <summary>
    /// 租户唯一标识（GUID格式）
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 租户显示名称
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 租户代码（用于身份标识和路由）
    /// </summary>
    public string? Code { get; set; }

    /// <summary>
    /// 是否激活（false时拦截所有请求返回403）
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// 创建时间（UTC）
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 更新时间（UTC）
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// 过期时间（UTC，null表示永不过期）
    /// </summary>
    public DateTime? ExpireTime { get; set; }

    /// <summary>
    /// 自定义配置数据（JSON格式）
    /// </summary>
    /// <remarks>
    /// 用于存储租户特定的业务配置和参数
    /// </remarks>
    public Dictionary<string, object> Configuration { get; set; } = new();

    /// <summary>
    /// 扩展属性
    /// </summary>
    /// <remarks>
    /// 用于存储额外的租户信息
    /// </remarks>
    public Dictionary<string, string> ExtraProperties { get; set; } = new();

    /// <summary>
    /// 连接字符串（用于 DatabasePerTenant 模式）
    /// </summary>
    /// <remarks>
    /// 仅在数据隔离模式为 DatabasePerTenant 时使用，
    /// 指向租户独立数据库的连接字符串。
    /// 支持多种数据库类型（SQLite、PostgreSQL、SQL Server 等）。
    ///
    /// 连接字符串示例：
    /// - SQLite: "Data Source=tenants/tenant1.db"
    /// - PostgreSQL: "Host=localhost;Database=db_tenant1;Username=postgres;Password=***"
    /// - SQL Server: "Server=localhost;Database=db_tenant1;User Id=sa;Password=***"
    /// </remarks>
    public string? ConnectionString { get; set; }

    /// <summary>
    /// 判断租户是否已过期
    /// </summary>
    /// <returns>如果租户已过期返回 true，否则返回 false</returns>
    public bool IsExpired => ExpireTime.HasValue && ExpireTime.Value < DateTime.UtcNow;

    /// <summary>
    /// 获取强类型配置值
    /// </summary>
    /// <typeparam name="T">配置值的类型</typeparam>
    /// <param name="key">配置键名</param>
    /// <param name="defaultValue">当配置不存在或类型不匹配时返回的默认值</param>
    /// <returns>强类型配置值，如果不存在或类型不匹配则返回默认值</returns>
    /// <remarks>
    /// 使用示例：
    /// <code>
    /// var maxLimit = tenant.GetConfig&lt;int&gt;("MaxLimit", 100);
    /// var isEnabled = tenant.GetConfig&lt;bool&gt;("FeatureEnabled", false);
    /// </code>
    /// </remarks>
    public T? GetConfig<T>(string key, T? defaultValue = default)
    {
        // An empty key returns the default without a lookup.
        if (string.IsNullOrEmpty(key))
            return defaultValue;

        if (Configuration.TryGetValue(key, out var value))
        {
            // No conversion is attempted, so a value stored as int and read with GetConfig<long>
            // returns the default.
            return value is T typed ? typed : defaultValue;
        }

        return defaultValue;
    }

    /// <summary>
    /// 设置强类型配置值
    /// </summary>
    /// <typeparam name="T">配置值的类型</typeparam>
    /// <param name="key">配置键名</param>
    /// <param name="value">配置值</param>
    /// <remarks>
    /// 使用示例：
    /// <code>
    /// tenant.SetConfig("MaxLimit", 200);
    /// tenant.SetConfig("FeatureEnabled", true);
    /// tenant.SetConfig("CustomBehavior", new { Mode = "Strict" });
    /// </code>
    /// </remarks>
    public void SetConfig<T>(string key, T value)
    {
        // An empty key is ignored entirely, and UpdatedAt is not touched.
        if (string.IsNullOrEmpty(key))
            return;

        // Storing null removes the key, so a later GetConfig returns the default.
        if (value == null)
        {
            Configuration.Remove(key);
        }
        else
        {
            Configuration[key] = value;
        }

        // UpdatedAt is set on every accepted call, even when the call removes a key that was not
        // present.
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// 租户信息的字符串表示
    /// </summary>
    public override string ToString()
    {
        // Falls back to the Id when Name is empty, as it is for a tenant left with the default
        // Name.
        return !string.IsNullOrEmpty(Name) ? Name : Id.ToString();
    }
}
