using System.IdentityModel.Tokens.Jwt;

namespace SyleZo.Core.Auth;

/// <summary>
/// JWT Token 解析器
/// </summary>
/// <remarks>
/// 从 JWT Payload 中提取指定的 Claim 值
/// </remarks>
internal static class JwtParser
{
    private const string TokenTypeClaim = "token_type";

    private const string AccessToken = "access";

    private const string RefreshToken = "refresh";

    /// <summary>
    /// 解析 Token
    /// </summary>
    /// <param name="token">Token 字符串</param>
    /// <returns>JWT Token 对象</returns>
    /// <remarks>短期缓存解析结果，降低高并发下重复解码成本</remarks>
    public static JwtSecurityToken? ReadToken(string token)
    {
        // Keyed by the full token string, so repeated calls for the same token reuse one parse; a
        // token that fails to parse gives null.
        return TokenParseCache.GetOrAdd(token, () => TokenHelperBase.ReadToken(token));
    }

    /// <summary>
    /// 获取 Token 类型（access / refresh）
    /// </summary>
    /// <param name="token">Token 字符串</param>
    /// <returns>Token 类型，不存在返回 null</returns>
    public static string? GetTokenType(string token)
    {
        return GetClaimValue(token, TokenTypeClaim);
    }

    /// <summary>
    /// 判断 Token 是否为业务访问 Token
    /// </summary>
    /// <param name="token">Token 字符串</param>
    /// <returns>是否为 access token</returns>
    public static bool IsAccessToken(string token)
    {
        // Compares ignoring case, so "Access" counts; a token with no type claim is neither access
        // nor refresh.
        return string.Equals(GetTokenType(token), AccessToken, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 判断 Token 是否为刷新 Token
    /// </summary>
    /// <param name="token">Token 字符串</param>
    /// <returns>是否为 refresh token</returns>
    public static bool IsRefreshToken(string token)
    {
        return string.Equals(GetTokenType(token), RefreshToken, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 从 Token 中获取用户 ID（支持完整 XML Schema Claim 类型和 sub）
    /// </summary>
    /// <param name="token">Token 字符串</param>
    /// <returns>用户 ID，不存在返回 null</returns>
    public static string? GetUserId(string token)
    {
        return GetUserId(ReadToken(token));
    }

    /// <summary>
    /// 从已解析的 JWT Token 中获取用户 ID（支持完整 XML Schema Claim 类型和 sub）
    /// </summary>
    /// <param name="jwtToken">JWT Token 对象</param>
    /// <returns>用户 ID，不存在返回 null</returns>
    public static string? GetUserId(JwtSecurityToken? jwtToken)
    {
        if (jwtToken == null) return null;

        // 优先查找 ClaimTypes.NameIdentifier，备选 "sub"
        var claim = jwtToken.Claims.FirstOrDefault(c =>
            c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier" ||
            c.Type == "sub");

        return claim?.Value;
    }

    /// <summary>
    /// 从 Token 中获取指定 Claim 值
    /// </summary>
    /// <param name="token">Token 字符串</param>
    /// <param name="claimType">Claim 类型（如 "userId"、"deviceType" 等）</param>
    /// <returns>Claim 值，不存在返回 null</returns>
    public static string? GetClaimValue(string token, string claimType)
    {
        var jwtToken = ReadToken(token);

        // Reads claims without verifying the signature; results must not be trusted for
        // authorization on their own.
        return jwtToken?.Claims.FirstOrDefault(c => c.Type == claimType)?.Value;
    }

    /// <summary>
    /// 获取 Token 剩余有效秒数
    /// </summary>
    public static int GetRemainingSeconds(string token)
    {
        var jwtToken = ReadToken(token);

        return TokenHelperBase.GetRemainingSeconds(jwtToken);
    }

    /// <summary>
    /// 判断 Token 是否已过期
    /// </summary>
    public static bool IsExpired(string token)
    {
        // Zero remaining seconds already counts as expired.
        return GetRemainingSeconds(token) <= 0;
    }

    /// <summary>
    /// 判断 Token 是否即将过期
    /// </summary>
    /// <param name="token">Token 字符串</param>
    /// <param name="thresholdSeconds">即将过期的阈值（秒）</param>
    /// <returns>是否即将过期</returns>
    public static bool IsExpiringSoon(string token, int thresholdSeconds)
    {
        // Strict less-than: with a threshold of 300, a token with exactly 300 seconds left is not
        // yet expiring soon.
        return GetRemainingSeconds(token) < thresholdSeconds;
    }
}
