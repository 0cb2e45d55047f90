namespace SyleZo.Core.Auth;

/// <summary>
/// 安全定义
/// </summary>
public class SecurityDefinition
{
    /// <summary>
    /// 显示名称
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// 描述
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// 权限逻辑
    /// </summary>
    public PermissionLogic PermissionLogic { get; set; }

    /// <summary>
    /// 父级定义标识
    /// </summary>
    public string? ParentDefineId { get; set; }

    /// <summary>
    /// 定义标识
    /// </summary>
    public string DefineId { get; set; } = string.Empty;

    /// <summary>
    /// 所需角色
    /// </summary>
    public List<string> RequiredRoles { get; set; } = new();

    /// <summary>
    /// 所需权限
    /// </summary>
    public List<string> RequiredPermissions { get; set; } = new();
}
