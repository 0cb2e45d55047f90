using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Auth;

/// <summary>
/// 资源授权特性
/// 标注在方法或类上，声明所需的资源权限
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class ResourceAuthorizeAttribute : Attribute, IAuthorizationRequirementData
{
    /// <summary>
    /// 资源名称（如 orders、users、products）
    /// </summary>
    public string Resource { get; }

    /// <summary>
    /// 操作类型
    /// </summary>
    public ResourceOperation Operation { get; }

    /// <summary>
    /// 初始化资源授权特性
    /// </summary>
    /// <param name="resource">资源名称</param>
    /// <param name="operation">操作类型</param>
    public ResourceAuthorizeAttribute(string resource, ResourceOperation operation)
    {
        if (string.IsNullOrWhiteSpace(resource))
        {
            throw new ArgumentException("资源名称不能为空", nameof(resource));
        }

        Resource = resource;
        Operation = operation;
    }

    /// <summary>
    /// 获取权限标识
    /// </summary>
    public string GetPermissionKey() => $"{Resource}:{Operation}".ToLowerInvariant();

    /// <summary>
    /// 端点上的特性由授权中间件转为 <see cref="ResourceAuthorizationRequirement"/>
    /// </summary>
    public IEnumerable<IAuthorizationRequirement> GetRequirements() => [new ResourceAuthorizationRequirement(Resource, Operation)];
}

/// <summary>
/// 资源授权需求
/// </summary>
public class ResourceAuthorizationRequirement : IAuthorizationRequirement
{
    /// <summary>
    /// 资源名称
    /// </summary>
    public string Resource { get; }

    /// <summary>
    /// 操作类型
    /// </summary>
    public ResourceOperation Operation { get; }

    /// <summary>
    /// 初始化资源授权需求
    /// </summary>
    public ResourceAuthorizationRequirement(string resource, ResourceOperation operation)
    {
        Resource = resource;
        Operation = operation;
    }

    /// <summary>
    /// 获取权限标识
    /// </summary>
    public string GetPermissionKey() => $"{Resource}:{Operation}".ToLowerInvariant();
}

/// <summary>
/// 资源授权处理器
/// </summary>
internal sealed class ResourceAuthorizationHandler : AuthorizationHandler<ResourceAuthorizationRequirement>
{
    private readonly ICurrentUser _currentUser;
    private readonly AuthorizationOptions _options;

    public ResourceAuthorizationHandler(ICurrentUser currentUser, IOptions<AuthorizationOptions> options)
    {
        _currentUser = currentUser;
        _options = options.Value;
    }

    /// <summary>
    /// Like the other handlers, this one lets a super administrator through only while
    /// EnableSuperAdminBypass is on.
    /// </summary>
    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        ResourceAuthorizationRequirement requirement)
    {
        if (!_currentUser.IsAuthenticated)
        {
            context.Fail();
            return Task.CompletedTask;
        }

        // 超级管理员拥有所有权限
        if (_options.EnableSuperAdminBypass && _currentUser.IsSuperAdmin)
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        // The key is lower-cased, e.g. resource "Orders" with Operation Read gives "orders:read",
        // so permission claims have to be written in lower case to match.
        var permissionKey = requirement.GetPermissionKey();
        if (_currentUser.HasPermission(permissionKey))
        {
            context.Succeed(requirement);
        }
        else
        {
            context.Fail();
        }

        return Task.CompletedTask;
    }
}
