using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using SyleZo.Core.Logging;
using Microsoft.IdentityModel.Tokens;

namespace SyleZo.Core.Auth;

/// <summary>
/// Token 辅助类
/// </summary>
internal static class TokenHelperBase
{
	private static readonly ILogger Logger = global::SyleZo.Core.Logging.Log.ForContext("TokenHelperBase");

	/// <summary>
	/// 创建签名凭证（根据签名算法）
	/// </summary>
	/// <param name="options">JWT 配置选项</param>
	/// <returns>签名凭证</returns>
	/// <exception cref="ArgumentException">不支持的签名算法</exception>
	public static SigningCredentials CreateSigningCredentials(JwtOptions options) =>
		options.SigningAlgorithm switch
		{
			JwtSigningAlgorithm.HmacSha256 => CreateHmacSigningCredentials(options.SecretKey),
			JwtSigningAlgorithm.RS256 => CreateRsaSigningCredentials(options.RsaPrivateKey!, SecurityAlgorithms.RsaSha256),
			JwtSigningAlgorithm.RS384 => CreateRsaSigningCredentials(options.RsaPrivateKey!, SecurityAlgorithms.RsaSha384),
			JwtSigningAlgorithm.RS512 => CreateRsaSigningCredentials(options.RsaPrivateKey!, SecurityAlgorithms.RsaSha512),
			JwtSigningAlgorithm.ES256 => CreateEcdsaSigningCredentials(options.EcdsaPrivateKey!, SecurityAlgorithms.EcdsaSha256),
			JwtSigningAlgorithm.ES384 => CreateEcdsaSigningCredentials(options.EcdsaPrivateKey!, SecurityAlgorithms.EcdsaSha384),
			JwtSigningAlgorithm.ES512 => CreateEcdsaSigningCredentials(options.EcdsaPrivateKey!, SecurityAlgorithms.EcdsaSha512),
			_ => throw new ArgumentException($"不支持的签名算法: {options.SigningAlgorithm}")
		};

	/// <summary>
	/// 创建验证密钥（根据签名算法）
	/// </summary>
	/// <param name="options">JWT 配置选项</param>
	/// <returns>安全密钥</returns>
	/// <exception cref="ArgumentException">不支持的签名算法</exception>
	public static SecurityKey CreateValidationKey(JwtOptions options) =>
		options.SigningAlgorithm switch
		{
			JwtSigningAlgorithm.HmacSha256 => CreateSecurityKey(options.SecretKey),
			JwtSigningAlgorithm.RS256 or JwtSigningAlgorithm.RS384 or JwtSigningAlgorithm.RS512 => CreateRsaSecurityKey(options.RsaPublicKey!),
			JwtSigningAlgorithm.ES256 or JwtSigningAlgorithm.ES384 or JwtSigningAlgorithm.ES512 => CreateEcdsaSecurityKey(options.EcdsaPublicKey!),
			_ => throw new ArgumentException($"不支持的签名算法: {options.SigningAlgorithm}")
		};

	/// <summary>
	/// 获取 TokenValidationParameters 中使用的签名算法名称
	/// </summary>
	/// <param name="algorithm">签名算法枚举</param>
	/// <returns>算法名称（JWT 标准短名称）</returns>
	public static string GetSecurityAlgorithm(JwtSigningAlgorithm algorithm) =>
		algorithm switch
		{
			JwtSigningAlgorithm.HmacSha256 => "HS256",
		JwtSigningAlgorithm.RS256 => "RS256",
		JwtSigningAlgorithm.RS384 => "RS384",
		JwtSigningAlgorithm.RS512 => "RS512",
		JwtSigningAlgorithm.ES256 => "ES256",
		JwtSigningAlgorithm.ES384 => "ES384",
		JwtSigningAlgorithm.ES512 => "ES512",
		_ => throw new ArgumentException($"不支持的签名算法: {algorithm}")
		};

	/// <summary>
	/// 创建 HMAC 签名凭证
	/// </summary>
	private static SigningCredentials CreateHmacSigningCredentials(string secretKey)
	{
		// HMAC signing goes through CreateSecurityKey, so signing and validation keys share the
		// same whitespace and 32-byte checks.
		var key = CreateSecurityKey(secretKey);
		return new SigningCredentials(key, SecurityAlgorithms.HmacSha256);
	}

	/// <summary>
	/// 创建 RSA 签名凭证
	/// </summary>
	private static SigningCredentials CreateRsaSigningCredentials(string privateKeyPem, string algorithm)
	{
		// The RSA instance is not disposed because RsaSecurityKey keeps using it for every
		// signature made with these credentials.
		var rsa = RSA.Create();
		rsa.ImportFromPem(privateKeyPem.AsSpan());
		var key = new RsaSecurityKey(rsa);
		return new SigningCredentials(key, algorithm);
	}

	/// <summary>
	/// 创建 ECDSA 签名凭证
	/// </summary>
	private static SigningCredentials CreateEcdsaSigningCredentials(string privateKeyPem, string algorithm)
	{
		// ECDsaSecurityKey holds this instance, so it stays undisposed for the same reason.
		var ecdsa = ECDsa.Create();
		ecdsa.ImportFromPem(privateKeyPem.AsSpan());
		var key = new ECDsaSecurityKey(ecdsa);
		return new SigningCredentials(key, algorithm);
	}

	/// <summary>
	/// 创建 RSA 安全密钥（验证时使用公钥）
	/// </summary>
	private static SecurityKey CreateRsaSecurityKey(string publicKeyPem)
	{
		var rsa = RSA.Create();
		rsa.ImportFromPem(publicKeyPem.AsSpan());
		return new RsaSecurityKey(rsa);
	}

	/// <summary>
	/// 创建 ECDSA 安全密钥（验证时使用公钥）
	/// </summary>
	private static SecurityKey CreateEcdsaSecurityKey(string publicKeyPem)
	{
		var ecdsa = ECDsa.Create();
		ecdsa.ImportFromPem(publicKeyPem.AsSpan());
		return new ECDsaSecurityKey(ecdsa);
	}

	/// <summary>
	/// 创建安全密钥（HMAC-SHA256 使用）
	/// </summary>
	/// <param name="secretKey">密钥字符串（UTF-8 编码，至少 32 字节）</param>
	/// <returns>对称加密密钥</returns>
	/// <exception cref="ArgumentException">密钥长度不足 32 字节时抛出</exception>
	public static SymmetricSecurityKey CreateSecurityKey(string secretKey)
	{
		// Whitespace-only keys are rejected here; otherwise the spaces would count toward the
		// 32-byte minimum.
		ArgumentException.ThrowIfNullOrWhiteSpace(secretKey);

		// HMAC-SHA256 要求至少 256 位（32 字节）密钥以确保 NIST 合规
		var keyBytes = Encoding.UTF8.GetBytes(secretKey);
		// Length is measured in UTF-8 bytes, not characters: 32 ASCII characters give 32 bytes,
		// while 11 three-byte CJK characters give 33 and pass.
		if (keyBytes.Length < 32)
		{
			throw new ArgumentException(
				$"HMAC-SHA256 要求密钥长度至少 32 字节，当前: {keyBytes.Length} 字节",
				nameof(secretKey));
		}

		// The exact UTF-8 bytes become the key, so trimming or re-encoding the setting changes the
		// key, and tokens signed before no longer verify.
		return new SymmetricSecurityKey(keyBytes);
	}

	/// <summary>
	/// 从 Token 中读取 JwtSecurityToken（公开方法，避免重复解析）
	/// </summary>
	/// <param name="token">JWT Token</param>
	/// <returns>JwtSecurityToken 实例，解析失败返回 null</returns>
	public static System.IdentityModel.Tokens.Jwt.JwtSecurityToken? ReadToken(string token)
	{
		if (string.IsNullOrWhiteSpace(token))
			return null;

		// Only ArgumentException and FormatException are turned into null; any other exception
		// from the handler reaches the caller.
		try
		{
			var handler = new JwtSecurityTokenHandler();
			// 先验证 Token 是否可读（防止异常数据浪费性能）
			if (!handler.CanReadToken(token))
				return null;

			// Decoding only: signature, lifetime, issuer and audience are not checked, so the
			// claims are whatever the sender put in them.
			return handler.ReadJwtToken(token);
		}
		catch (ArgumentException ex)
		{
			// Token 格式无效（如长度不足、包含非法字符）
			Logger.Debug("Token 格式无效: {Message}", ex.Message);
			return null;
		}
		catch (FormatException ex)
		{
			// Base64 解码失败
			Logger.Debug("Token Base64 解码失败: {Message}", ex.Message);
			return null;
		}
	}

	/// <summary>
	/// 从 Authorization 请求头中提取 Bearer Token
	/// </summary>
	/// <param name="authorizationHeader">Authorization 请求头值</param>
	/// <returns>Token 字符串，无效时返回 null</returns>
	public static string? ExtractTokenFromHeader(string? authorizationHeader)
	{
		if (string.IsNullOrEmpty(authorizationHeader))
			return null;

		// The space is part of the prefix, so a bare "Bearer" or "Bearer" followed by a tab
		// returns null; 7 is the length of "Bearer ".
		if (!authorizationHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
			return null;

		// Trim can leave an empty string: "Bearer   " returns "", not null.
		return authorizationHeader.Substring(7).Trim();
	}

	/// <summary>
	/// 从 X-App-Token 请求头中提取 App Token
	/// </summary>
	/// <param name="appTokenHeader">X-App-Token 请求头值</param>
	/// <returns>App Token 字符串，无效时返回 null</returns>
	/// <remarks>
	/// 支持两种格式：
	/// 1. 完整格式：直接返回 Token 值
	/// 2. Bearer 格式：去除 "Bearer " 前缀后返回 Token 值
	/// </remarks>
	public static string? ExtractAppTokenFromHeader(string? appTokenHeader)
	{
		if (string.IsNullOrEmpty(appTokenHeader))
			return null;

		// 支持 Bearer 格式（可选）
		if (appTokenHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
		{
			// The prefix match ignores case, so "bearer x" yields "x"; a whitespace-only header
			// yields "" rather than null.
			return appTokenHeader.Substring(7).Trim();
		}

		// 完整格式：直接返回 Token 值
		return appTokenHeader.Trim();
	}

	/// <summary>
	/// 计算 Token 的剩余有效期（秒）
	/// </summary>
	public static int GetRemainingSeconds(System.IdentityModel.Tokens.Jwt.JwtSecurityToken? jwtToken)
	{
		if (jwtToken is null)
			return 0;

		// The cast truncates: 1.9 seconds left gives 1 and 0.9 gives 0, so IsExpired turns true up
		// to a second early. Without an exp claim ValidTo is DateTime.MinValue, which counts as
		// expired.
		var remaining = (int)(jwtToken.ValidTo - DateTime.UtcNow).TotalSeconds;
		return Math.Max(0, remaining);
	}

	/// <summary>
	/// 检查 Token 是否已过期
	/// </summary>
	public static bool IsExpired(System.IdentityModel.Tokens.Jwt.JwtSecurityToken? jwtToken)
	{
		return GetRemainingSeconds(jwtToken) <= 0;
	}
}
