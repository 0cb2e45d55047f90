using SyleZo.Core.Configuration;
using System.Security.Cryptography;

namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// AES 加密配置
/// 配置节：AesEncryption
/// </summary>
public class AesEncryptionOptions : IConfigurableOptions
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "AesEncryption";

    /// <summary>
    /// 加密密钥
    /// 必须是 32 字节（256 位）的 Base64 编码字符串
    /// 生成方式：AesEncryptionProvider.GenerateKey()
    /// </summary>
    public string? Key { get; set; }

    /// <summary>
    /// 旧格式密文解密使用的固定初始化向量（IV）
    /// 必须是 16 字节（128 位）
    /// 新加密的数据始终使用随机 IV
    /// </summary>
    public byte[]? IV { get; set; }

    /// <summary>
    /// 密钥是否为 Base64 编码
    /// </summary>
    public bool IsBase64Key { get; set; } = false;

    /// <summary>
    /// 是否启用向后兼容解密（使用旧格式密文）
    /// </summary>
    public bool EnableLegacyDecryption { get; set; } = false;

    /// <summary>
    /// 加密模式
    /// </summary>
    public CipherMode Mode { get; set; } = CipherMode.CBC;

    /// <summary>
    /// 填充模式
    /// </summary>
    public PaddingMode Padding { get; set; } = PaddingMode.PKCS7;
}
