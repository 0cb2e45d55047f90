/*
 * Reads the current user's identity, tenant and access data out of a ClaimsPrincipal, returning
 * null, false or empty arrays when the principal is null. Roles, permissions and the super-admin
 * flag are computed on first read and cached in fields. The other properties query the claims on
 * every read through GetClaimValue.
 */
using System.Security.Claims;

namespace SyleZo.Core.Auth;

/// <summary>
/// 当前用户实现
/// </summary>
internal sealed class CurrentUser : ICurrentUser
{
    private readonly ClaimsPrincipal? _principal;
    private volatile string[]? _roles;
    private volatile string[]? _permissions;
    /// <summary>
    /// -1 means not yet computed; 0 and 1 cache false and true, so an int can serve as a
    /// three-state flag under volatile.
    /// </summary>
    private volatile int _isSuperAdmin = -1;
    private readonly object _cacheLock = new();

    public CurrentUser(ClaimsPrincipal? principal)
    {
        _principal = principal;
    }

    /// <summary>
    /// 是否已认证
    /// </summary>
    public bool IsAuthenticated => _principal?.Identity?.IsAuthenticated ?? false;

    /// <summary>
    /// 用户ID
    /// </summary>
    public Guid? UserId => GetClaimValueAsGuid(ClaimTypes.NameIdentifier);

    /// <summary>
    /// 用户名
    /// </summary>
    public string? UserName => _principal?.Identity?.Name
        ?? GetClaimValue(ClaimTypes.Name);

    /// <summary>
    /// 显示名称
    /// </summary>
    public string? DisplayName => GetClaimValue("name");

    /// <summary>
    /// 邮箱
    /// </summary>
    public string? Email => GetClaimValue(ClaimTypes.Email);

    /// <summary>
    /// 手机号
    /// </summary>
    public string? Phone => GetClaimValue(ClaimTypes.MobilePhone);

    /// <summary>
    /// 租户ID
    /// </summary>
    public Guid? TenantId => GetClaimValueAsGuid("etur:tenant_id");

    /// <summary>
    /// 组织ID
    /// </summary>
    public string? OrgId => GetClaimValue("etur:org_id");

    /// <summary>
    /// 部门ID
    /// </summary>
    public string? DeptId => GetClaimValue("etur:dept_id");

    /// <summary>
    /// 数据权限范围
    /// </summary>
    public string? DataScope => GetClaimValue("etur:data_scope");

    /// <summary>
    /// 角色列表
    /// </summary>
    public string[] Roles => _roles ??= GetRoles();

    /// <summary>
    /// 权限列表
    /// </summary>
    public string[] Permissions => _permissions ??= GetPermissions();

    /// <summary>
    /// 是否是超级管理员
    /// </summary>
    public bool IsSuperAdmin
    {
        get
        {
            // Double-checked: the first test skips the lock once the value is cached, and the
            // second stops a thread that waited on the lock from parsing again.
            if (_isSuperAdmin >= 0) return _isSuperAdmin == 1;
            lock (_cacheLock)
            {
                if (_isSuperAdmin >= 0) return _isSuperAdmin == 1;
                // Only a claim that bool.TryParse reads as true counts, for example "true" or
                // "TRUE"; "1", "yes" or a missing claim give false.
                var result = bool.TryParse(GetClaimValue("etur:is_super_admin"), out var val) && val;
                _isSuperAdmin = result ? 1 : 0;
                return result;
            }
        }
    }

    private string[] GetRoles()
    {
        lock (_cacheLock)
        {
            // Claims of either role type are merged and duplicates removed. A null principal
            // yields an empty array, which is not null and so is still cached by ??=.
            return _principal?.Claims
                .Where(c => c.Type == ClaimTypes.Role || c.Type == "etur:role")
                .Select(c => c.Value)
                .Distinct() // a role is written under both claim types
                .ToArray() ?? Array.Empty<string>();
        }
    }

    private string[] GetPermissions()
    {
        lock (_cacheLock)
        {
            // Permission values keep duplicates and are later matched with exact, case-sensitive
            // string equality.
            return _principal?.Claims
                .Where(c => c.Type == "etur:permission")
                .Select(c => c.Value)
                .ToArray() ?? Array.Empty<string>();
        }
    }

    /// <summary>
    /// 获取所有声明
    /// </summary>
    public IEnumerable<Claim> Claims => _principal?.Claims ?? Enumerable.Empty<Claim>();

    /// <summary>
    /// 是否拥有指定角色
    /// </summary>
    public bool IsInRole(string role) => (_principal?.IsInRole(role) ?? false) || Roles.Contains(role);

    /// <summary>
    /// 是否拥有指定权限
    /// </summary>
    public bool HasPermission(string permission) => Permissions.Contains(permission);

    /// <summary>
    /// 获取声明值
    /// </summary>
    public string? GetClaimValue(string claimType)
        => _principal?.FindFirst(claimType)?.Value;

    /// <summary>
    /// An absent, empty or non-GUID value such as "abc" gives null rather than an exception.
    /// </summary>
    private Guid? GetClaimValueAsGuid(string claimType)
    {
        var value = GetClaimValue(claimType);
        return string.IsNullOrEmpty(value)
            ? null
            : Guid.TryParse(value, out var guid) ? guid : null;
    }
}
