using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace SyleZo.Core.Auth;

/// <summary>
/// JWT Token 验证器
/// </summary>
/// <remarks>
/// 验证 Token 签名、颁发者、受众、有效期等
/// </remarks>
internal static class JwtValidator
{
    private static readonly ILogger Logger = Log.ForContext(typeof(JwtValidator));

    /// <summary>
    /// 验证 Token
    /// </summary>
    /// <param name="token">JWT Token 字符串</param>
    /// <param name="options">JWT 配置选项</param>
    /// <returns>验证成功返回 ClaimsPrincipal，失败返回 null</returns>
    public static ClaimsPrincipal? ValidateToken(string token, JwtOptions options)
    {
        var result = ValidateTokenWithResult(token, options);

        return result.IsValid ? result.Principal : null;
    }

    /// <summary>
    /// 验证 Token 并返回详细结果
    /// </summary>
    /// <param name="token">JWT Token 字符串</param>
    /// <param name="options">JWT 配置选项</param>
    /// <returns>包含 Principal 和过期时间的验证结果</returns>
    public static TokenValidationResult ValidateTokenWithResult(string token, JwtOptions options)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return TokenValidationResult.Fail("TOKEN_EMPTY", "Token 为空");
        }

        // Checked after the empty-token test, so an empty token returns a failure even when
        // options are null.
        ArgumentNullException.ThrowIfNull(options);

        try
        {
            // 创建验证参数
            var validationParameters = CreateValidationParameters(options);

            var handler = new JwtSecurityTokenHandler();

            // Throws on any failure; the catch blocks below map specific exception types to error
            // codes, so more specific types must stay above the general one.
            var principal = handler.ValidateToken(token, validationParameters, out var validatedToken);

            return TokenValidationResult.Success(principal, validatedToken, validatedToken.ValidTo);
        }
        catch (SecurityTokenExpiredException ex)
        {
            // Expiry is logged at debug level because it is routine; the other failures are
            // warnings.
            Logger.Debug("Token 已过期: {Message}", ex.Message);

            return TokenValidationResult.Fail("TOKEN_EXPIRED", ex.Message);
        }
        catch (SecurityTokenInvalidSignatureException ex)
        {
            Logger.Warning("Token 签名无效: {Message}", ex.Message);

            return TokenValidationResult.Fail("INVALID_SIGNATURE", ex.Message);
        }
        catch (SecurityTokenInvalidIssuerException ex)
        {
            Logger.Warning("Token 颁发者无效: {Message}", ex.Message);

            return TokenValidationResult.Fail("INVALID_ISSUER", ex.Message);
        }
        catch (SecurityTokenInvalidAudienceException ex)
        {
            Logger.Warning("Token 受众无效: {Message}", ex.Message);

            return TokenValidationResult.Fail("INVALID_AUDIENCE", ex.Message);
        }
        catch (Exception ex)
        {
            Logger.Warning("Token 验证失败: {Error}", ex.Message);

            return TokenValidationResult.Fail("VALIDATION_FAILED", ex.Message);
        }
    }

    /// <summary>
    /// 创建 Token 验证参数
    /// </summary>
    /// <param name="options">JWT 配置选项</param>
    /// <returns>验证参数</returns>
    /// <exception cref="ArgumentNullException"><paramref name="options"/> 为 <see langword="null"/></exception>
    public static TokenValidationParameters CreateValidationParameters(JwtOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return new TokenValidationParameters
        {
            ValidateIssuer = options.ValidateIssuer,
            ValidIssuer = options.Issuer,
            ValidateAudience = options.ValidateAudience,
            ValidAudience = options.Audience,
            ValidateLifetime = options.ValidateLifetime,
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = TokenHelperBase.CreateValidationKey(options),
            ClockSkew = TimeSpan.FromSeconds(options.ClockSkewSeconds)
        };
    }
}

/// <summary>
/// Token 验证结果
/// </summary>
public class TokenValidationResult
{
    /// <summary>
    /// 是否有效
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// 错误代码
    /// </summary>
    /// <remarks>
    /// 可能的值：<c>TOKEN_EMPTY</c>、<c>TOKEN_EXPIRED</c>、<c>INVALID_SIGNATURE</c>、
    /// <c>INVALID_ISSUER</c>、<c>INVALID_AUDIENCE</c>、<c>VALIDATION_FAILED</c>
    /// </remarks>
    public string? Error { get; init; }

    /// <summary>
    /// 错误信息
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// ClaimsPrincipal（包含用户身份信息）
    /// </summary>
    public ClaimsPrincipal? Principal { get; init; }

    /// <summary>
    /// 已验证的 Token 对象
    /// </summary>
    public SecurityToken? ValidatedToken { get; init; }

    /// <summary>
    /// Token 过期时间
    /// </summary>
    public DateTime ExpiresAt { get; init; }

    /// <summary>
    /// 创建成功结果
    /// </summary>
    /// <param name="principal">Claims 主体</param>
    /// <param name="validatedToken">已验证的 Token</param>
    /// <param name="expiresAt">Token 过期时间</param>
    /// <returns>成功结果</returns>
    public static TokenValidationResult Success(ClaimsPrincipal principal, SecurityToken validatedToken,
        DateTime expiresAt)
    {
        return new TokenValidationResult
        {
            IsValid = true,
            Principal = principal,
            ValidatedToken = validatedToken,
            ExpiresAt = expiresAt
        };
    }

    /// <summary>
    /// 创建失败结果
    /// </summary>
    /// <param name="error">错误代码</param>
    /// <param name="message">错误信息</param>
    /// <returns>失败结果</returns>
    public static TokenValidationResult Fail(string error, string? message = null)
    {
        return new TokenValidationResult { IsValid = false, Error = error, Message = message };
    }
}

/// <summary>
/// 刷新 Token 结果（Refresh Token）
/// </summary>
public class RefreshTokenResult
{
    /// <summary>
    /// Token 字符串
    /// </summary>
    public string Token { get; init; } = string.Empty;

    /// <summary>
    /// Token 唯一标识（jti）
    /// </summary>
    public string TokenId { get; init; } = string.Empty;

    /// <summary>
    /// 用户 ID
    /// </summary>
    public string UserId { get; init; } = string.Empty;

    /// <summary>
    /// Token 过期时间
    /// </summary>
    public DateTime ExpiresAt { get; init; }
}
