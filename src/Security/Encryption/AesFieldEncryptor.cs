/*
 * Encrypts single field values into strings of the form EncryptedPrefix + Base64 of the
 * AesEncryptionCore blob, using a Base64 key from FieldEncryptionOptions. Encrypt passes through
 * empty or already-prefixed values, so applying it twice does not double-encrypt. Decrypt requires
 * the prefix, and TryDecrypt turns every failure into the original value. Because detection checks
 * only the prefix, plain text that starts with the prefix is treated as ciphertext on both paths.
 */
using SyleZo.Core.Logging;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// AES 字段加密器实现
/// 使用 AES-256-CBC 加密
/// </summary>
internal sealed class AesFieldEncryptor : IFieldEncryptor
{
    private readonly FieldEncryptionOptions _options;
    private readonly AesEncryptionCore _core;

    public AesFieldEncryptor(IOptions<FieldEncryptionOptions> options)
    {
        _options = options.Value;

        // Fails at construction, so the first resolve of this encryptor throws when no key is
        // configured.
        if (string.IsNullOrEmpty(_options.Key))
        {
            throw new EncryptionException("加密密钥未配置。请通过配置设置 'FieldEncryption:Key'，值为32字节的Base64编码密钥。可使用 AesFieldEncryptor.GenerateKey() 生成。");
        }

        // Invalid Base64 throws FormatException unwrapped. A decoded length other than 32 throws
        // ArgumentException from the core.
        var keyBytes = Convert.FromBase64String(_options.Key);
        // Mode and padding take the core's defaults, CBC and PKCS7; FieldEncryptionOptions cannot
        // change them here.
        _core = new AesEncryptionCore(
            keyBytes,
            legacyIv: _options.LegacyIV,
            enableLegacyDecryption: _options.EnableLegacyDecryption);

        Log.Debug("[Security] 字段加密器已初始化");
    }

    /// <summary>
    /// 加密明文字符串
    /// </summary>
    /// <param name="plainText">明文</param>
    /// <returns>加密后的密文（包含前缀）</returns>
    public string Encrypt(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
            return plainText;

        // A value already carrying the prefix is returned as is, without checking that it decodes.
        if (IsEncrypted(plainText))
            return plainText; // 已加密

        try
        {
            var encryptedBytes = _core.Encrypt(System.Text.Encoding.UTF8.GetBytes(plainText));
            var base64 = Convert.ToBase64String(encryptedBytes);
            return _options.EncryptedPrefix + base64;
        }
        catch (Exception ex)
        {
            Log.Error("[Security] 字段加密失败: {Message}", ex.Message);
            throw new EncryptionException("字段加密失败", ex);
        }
    }

    /// <summary>
    /// 解密密文字符串
    /// </summary>
    /// <param name="cipherText">密文</param>
    /// <returns>明文</returns>
    /// <exception cref="EncryptionException">值未加密或格式无效时抛出</exception>
    public string Decrypt(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText))
            return cipherText;

        if (!IsEncrypted(cipherText))
            throw new EncryptionException("值未加密或格式无效，无法解密。");

        // Strips exactly the prefix length; the prefix check above guarantees it is present.
        var base64 = cipherText[_options.EncryptedPrefix.Length..];
        byte[] encryptedBytes;
        try
        {
            encryptedBytes = Convert.FromBase64String(base64);
        }
        catch (FormatException ex)
        {
            throw new EncryptionException("密文不是有效的 Base64 格式", ex);
        }

        try
        {
            // The legacy flag is passed explicitly from FieldEncryptionOptions rather than taken
            // from the core's stored setting.
            var decryptedBytes = _core.Decrypt(encryptedBytes, _options.EnableLegacyDecryption);
            return System.Text.Encoding.UTF8.GetString(decryptedBytes);
        }
        catch (EncryptionException)
        {
            // HMAC and legacy-IV failures keep their own messages instead of the generic one.
            throw;
        }
        catch (Exception ex)
        {
            Log.Error("[Security] 字段解密失败: {Message}", ex.Message);
            throw new EncryptionException("字段解密失败", ex);
        }
    }

    /// <summary>
    /// 尝试解密密文字符串（静默处理）
    /// </summary>
    public string TryDecrypt(string cipherText)
    {
        try
        {
            // Unprefixed values skip decryption entirely, and null or empty ones come back
            // unchanged.
            return IsEncrypted(cipherText) ? Decrypt(cipherText) : cipherText;
        }
        catch (Exception ex)
        {
            Log.Warning("[Security] 解密失败，返回原值: {Message}", ex.Message);
            // The caller cannot tell a failed decryption from a value that was never encrypted.
            return cipherText;
        }
    }

    /// <summary>
    /// 检查值是否是有效的加密值
    /// </summary>
    public bool IsEncrypted(string value) => AesEncryptionCore.IsEncrypted(value, _options.EncryptedPrefix);

    /// <summary>
    /// 生成随机 256 位密钥
    /// </summary>
    public static string GenerateKey() => AesEncryptionCore.GenerateKey();
}
