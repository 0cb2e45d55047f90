using Microsoft.AspNetCore.Authorization;

namespace SyleZo.Core.Auth;

/// <summary>
/// 应用 Token 认证 - 允许匿名访问特性
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class AppAllowAnonymousAttribute : Attribute, IAllowAnonymous
{
}
