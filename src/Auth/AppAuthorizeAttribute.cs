using Microsoft.AspNetCore.Authorization;

namespace SyleZo.Core.Auth;

/// <summary>
/// 应用 Token 认证 - 授权特性
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class AppAuthorizeAttribute : Attribute, IAuthorizeData, IAuthorizationRequirementData
{
    /// <summary>
    /// 授权策略名称
    /// </summary>
    public string? Policy { get; set; }

    /// <summary>
    /// 授权的角色列表（多个角色用逗号分隔）
    /// </summary>
    public string? Roles { get; set; }

    /// <summary>
    /// 认证方案名称
    /// </summary>
    public string? AuthenticationSchemes { get; set; }

    /// <summary>
    /// 需要满足的权限（多个权限用逗号分隔）
    /// </summary>
    public string? Permissions { get; set; }

    /// <summary>
    /// 权限验证逻辑（And=全部存在, Or=任一存在）
    /// </summary>
    public PermissionLogic PermissionLogic { get; set; }

    /// <summary>
    /// 安全定义
    /// </summary>
    public string? SecurityDefine { get; set; }

    /// <summary>
    /// Permissions 与 SecurityDefine 由授权中间件转为对应的需求（Policy/Roles 由 IAuthorizeData 处理）
    /// </summary>
    public IEnumerable<IAuthorizationRequirement> GetRequirements()
    {
        if (!string.IsNullOrWhiteSpace(Permissions))
        {
            yield return new PermissionRequirement(
                Permissions.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), PermissionLogic);
        }

        if (!string.IsNullOrWhiteSpace(SecurityDefine))
        {
            yield return new SecurityDefineRequirement(SecurityDefine);
        }
    }

    /// <summary>
    /// 无参构造函数
    /// </summary>
    public AppAuthorizeAttribute()
    {
    }

    /// <summary>
    /// 构造函数（指定策略）
    /// </summary>
    public AppAuthorizeAttribute(string policy)
    {
        // Only Policy is set; roles, permissions and security define stay null.
        Policy = policy;
    }

    /// <summary>
    /// 按角色授权
    /// </summary>
    public static AppAuthorizeAttribute ByRoles(params string[] roles)
    {
        // Roles are joined with commas; no roles gives an empty string rather than null.
        return new AppAuthorizeAttribute
        {
            Roles = string.Join(",", roles)
        };
    }

    /// <summary>
    /// 按权限授权（And/Or）
    /// </summary>
    public static AppAuthorizeAttribute ByPermissions(PermissionLogic logic, params string[] permissions)
    {
        // Permissions use the same comma form; PermissionLogic decides whether all or any must be
        // held.
        return new AppAuthorizeAttribute
        {
            Permissions = string.Join(",", permissions),
            PermissionLogic = logic
        };
    }

    /// <summary>
    /// 使用自定义授权策略
    /// </summary>
    public static AppAuthorizeAttribute BySecurityDefine(string securityDefine)
    {
        // Sets SecurityDefine alone, leaving Policy, Roles and Permissions null.
        return new AppAuthorizeAttribute
        {
            SecurityDefine = securityDefine
        };
    }
}
