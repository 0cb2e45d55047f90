using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.Extensions.Logging;
using SyleZo.Core.Logging;
using Microsoft.IdentityModel.Tokens;
using SyleZo.Core.IdGenerator;
using SyleZo.Core.Security.Encryption;

namespace SyleZo.Core.Auth;

/// <summary>
/// JWT Token 生成器
/// </summary>
internal sealed class JwtGenerator : IJwtGenerator
{
	private readonly ILogger _logger;

	/// <summary>
	/// 初始化 JWT 生成器
	/// </summary>
	public JwtGenerator()
	{
		_logger = global::SyleZo.Core.Logging.Log.ForContext(typeof(JwtGenerator));
	}

	/// <summary>
	/// 生成 Token（简化版）
	/// </summary>
	/// <param name="userId">用户 ID</param>
	/// <param name="options">JWT 配置选项</param>
	/// <param name="additionalClaims">额外的声明（可选）</param>
	/// <returns>JWT Token 字符串</returns>
	/// <remarks>
	/// 用于系统内部服务间通信或简化场景
	/// </remarks>
	public string GenerateAccessToken(
		string userId,
		JwtOptions options,
		IEnumerable<Claim>? additionalClaims = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(userId);
		ArgumentNullException.ThrowIfNull(options);

		// ClaimTypes constants are long URIs; a JwtSecurityToken built from a claim list writes
		// them into the payload as they are, not as short names such as sub.
		var claims = new List<Claim>
		{
			new(ClaimTypes.NameIdentifier, userId),
			// jti 使用 IdHelper 统一生成的 GUID
			new(JwtRegisteredClaimNames.Jti, IdHelper.NewGuid().ToString()),
			new(JwtRegisteredClaimNames.Iat, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
		};

		if (additionalClaims is not null)
		{
			// Extra claims are appended, not merged: a second claim of an existing type, such as
			// jti, becomes a JSON array in the payload.
			claims.AddRange(additionalClaims);
		}

		return GenerateToken(claims, TimeSpan.FromSeconds(options.AccessTokenLifetimeSeconds), options);
	}

	/// <summary>
	/// 生成完整 Access Token（包含业务声明）
	/// </summary>
	/// <param name="userId">用户 ID</param>
	/// <param name="userName">用户名</param>
	/// <param name="options">JWT 配置选项</param>
	/// <param name="tenantId">租户 ID（可选）</param>
	/// <param name="roles">角色列表（可选）</param>
	/// <param name="permissions">权限列表（可选）</param>
	/// <returns>JWT Token 字符串</returns>
	/// <remarks>
	/// 用于用户认证场景，包含完整的业务身份信息
	/// 使用标准 Claims 和自定义 Claims 组合
	/// </remarks>
	public string GenerateAccessToken(
		string userId,
		string userName,
		JwtOptions options,
		string? tenantId = null,
		IEnumerable<string>? roles = null,
		IEnumerable<string>? permissions = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(userId);
		ArgumentException.ThrowIfNullOrWhiteSpace(userName);
		ArgumentNullException.ThrowIfNull(options);

		var claims = new List<Claim>
		{
			new(ClaimTypes.NameIdentifier, userId),
			new(ClaimTypes.Name, userName),
			// jti 使用 IdHelper 统一生成的 GUID
			new(JwtRegisteredClaimNames.Jti, IdHelper.NewGuid().ToString()),
			new(JwtRegisteredClaimNames.Iat, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
		};

		// 添加租户信息（如果提供）
		if (!string.IsNullOrEmpty(tenantId))
		{
			// A null or empty tenant is omitted; a whitespace-only value is still written.
			claims.Add(new Claim("etur:tenant_id", tenantId));
		}

		// 添加角色信息
		if (roles is not null)
		{
			foreach (var role in roles)
			{
				// Each role goes in twice, under the standard ClaimTypes.Role and under etur:role;
				// several roles serialize as arrays.
				claims.Add(new Claim(ClaimTypes.Role, role));
				claims.Add(new Claim("etur:role", role));
			}
		}

		// 添加权限信息
		if (permissions is not null)
		{
			foreach (var permission in permissions)
			{
				claims.Add(new Claim("etur:permission", permission));
			}
		}

		return GenerateToken(claims, TimeSpan.FromSeconds(options.AccessTokenLifetimeSeconds), options);
	}

	/// <summary>
	/// 生成刷新令牌（返回包含 Token、TokenId 和过期时间的完整信息）
	/// </summary>
	/// <param name="userId">用户 ID</param>
	/// <param name="options">JWT 配置选项</param>
	/// <returns>刷新令牌结果，包含 Token 字符串、TokenId 和过期时间</returns>
	/// <remarks>
	/// 刷新令牌不包含任何声明，仅用于令牌刷新操作
	/// TokenId 是一个唯一标识符，用于刷新令牌轮换
	///
	/// 使用场景：
	/// 1. 用户登录成功后，同时生成访问令牌和刷新令牌，存储刷新令牌的 TokenId
	/// 2. 刷新访问令牌时，验证刷新令牌的 TokenId 是否与存储的一致
	/// 3. 生成新的访问令牌和新的刷新令牌，更新存储的 TokenId（令牌轮换）
	/// </remarks>
	public RefreshTokenResult GenerateRefreshToken(string userId, JwtOptions options)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(userId);
		ArgumentNullException.ThrowIfNull(options);

		// 生成唯一的 TokenId（使用 IdHelper 统一标识符格式）
		var tokenId = IdHelper.NewGuid().ToString();

		// 使用安全随机数生成刷新令牌
		var token = SecureRandom.GenerateBase64(64);

		// 计算过期时间
		var expiresAt = DateTime.UtcNow.AddSeconds(options.RefreshTokenLifetimeSeconds);

		// ExpiresAt is only computed here; nothing in this method stores the token or its id. With
		// RefreshTokenLifetimeSeconds = 604800 it lands seven days after now.
		return new RefreshTokenResult
		{
			Token = token,
			TokenId = tokenId,
			UserId = userId,
			ExpiresAt = expiresAt
		};
	}

	/// <summary>
	/// 生成 JWT Token（核心方法）
	/// </summary>
	/// <param name="claims">Token 声明</param>
	/// <param name="expiration">过期时间</param>
	/// <param name="options">JWT 配置选项</param>
	/// <returns>JWT Token 字符串</returns>
	/// <exception cref="ArgumentException">不支持的签名算法或密钥无效</exception>
	private string GenerateToken(
		IEnumerable<Claim> claims,
		TimeSpan expiration,
		JwtOptions options)
	{
		// 使用 TokenHelperBase 创建签名凭证
		var credentials = TokenHelperBase.CreateSigningCredentials(options);

		// nbf and exp read the clock separately; with AccessTokenLifetimeSeconds = 900, exp lands
		// about 900 seconds after nbf. A negative lifetime puts exp before nbf, which this
		// constructor rejects.
		// Every token built here is an access token; JwtParser.IsAccessToken reads this claim
		var token = new JwtSecurityToken(
			issuer: options.Issuer,
			audience: options.Audience,
			claims: claims.Append(new Claim(SyleZo.Core.Constants.ClaimConstants.TokenType, "access")),
			notBefore: DateTime.UtcNow,
			expires: DateTime.UtcNow.Add(expiration),
			signingCredentials: credentials);

		var tokenHandler = new JwtSecurityTokenHandler();
		var result = tokenHandler.WriteToken(token);

		_logger.Debug("Token 生成成功 | Algorithm: {Algorithm}",
			options.SigningAlgorithm);

		return result;
	}
}
