/*
 * Static facade for JWTs. Creation of access and refresh tokens goes to one private JwtGenerator,
 * inspection of an existing token goes to JwtParser, signature and claim checks go to
 * JwtValidator, and header parsing goes to TokenHelperBase. Unlike AppTokenHelper, the generator
 * here is a readonly field and cannot be replaced.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;

namespace SyleZo.Core.Auth;

/// <summary>
/// JWT 工具类（门面模式）
/// 委托给专业组件处理具体功能
/// </summary>
public static class JwtHelper
{
    /// <summary>
    /// Created once when the class is initialized and shared by every generation call on any
    /// thread.
    /// </summary>
    private static readonly JwtGenerator _generator = new();

    public static string GenerateAccessToken(string userId, JwtOptions options, IEnumerable<Claim>? additionalClaims = null)
        => _generator.GenerateAccessToken(userId, options, additionalClaims);

    /// <summary>
    /// Overload that takes user name, tenant, roles and permissions as separate values instead of
    /// prepared claims; the nulls are passed to the generator as they are.
    /// </summary>
    public static string GenerateAccessToken(
        string userId,
        string? userName,
        JwtOptions options,
        string? tenantId = null,
        IEnumerable<string>? roles = null,
        IEnumerable<string>? permissions = null)
        => _generator.GenerateAccessToken(userId, userName, options, tenantId, roles, permissions);

    public static RefreshTokenResult GenerateRefreshToken(string userId, JwtOptions options)
        => _generator.GenerateRefreshToken(userId, options);

    /// <summary>
    /// The type queries let callers tell access tokens from refresh tokens before using a token for
    /// a specific purpose.
    /// </summary>
    public static string? GetTokenType(string token) => JwtParser.GetTokenType(token);
    public static bool IsAccessToken(string token) => JwtParser.IsAccessToken(token);
    public static bool IsRefreshToken(string token) => JwtParser.IsRefreshToken(token);
    public static JwtSecurityToken ReadToken(string token) => JwtParser.ReadToken(token);
    public static string? GetUserId(string token) => JwtParser.GetUserId(token);
    /// <summary>
    /// Overload for a token that has already been parsed, so the string is not read a second time.
    /// </summary>
    public static string? GetUserId(JwtSecurityToken jwtToken) => JwtParser.GetUserId(jwtToken);
    public static string? GetClaimValue(string token, string claimType) => JwtParser.GetClaimValue(token, claimType);
    public static int GetRemainingSeconds(string token) => JwtParser.GetRemainingSeconds(token);
    public static bool IsExpired(string token) => JwtParser.IsExpired(token);
    public static bool IsExpiringSoon(string token, int thresholdSeconds) => JwtParser.IsExpiringSoon(token, thresholdSeconds);

    /// <summary>
    /// ValidateToken yields a ClaimsPrincipal, while ValidateTokenWithResult yields a
    /// TokenValidationResult; how each one reports a failure is decided in JwtValidator.
    /// </summary>
    public static ClaimsPrincipal ValidateToken(string token, JwtOptions options) => JwtValidator.ValidateToken(token, options);
    public static TokenValidationResult ValidateTokenWithResult(string token, JwtOptions options) => JwtValidator.ValidateTokenWithResult(token, options);
    public static string? ExtractTokenFromHeader(string? authorizationHeader) => TokenHelperBase.ExtractTokenFromHeader(authorizationHeader);
    public static TokenValidationParameters CreateValidationParameters(JwtOptions options) => JwtValidator.CreateValidationParameters(options);
}
