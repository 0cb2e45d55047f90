/*
 * Reads data out of app tokens. Every accessor goes through ReadToken, which returns the parsed
 * JwtSecurityToken from TokenParseCache keyed by the raw token string, using
 * TokenHelperBase.ReadToken as the factory. GetAppInfo reverses the claim layout written by
 * AppTokenGenerator. The expiry helpers delegate to TokenHelperBase.GetRemainingSeconds.
 */
using System.IdentityModel.Tokens.Jwt;

namespace SyleZo.Core.Auth;

/// <summary>
/// App Token 解析器 | App Token Parser
/// </summary>
internal static class AppTokenParser
{
    /// <summary>
    /// 从Token读取JWT安全令牌对象（通用方法）
    /// </summary>
    public static JwtSecurityToken? ReadToken(string token)
    {
        // The result can be null, and each caller below handles a null token.
        return TokenParseCache.GetOrAdd(token, () => TokenHelperBase.ReadToken(token));
    }

    /// <summary>
    /// 从Token获取应用ID
    /// </summary>
    public static string? GetAppId(string token)
    {
        var jwtToken = ReadToken(token);
        return jwtToken?.Claims.FirstOrDefault(c => c.Type == "app_id")?.Value;
    }

    /// <summary>
    /// 从Token获取应用信息
    /// </summary>
    public static AppInfo? GetAppInfo(string token)
    {
        var jwtToken = ReadToken(token);
        // Returns null for an unreadable token and for one without an app_id claim, so a non-null
        // AppInfo always has an AppId.
        if (jwtToken == null) return null;

        var appId = jwtToken.Claims.FirstOrDefault(c => c.Type == "app_id")?.Value;
        if (string.IsNullOrEmpty(appId)) return null;

        // Splitting uses RemoveEmptyEntries without trimming: "a,,b" gives ["a","b"], while "a, b"
        // keeps " b". A missing claim leaves the array null rather than empty.
        var requestedResourcesClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == "scopes")?.Value;
        var allowedIpsClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == "allowed_ips")?.Value;
        var rateLimitClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == "rate_limit")?.Value;

        return new AppInfo
        {
            AppId = appId,
            AppName = jwtToken.Claims.FirstOrDefault(c => c.Type == "app_name")?.Value,
            AppType = jwtToken.Claims.FirstOrDefault(c => c.Type == "app_type")?.Value,
            TenantId = jwtToken.Claims.FirstOrDefault(c => c.Type == "tenant_id")?.Value,
            Scopes = requestedResourcesClaim?.Split(',', StringSplitOptions.RemoveEmptyEntries),
            AllowedIps = allowedIpsClaim?.Split(',', StringSplitOptions.RemoveEmptyEntries),
            RateLimit = int.TryParse(rateLimitClaim, out var limit) ? limit : 0
        };
    }

    /// <summary>
    /// 获取Token剩余有效时间（秒）
    /// </summary>
    public static int GetRemainingSeconds(string token)
    {
        var jwtToken = ReadToken(token);
        return TokenHelperBase.GetRemainingSeconds(jwtToken);
    }

    /// <summary>
    /// 检查Token是否已过期
    /// </summary>
    public static bool IsExpired(string token)
    {
        // Exactly zero seconds left counts as expired.
        return GetRemainingSeconds(token) <= 0;
    }
}
