namespace SyleZo.Core.Dtos;

/// <summary>
/// 验证上下文 - 提供验证过程中所需的共享数据和服务
/// </summary>
public class ValidationContext
{
    /// <summary>
    /// 服务提供者（用于解析验证器需要的依赖服务）
    /// </summary>
    public IServiceProvider? ServiceProvider { get; init; }

    /// <summary>
    /// 上下文项（用于在多个验证器之间共享状态）
    /// </summary>
    public Dictionary<string, object> Items { get; } = [];

    /// <summary>
    /// 获取或设置上下文项
    /// </summary>
    /// <param name="key">键名</param>
    /// <returns>上下文项，不存在则返回null</returns>
    public object? this[string key]
    {
        // A missing key and a key stored with null both read back as null, so the indexer cannot
        // tell them apart.
        get => Items.TryGetValue(key, out var value) ? value : null;
        set => Items[key] = value!;
    }

    /// <summary>
    /// 当前用户ID（示例属性，实际可按需扩展）
    /// </summary>
    public string? UserId { get; init; }

    /// <summary>
    /// 租户ID（示例属性，实际可按需扩展）
    /// </summary>
    public string? TenantId { get; init; }

    /// <summary>
    /// 验证场景（如：Create, Update, Delete等）
    /// </summary>
    public string? Scenario { get; init; }

    /// <summary>
    /// 父对象（用于嵌套验证场景）
    /// </summary>
    public object? Parent { get; init; }

    /// <summary>
    /// 属性路径（用于嵌套属性验证）
    /// </summary>
    public string? PropertyPath { get; init; }

    /// <summary>
    /// 创建子上下文（用于嵌套验证）
    /// </summary>
    /// <param name="parent">父对象</param>
    /// <param name="propertyPath">属性路径</param>
    /// <returns>新的验证上下文</returns>
    public ValidationContext CreateChildContext(object parent, string? propertyPath = null)
    {
        // The child context copies the service provider, user, tenant and scenario but not Items,
        // so it starts with an empty Items dictionary. The paths join with a dot: parent path
        // "Order" and propertyPath "Lines" give "Order.Lines". A null propertyPath keeps the
        // parent's path unchanged.
        return new ValidationContext
        {
            ServiceProvider = ServiceProvider,
            UserId = UserId,
            TenantId = TenantId,
            Scenario = Scenario,
            Parent = parent,
            PropertyPath = propertyPath != null
                ? (PropertyPath != null ? $"{PropertyPath}.{propertyPath}" : propertyPath)
                : PropertyPath
        };
    }
}
