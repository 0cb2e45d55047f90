using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// 哈希工具方法
/// </summary>
/// <remarks>
/// 提供哈希值相关的工具方法，如 Byte[] 到十六进制字符串转换。
/// </remarks>
public static class HashHelper
{
	/// <summary>
	/// 将字节数组转换为十六进制字符串"0123456789abcdef"格式
	/// </summary>
	/// <param name="bytes">字节数组</param>
	/// <returns>十六进制字符串</returns>
	public static string ConvertToHexString(byte[] bytes)
	{
		bytes.NotNull();

		// The output is lowercase. Signatures are compared byte for byte, so a signature supplied
		// in uppercase hex will not match.
		return Convert.ToHexString(bytes).ToLowerInvariant();
	}

	/// <summary>
	/// 将字节数组转换为十六进制字符串"0123456789abcdef"格式
	/// </summary>
	/// <param name="bytes">字节数组</param>
	/// <returns>十六进制字符串</returns>
	/// <remarks>
	/// 与 <see cref="ConvertToHexString" /> 等价。
	/// </remarks>
	public static string ToHexString(this byte[] bytes) => ConvertToHexString(bytes);

	/// <summary>
	/// 将十六进制字符串"0123456789abcdef"格式转换为字节数组
	/// </summary>
	/// <param name="hex">十六进制字符串</param>
	/// <returns>字节数组</returns>
	public static byte[] HexToBytes(string hex)
	{
		hex.NotNull();

		try
		{
			// Both upper- and lowercase input are accepted. Odd length or non-hex characters raise
			// FormatException, which is rethrown as ArgumentException.
			return Convert.FromHexString(hex);
		}
		catch (FormatException ex)
		{
			throw new ArgumentException("十六进制字符串包含无效字符", nameof(hex), ex);
		}
	}
}
