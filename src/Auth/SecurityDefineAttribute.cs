using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;

namespace SyleZo.Core.Auth;

/// <summary>
/// 权限定义特性
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class SecurityDefineAttribute : Attribute, IAuthorizationRequirementData
{
    /// <summary>
    /// 权限定义标识
    /// 如 "order.create", "order.approve"
    /// </summary>
    public string DefineId { get; }

    /// <summary>
    /// 显示名称
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// 描述
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// 所需角色（逗号分隔）
    /// </summary>
    public string? RequiredRoles { get; set; }

    /// <summary>
    /// 所需权限（逗号分隔）
    /// </summary>
    public string? RequiredPermissions { get; set; }

    /// <summary>
    /// 权限逻辑
    /// </summary>
    public PermissionLogic PermissionLogic { get; set; }

    /// <summary>
    /// 初始化权限定义特性
    /// </summary>
    public SecurityDefineAttribute(string defineId)
    {
        // Blank ids are rejected here because the provider throws on an empty DefineId when the
        // definition is added.
        if (string.IsNullOrWhiteSpace(defineId))
        {
            throw new ArgumentException("定义标识不能为空", nameof(defineId));
        }

        DefineId = defineId;
    }

    /// <summary>
    /// 端点上的特性由授权中间件转为 <see cref="SecurityDefineRequirement"/>
    /// </summary>
    public IEnumerable<IAuthorizationRequirement> GetRequirements() => [new SecurityDefineRequirement(DefineId)];
}

/// <summary>
/// 角色特性
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class RoleAttribute : Attribute, IAuthorizationRequirementData
{
    /// <summary>
    /// 角色名称
    /// </summary>
    public string Role { get; }

    /// <summary>
    /// 初始化角色特性
    /// </summary>
    public RoleAttribute(string role)
    {
        if (string.IsNullOrWhiteSpace(role))
        {
            throw new ArgumentException("角色名称不能为空", nameof(role));
        }

        Role = role;
    }

    /// <summary>
    /// 端点上的特性由授权中间件转为角色需求
    /// </summary>
    public IEnumerable<IAuthorizationRequirement> GetRequirements() => [new RolesAuthorizationRequirement([Role])];
}

/// <summary>
/// 权限特性
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class PermissionAttribute : Attribute, IAuthorizationRequirementData
{
    /// <summary>
    /// 权限标识
    /// </summary>
    public string Permission { get; }

    /// <summary>
    /// 初始化权限特性
    /// </summary>
    public PermissionAttribute(string permission)
    {
        if (string.IsNullOrWhiteSpace(permission))
        {
            throw new ArgumentException("权限标识不能为空", nameof(permission));
        }

        Permission = permission;
    }

    /// <summary>
    /// 端点上的特性由授权中间件转为 <see cref="PermissionRequirement"/>
    /// </summary>
    public IEnumerable<IAuthorizationRequirement> GetRequirements() => [new PermissionRequirement([Permission])];
}
