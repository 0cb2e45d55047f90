namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// 字段级加密提供者接口
/// </summary>
/// <remarks>
/// 提供字段级数据加密服务，实现为 <see cref="AesFieldEncryptor"/>。
/// 如需接入外部 KMS（如 AWS KMS、Vault），可编写新的实现类并替换当前的 DI 注册。
/// </remarks>
public interface IFieldEncryptor
{
    /// <summary>
    /// 加密字段值
    /// </summary>
    /// <param name="plainText">明文</param>
    /// <returns>Base64 编码的加密结果（前缀 AES: 标识）</returns>
    String Encrypt(String plainText);

    /// <summary>
    /// 解密字段值
    /// </summary>
    /// <param name="cipherText">密文（Base64 编码，带 AES: 前缀）</param>
    /// <returns>明文</returns>
    String Decrypt(String cipherText);

    /// <summary>
    /// 尝试解密字段值，如果解密失败则返回原始值
    /// </summary>
    /// <param name="cipherText">密文</param>
    /// <returns>解密后的明文，或原始值（解密失败时）</returns>
    String TryDecrypt(String cipherText);

    /// <summary>
    /// 检查字符串是否是加密格式
    /// </summary>
    /// <param name="value">待检查的字符串</param>
    /// <returns>是否为加密格式</returns>
    Boolean IsEncrypted(String value);
}
