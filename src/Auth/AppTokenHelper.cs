/*
 * Static entry point for app tokens. Generation goes through the Generator property, while
 * reading, validation, expiry checks and header extraction are forwarded to AppTokenParser,
 * AppTokenValidator and TokenHelperBase. Generator is internal and settable, so code in the same
 * assembly can swap the implementation, and every later GenerateToken call through this facade
 * uses the replacement.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;

namespace SyleZo.Core.Auth;

/// <summary>
/// AppToken 工具类（门面模式）
/// </summary>
public static class AppTokenHelper
{
    /// <summary>
    /// One generator instance is shared by all callers of this static facade, as in JwtHelper.
    /// </summary>
    internal static IAppTokenGenerator Generator { get; set; } = new AppTokenGenerator();

    public static string GenerateToken(string appId, AppTokenOptions options, IDictionary<string, string>? additionalClaims = null)
        => Generator.GenerateToken(appId, options, additionalClaims);

    public static string GenerateToken(AppInfo appInfo, AppTokenOptions options)
        => Generator.GenerateToken(appInfo, options);

    public static JwtSecurityToken ReadToken(string token) => AppTokenParser.ReadToken(token);
    public static ClaimsPrincipal ValidateToken(string token, AppTokenOptions options) => AppTokenValidator.ValidateToken(token, options);
    public static string? GetAppId(string token) => AppTokenParser.GetAppId(token);
    public static AppInfo? GetAppInfo(string token) => AppTokenParser.GetAppInfo(token);
    public static int GetRemainingSeconds(string token) => AppTokenParser.GetRemainingSeconds(token);
    public static bool IsExpired(string token) => AppTokenParser.IsExpired(token);
    public static TokenValidationParameters CreateValidationParameters(AppTokenOptions options) => AppTokenValidator.CreateValidationParameters(options);
    /// <summary>
    /// This uses the app-token header helper rather than the Authorization-header helper that
    /// JwtHelper calls, so each facade reads its own header format.
    /// </summary>
    public static string? ExtractTokenFromHeader(string? appTokenHeader) => TokenHelperBase.ExtractAppTokenFromHeader(appTokenHeader);
}
