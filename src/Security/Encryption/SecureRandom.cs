using System.Security.Cryptography;

namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// 安全随机数生成器
/// </summary>
/// <remarks>
/// 提供安全的随机数和随机字符串生成功能。
/// </remarks>
public static class SecureRandom
{
	private const string DefaultCharset = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
	/// <summary>
	/// This set has 64 characters, so each character carries exactly 6 bits of randomness.
	/// </summary>
	private const string UrlSafeCharset = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_-";
	private const string DigitCharset = "0123456789";

	/// <summary>
	/// 生成随机字符串
	/// </summary>
	/// <param name="length">字符串长度（默认 32）</param>
	/// <param name="charset">字符集（默认大小写字母 + 数字）</param>
	/// <returns>随机字符串</returns>
	public static string GenerateString(int length = 32, string? charset = null)
	{
		if (length < 1)
			throw new ArgumentOutOfRangeException(nameof(length), "长度必须大于 0");

		// An empty charset makes GetInt32(0) throw. A charset with repeated characters makes those
		// characters more likely.
		charset ??= DefaultCharset;

		var result = new char[length];
		for (var i = 0; i < length; i++)
			result[i] = charset[RandomNumberGenerator.GetInt32(charset.Length)];

		return new string(result);
	}

	/// <summary>
	/// 生成安全随机字节数组
	/// </summary>
	/// <param name="length">字节数组长度</param>
	/// <returns>随机字节数组</returns>
	public static byte[] GenerateBytes(int length)
	{
		if (length < 1)
			throw new ArgumentOutOfRangeException(nameof(length), "长度必须大于 0");

		return RandomNumberGenerator.GetBytes(length);
	}

	/// <summary>
	/// 生成 API Key
	/// </summary>
	/// <param name="length">Key 长度（默认 32）</param>
	/// <returns>API Key</returns>
	public static string GenerateApiKey(int length = 32)
	{
		if (length < 16)
			throw new ArgumentOutOfRangeException(nameof(length), "API Key 长度至少 16 个字符");

		return GenerateString(length, UrlSafeCharset);
	}

	/// <summary>
	/// 生成数字验证码
	/// </summary>
	/// <param name="length">验证码长度（默认 6）</param>
	/// <returns>验证码</returns>
	public static string GenerateCode(int length = 6)
	{
		// The upper limit of 20 keeps the code to at most 20 digits.
		if (length < 1 || length > 20)
			throw new ArgumentOutOfRangeException(nameof(length), "验证码长度必须在 1-20 之间");

		return GenerateString(length, DigitCharset);
	}

	/// <summary>
	/// 生成安全令牌
	/// </summary>
	/// <param name="length">令牌长度（默认 32）</param>
	/// <returns>安全令牌</returns>
	public static string GenerateToken(int length = 32)
	{
		if (length < 16)
			throw new ArgumentOutOfRangeException(nameof(length), "令牌长度至少 16 个字符");

		return GenerateString(length, UrlSafeCharset);
	}

	/// <summary>
	/// 生成安全 Base64
	/// </summary>
	/// <param name="byteLength">原始字节长度（默认 32）</param>
	/// <returns>Base64 字符串</returns>
	public static string GenerateBase64(int byteLength = 32)
	{
		if (byteLength < 1)
			throw new ArgumentOutOfRangeException(nameof(byteLength), "字节长度必须大于 0");

		var bytes = RandomNumberGenerator.GetBytes(byteLength);
		return Convert.ToBase64String(bytes);
	}

	/// <summary>
	/// 生成 URL 安全的 Base64 字符串
	/// </summary>
	/// <param name="byteLength">原始字节长度（默认 32）</param>
	/// <returns>URL 安全的 Base64 字符串</returns>
	public static string GenerateUrlSafeBase64(int byteLength = 32)
	{
		if (byteLength < 1)
			throw new ArgumentOutOfRangeException(nameof(byteLength), "字节长度必须大于 0");

		var bytes = RandomNumberGenerator.GetBytes(byteLength);
		var base64 = Convert.ToBase64String(bytes);

		// 转换为 URL 安全格式
		return base64
			.TrimEnd('=')
			.Replace('+', '-')
			.Replace('/', '_');
	}

	/// <summary>
	/// 生成十六进制随机字符串
	/// </summary>
	/// <param name="byteLength">原始字节长度（默认 16）</param>
	/// <returns>小写十六进制字符串</returns>
	public static string GenerateHex(int byteLength = 16)
	{
		if (byteLength < 1)
			throw new ArgumentOutOfRangeException(nameof(byteLength), "字节长度必须大于 0");

		var bytes = RandomNumberGenerator.GetBytes(byteLength);
		// Each byte becomes two characters, so the default 16 bytes give 32 hex characters.
		return Convert.ToHexString(bytes).ToLowerInvariant();
	}

	/// <summary>
	/// 生成随机整数范围
	/// </summary>
	/// <param name="min">最小值（包含）</param>
	/// <param name="max">最大值（包含）</param>
	/// <returns>随机整数</returns>
	/// <remarks>
	/// 当 max = int.MaxValue 时，使用 64 位随机数和 ulong 范围计算，避免 (max + 1) 溢出。
	/// </remarks>
	public static int GenerateInt(int min, int max)
	{
		if (max < min)
			throw new ArgumentOutOfRangeException(nameof(max), "最大值不能小于最小值");
		if (min == max)
			return min;

		if (max == int.MaxValue)
		{
			// 特殊处理 max = int.MaxValue 的情况，避免 (max + 1) 溢出
			Span<byte> bytes = stackalloc byte[8];
			RandomNumberGenerator.Fill(bytes);
			var random = BitConverter.ToUInt64(bytes);
			// For example min = 0 gives range 2^31, and min = int.MinValue gives 2^32. Both fit in
			// ulong without overflow.
			var range = (ulong)max - (ulong)min + 1UL;
			// random % range is below range, so min plus it is at most int.MaxValue and the cast
			// to int cannot overflow.
			return (int)(min + (long)(random % range));
		}

		// GetInt32 excludes the upper bound, so max + 1 makes max itself reachable. Here max <
		// int.MaxValue, so max + 1 cannot overflow.
		return RandomNumberGenerator.GetInt32(min, max + 1);
	}
}
