/*
 * Defines a requirement that carries a list of permission names plus an All/Any rule, and the
 * handler that checks it against ICurrentUser. Unauthenticated users fail, super administrators
 * pass while the bypass option is on, and everyone else is matched against their permission
 * claims.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Auth;

/// <summary>
/// 权限需求
/// </summary>
public class PermissionRequirement : IAuthorizationRequirement
{
    /// <summary>
    /// 所需权限列表
    /// </summary>
    public IReadOnlyList<string> Permissions { get; }

    /// <summary>
    /// 权限满足逻辑：All=全部满足，Any=满足任意一个
    /// </summary>
    public PermissionLogic Logic { get; }

    public PermissionRequirement(
        IEnumerable<string> permissions,
        PermissionLogic logic = PermissionLogic.Any)
    {
        // Copies the input into a new list, so later changes to the caller's sequence do not alter
        // the requirement.
        Permissions = permissions.ToList().AsReadOnly();
        Logic = logic;
    }
}

/// <summary>
/// 权限需求处理器
/// </summary>
internal sealed class PermissionRequirementHandler : AuthorizationHandler<PermissionRequirement>
{
    private readonly ICurrentUser _currentUser;
    private readonly AuthorizationOptions _options;

    public PermissionRequirementHandler(
        ICurrentUser currentUser,
        IOptions<AuthorizationOptions> options)
    {
        _currentUser = currentUser;
        _options = options.Value;
    }

    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        PermissionRequirement requirement)
    {
        // 未认证
        if (!_currentUser.IsAuthenticated)
        {
            context.Fail();
            return Task.CompletedTask;
        }

        // 超级管理员跳过
        if (_options.EnableSuperAdminBypass && _currentUser.IsSuperAdmin)
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        // 检查权限
        var userPermissions = _currentUser.Permissions.ToList();
        // With an empty Permissions list, All is true and Any is false. For example, required [a,
        // b] against user [a] passes under Any but fails under All.
        var hasPermission = requirement.Logic == PermissionLogic.All
            ? requirement.Permissions.All(p => userPermissions.Contains(p))
            : requirement.Permissions.Any(p => userPermissions.Contains(p));

        if (hasPermission)
        {
            context.Succeed(requirement);
        }
        else
        {
            // Fail marks the whole authorization as failed, even if another handler succeeds for
            // the same requirement.
            context.Fail();
        }

        return Task.CompletedTask;
    }
}
