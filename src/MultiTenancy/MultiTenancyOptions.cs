using SyleZo.Core.Configuration;

namespace SyleZo.Core.MultiTenancy;

/// <summary>
/// TenantMiddleware reads Enabled on each request. When it is false, the middleware never sets a
/// tenant and calls the next component directly.
/// </summary>
public class MultiTenancyOptions : IConfigurableOptions, IConfigurableOptions<MultiTenancyOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "MultiTenancy";

    /// <summary>
    /// 是否启用多租户识别
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 租户解析策略
    /// </summary>
    /// <remarks>
    /// 可选值：Default、Header、Claim、Subdomain
    /// </remarks>
    public string ResolveStrategy { get; set; } = "Default";

    /// <summary>
    /// 启用数据库级别多租户模式
    /// </summary>
    /// <remarks>
    /// 当设置为 true 时，每个租户将拥有独立的数据库实例。
    /// 该模式提供最强的数据隔离级别，但需要配合动态连接字符串解析器使用。
    ///
    /// 实现方式：
    /// 1. 在 <see cref="TenantInfo"/> 的 ConnectionString 属性中配置租户连接字符串
    /// 2. 实现 DynamicConnectionStringResolver 基于当前租户返回对应连接字符串
    /// 3. 在数据库服务中注入该解析器
    ///
    /// 不适用于：
    /// - 共享数据库场景
    /// - 无法为每个租户创建独立数据库的场景
    /// </remarks>
    public bool DatabasePerTenant { get; set; }
}
