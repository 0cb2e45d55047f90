namespace SyleZo.Core.Configuration;

/// <summary>
/// 配置加密器接口（Gateway 使用，用于加密管理界面）
/// </summary>
public interface IConfigurationEncryptor
{
    /// <summary>
    /// 加密明文
    /// </summary>
    string Encrypt(string plainText);

    /// <summary>
    /// 解密密文
    /// </summary>
    string Decrypt(string cipherText);
}
