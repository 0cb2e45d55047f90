namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// 空字段加密实现
/// </summary>
/// <remarks>
/// 当字段加密服务被禁用时使用此实现，直接返回明文。
/// 不会对任何字段进行加密操作。
/// </remarks>
internal sealed class NullFieldEncryptor : IFieldEncryptor
{
	/// <summary>
	/// 不加密，直接返回明文
	/// </summary>
	/// <param name="plainText">明文</param>
	/// <returns>原样返回的明文</returns>
	public string? Encrypt(string? plainText) => plainText;

	/// <summary>
	/// 不解密，直接返回输入
	/// </summary>
	/// <param name="cipherText">密文</param>
	/// <returns>原样返回的输入</returns>
	public string? Decrypt(string? cipherText) => cipherText;

	/// <summary>
	/// 不解密，直接返回输入
	/// </summary>
	/// <param name="cipherText">密文</param>
	/// <returns>原样返回的输入</returns>
	public string? TryDecrypt(string? cipherText) => cipherText;

	/// <summary>
	/// 永远返回 false，表示不是加密格式
	/// </summary>
	/// <returns>始终为 false</returns>
	public bool IsEncrypted(string? value) => false;
}
