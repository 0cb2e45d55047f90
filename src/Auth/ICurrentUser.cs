namespace SyleZo.Core.Auth;

using System.Security.Claims;

/// <summary>
/// 当前用户接口
/// </summary>
public interface ICurrentUser
{
    /// <summary>
    /// 是否已认证
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// 用户ID（数据库主键）
    /// </summary>
    Guid? UserId { get; }

    /// <summary>
    /// 用户名
    /// </summary>
    string? UserName { get; }

    /// <summary>
    /// 显示名称
    /// </summary>
    string? DisplayName { get; }

    /// <summary>
    /// 邮箱
    /// </summary>
    string? Email { get; }

    /// <summary>
    /// 手机号
    /// </summary>
    string? Phone { get; }

    /// <summary>
    /// 租户ID
    /// </summary>
    Guid? TenantId { get; }

    /// <summary>
    /// 组织ID
    /// </summary>
    string? OrgId { get; }

    /// <summary>
    /// 部门ID
    /// </summary>
    string? DeptId { get; }

    /// <summary>
    /// 数据权限范围 (self/dept_self/dept_tree/org_tree/all)
    /// </summary>
    string? DataScope { get; }

    /// <summary>
    /// 角色列表
    /// </summary>
    string[] Roles { get; }

    /// <summary>
    /// 权限列表
    /// </summary>
    string[] Permissions { get; }

    /// <summary>
    /// 是否为超级管理员
    /// </summary>
    bool IsSuperAdmin { get; }

    /// <summary>
    /// 所有声明
    /// </summary>
    IEnumerable<Claim> Claims { get; }

    /// <summary>
    /// 检查是否拥有指定角色
    /// </summary>
    bool IsInRole(string role);

    /// <summary>
    /// 检查是否拥有指定权限
    /// </summary>
    bool HasPermission(string permission);

    /// <summary>
    /// 获取声明值
    /// </summary>
    string? GetClaimValue(string claimType);
}
