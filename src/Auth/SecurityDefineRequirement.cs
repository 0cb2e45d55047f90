/*
 * Defines a requirement that names a security definition by id, and the handler that resolves the
 * id through ISecurityDefineProvider and checks the current user against that definition's roles
 * and permissions. The handler works in a fixed order and stops at the first failure:
 * authentication, the super-admin bypass, the lookup, then roles, then permissions. A definition
 * with no roles and no permissions therefore lets any authenticated user through.
 */
using SyleZo.Core.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace SyleZo.Core.Auth;

/// <summary>
/// 自定义操作安全需求
/// </summary>
public class SecurityDefineRequirement : IAuthorizationRequirement
{
    /// <summary>
    /// 权限定义标识
    /// </summary>
    public string DefineId { get; }

    public SecurityDefineRequirement(string defineId)
    {
        DefineId = defineId;
    }
}

/// <summary>
/// 自定义操作安全定义需求处理器
/// </summary>
internal sealed class SecurityDefineRequirementHandler : AuthorizationHandler<SecurityDefineRequirement>
{
    private static readonly ILogger Logger = Log.ForContext<SecurityDefineRequirementHandler>();
    private readonly ICurrentUser _currentUser;
    private readonly ISecurityDefineProvider _securityDefineProvider;
    private readonly AuthorizationOptions _options;

    public SecurityDefineRequirementHandler(
        ICurrentUser currentUser,
        ISecurityDefineProvider securityDefineProvider,
        IOptions<AuthorizationOptions> options)
    {
        _currentUser = currentUser;
        _securityDefineProvider = securityDefineProvider;
        _options = options.Value;
    }

    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        SecurityDefineRequirement requirement)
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

        // 获取安全定义
        var definition = _securityDefineProvider.GetDefinition(requirement.DefineId);
        if (definition == null)
        {
            // A missing definition fails or succeeds depending on SecurityDefineNotFoundBehavior;
            // any value other than Fail lets the request through.
            if (_options.SecurityDefineNotFoundBehavior == SecurityDefineNotFoundBehavior.Fail)
            {
                Logger.Warning("SecurityDefine 不存在，拒绝访问: DefineId={DefineId}", requirement.DefineId);
                context.Fail();
            }
            else
            {
                Logger.Debug("SecurityDefine 不存在，默认通过: DefineId={DefineId}", requirement.DefineId);
                context.Succeed(requirement);
            }
            return Task.CompletedTask;
        }

        // 检查角色
        if (definition.RequiredRoles.Any() &&
            !definition.RequiredRoles.Any(role => _currentUser.IsInRole(role)))
        {
            // Roles are an any-of check: with RequiredRoles [admin, editor], a user in editor
            // alone passes, and an empty list skips the check.
            context.Fail();
            return Task.CompletedTask;
        }

        // 检查权限
        if (definition.RequiredPermissions.Any())
        {
            var userPermissions = _currentUser.Permissions.ToList();
            // Permissions follow the definition's PermissionLogic: required [a, b] fails under All
            // for a user holding only a, and passes under Any.
            var hasPermission = definition.PermissionLogic == PermissionLogic.All
                ? definition.RequiredPermissions.All(p => userPermissions.Contains(p))
                : definition.RequiredPermissions.Any(p => userPermissions.Contains(p));

            if (!hasPermission)
            {
                context.Fail();
                return Task.CompletedTask;
            }
        }

        // Reached when every configured check passed or when none was configured.
        context.Succeed(requirement);
        return Task.CompletedTask;
    }
}
