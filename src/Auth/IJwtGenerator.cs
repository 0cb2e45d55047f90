namespace SyleZo.Core.Auth;

using System.Security.Claims;

/// <summary>
/// JWT Token 生成器接口
/// </summary>
public interface IJwtGenerator
{
    /// <summary>
    /// 生成访问令牌
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="options">JWT配置</param>
    /// <param name="additionalClaims">额外的声明</param>
    /// <returns>JWT Token</returns>
    string GenerateAccessToken(string userId, JwtOptions options, IEnumerable<Claim>? additionalClaims = null);

    /// <summary>
    /// 生成访问令牌
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="userName">用户名</param>
    /// <param name="options">JWT配置</param>
    /// <param name="tenantId">租户ID</param>
    /// <param name="roles">角色列表</param>
    /// <param name="permissions">权限列表</param>
    /// <returns>JWT Token</returns>
    string GenerateAccessToken(
        string userId,
        string userName,
        JwtOptions options,
        string? tenantId = null,
        IEnumerable<string>? roles = null,
        IEnumerable<string>? permissions = null);

    /// <summary>
    /// 生成刷新令牌
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="options">JWT配置</param>
    /// <returns>刷新令牌信息</returns>
    RefreshTokenResult GenerateRefreshToken(string userId, JwtOptions options);
}
