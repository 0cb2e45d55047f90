/*
 * Hashes passwords with BCrypt at a work factor checked once at construction, checks passwords
 * against stored hashes, and reports whether a stored hash's cost is below the configured one.
 * Hashing throws on failure; verification and the rehash check never throw.
 */
using SyleZo.Core.Logging;

namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// BCrypt 密码哈希器
/// </summary>
/// <remarks>
/// 使用 BCrypt 算法进行密码哈希，自动生成随机盐值。
/// </remarks>
internal sealed class BcryptPasswordHasher(int workFactor = BcryptPasswordHasher.DefaultWorkFactor) : IPasswordHasher
{
	/// <summary>
	/// 默认工作因子
	/// </summary>
	public const int DefaultWorkFactor = 12;

	/// <summary>
	/// Runs during construction, so a work factor outside 4–31 makes the constructor throw.
	/// </summary>
	private readonly int _workFactor = ValidateWorkFactor(workFactor);

	/// <inheritdoc />
	public string HashPassword(string password)
	{
		// Thrown outside the try, so empty input is not wrapped in EncryptionException.
		if (string.IsNullOrEmpty(password))
			throw new ArgumentException("密码不能为空", nameof(password));

		try
		{
			var hash = global::BCrypt.Net.BCrypt.HashPassword(password, _workFactor);

			Log.Debug("[Security] 密码已哈希");
			return hash;
		}
		catch (Exception ex)
		{
			Log.Error("[Security] 密码哈希失败: {Message}", ex.Message);
			throw new EncryptionException("密码哈希失败", ex);
		}
	}

	/// <inheritdoc />
	public bool VerifyPassword(string password, string hashedPassword)
	{
		// Empty input, an unparseable salt and any other exception all yield false.
		if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(hashedPassword))
			return false;

		try
		{
			var result = global::BCrypt.Net.BCrypt.Verify(password, hashedPassword, hashType: global::BCrypt.Net.HashType.SHA384);

			Log.Debug("[Security] 密码验证结果: {Result}", result ? "成功" : "失败");
			return result;
		}
		catch (global::BCrypt.Net.SaltParseException ex)
		{
			Log.Warning("[Security] 密码哈希格式无效: {Message}", ex.Message);
			return false;
		}
		catch (Exception ex)
		{
			Log.Error("[Security] 密码验证异常: {Message}", ex.Message);
			return false;
		}
	}

	/// <inheritdoc />
	public bool NeedsRehash(string hashedPassword)
	{
		if (string.IsNullOrEmpty(hashedPassword))
			return true;

		try
		{
			// BCrypt 哈希格式: $2a$12$xxxxx...
			// 提取当前工作因子并比较
			var parts = hashedPassword.Split('$');
			// For "$2a$12$..." the split gives "", "2a", "12", ..., so parts[2] is 12, and a
			// configured factor of 13 returns true; a missing or non-numeric segment also returns
			// true.
			if (parts.Length >= 3 && int.TryParse(parts[2], out var currentWorkFactor))
				return currentWorkFactor < _workFactor;

			return true;
		}
		catch (Exception ex)
		{
			Log.Warning("[Security] 检查密码重新哈希时异常: {Error}", ex.Message);
			return true;
		}
	}

	private static int ValidateWorkFactor(int workFactor)
	{
		if (workFactor < 4 || workFactor > 31)
			throw new ArgumentOutOfRangeException(nameof(workFactor), "工作因子必须在 4-31 范围内");

		Log.Debug("[Security] BCrypt 密码哈希器已初始化，工作因子: {WorkFactor}", workFactor);
		return workFactor;
	}
}
