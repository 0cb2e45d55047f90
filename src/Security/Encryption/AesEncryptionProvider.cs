/*
 * Exposes AES string and byte encryption with an optional per-call key on top of
 * AesEncryptionCore. The configured key is turned into a core once, at construction; a non-empty
 * per-call key builds a fresh core with the same mode, padding and legacy settings. Key strings
 * are Base64-decoded or SHA-256 hashed, depending on IsBase64Key. Failures other than
 * EncryptionException are logged and wrapped in EncryptionException, except that byte decryption
 * also lets ArgumentException through.
 */
using System.Security.Cryptography;
using System.Text;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;

namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// AES 加密提供者
/// 封装 AES 加密和解密功能，提供类型安全的方法
/// </summary>
public class AesEncryptionProvider
{
    private readonly AesEncryptionOptions _options;
    private readonly AesEncryptionCore _core;

    /// <summary>
    /// 创建 AES 加密提供者
    /// </summary>
    /// <param name="options">加密配置</param>
    public AesEncryptionProvider(AesEncryptionOptions? options = null)
    {
        // A null options object gives defaults with no key, so CreateCore throws
        // EncryptionException and construction fails.
        _options = options ?? new AesEncryptionOptions();
        _core = CreateCore(_options);
    }

    private static AesEncryptionCore CreateCore(AesEncryptionOptions options)
    {
        var keyBytes = ProcessKey(options.Key, options.IsBase64Key);
        return new AesEncryptionCore(
            keyBytes,
            options.Mode,
            options.Padding,
            legacyIv: options.IV,
            enableLegacyDecryption: options.EnableLegacyDecryption);
    }

    /// <summary>
    /// 加密字符串
    /// </summary>
    /// <param name="plainText">明文</param>
    /// <param name="key">加密密钥（可选，默认使用配置中的密钥）</param>
    /// <returns>Base64 编码的密文</returns>
    public string Encrypt(string plainText, string? key = null)
    {
        Ensure.NotNull(plainText);

        try
        {
            var core = GetCoreForKey(key);
            // Encryption always writes the new format, whatever the legacy settings are.
            return core.EncryptString(plainText);
        }
        catch (EncryptionException)
        {
            // Rethrown unchanged so that configuration errors are not wrapped and logged a second
            // time.
            throw;
        }
        catch (Exception ex)
        {
            Log.Error("[Security] AES 加密失败: {Message}", ex.Message);
            throw new EncryptionException("AES 加密失败", ex);
        }
    }

    /// <summary>
    /// 加密字节
    /// </summary>
    /// <param name="plainBytes">明文字节</param>
    /// <param name="key">加密密钥（可选，默认使用配置中的密钥）</param>
    /// <returns>加密后的字节</returns>
    public byte[] Encrypt(byte[] plainBytes, string? key = null)
    {
        Ensure.NotNull(plainBytes);

        try
        {
            var core = GetCoreForKey(key);
            return core.Encrypt(plainBytes);
        }
        catch (EncryptionException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Error("[Security] AES 加密失败: {Message}", ex.Message);
            throw new EncryptionException("AES 加密失败", ex);
        }
    }

    /// <summary>
    /// 解密字符串
    /// </summary>
    /// <param name="cipherText">Base64 编码的密文</param>
    /// <param name="key">解密密钥（可选，默认使用配置中的密钥）</param>
    /// <returns>明文</returns>
    public string Decrypt(string cipherText, string? key = null)
    {
        Ensure.NotNull(cipherText);

        try
        {
            var core = GetCoreForKey(key);
            // The string path honors EnableLegacyDecryption through DecryptString; the byte path
            // below always uses strict Decrypt.
            return core.DecryptString(cipherText);
        }
        catch (EncryptionException)
        {
            throw;
        }
        catch (FormatException ex)
        {
            // Invalid Base64 gets its own message; the offending text is not logged.
            Log.Error("[Security] AES 解密失败: 密文不是有效的 Base64 格式");
            throw new EncryptionException("密文不是有效的 Base64 格式", ex);
        }
        catch (Exception ex)
        {
            Log.Error("[Security] AES 解密失败: {Message}", ex.Message);
            throw new EncryptionException("AES 解密失败", ex);
        }
    }

    /// <summary>
    /// 解密字节
    /// </summary>
    /// <param name="cipherBytes">加密的字节</param>
    /// <param name="key">解密密钥（可选，默认使用配置中的密钥）</param>
    /// <returns>明文字节</returns>
    public byte[] Decrypt(byte[] cipherBytes, string? key = null)
    {
        Ensure.NotNull(cipherBytes);

        try
        {
            var core = GetCoreForKey(key);
            return core.Decrypt(cipherBytes);
        }
        catch (EncryptionException)
        {
            throw;
        }
        catch (ArgumentException)
        {
            // Input shorter than 48 bytes surfaces as ArgumentException, not EncryptionException.
            throw;
        }
        catch (Exception ex)
        {
            Log.Error("[Security] AES 解密失败: {Message}", ex.Message);
            throw new EncryptionException("AES 解密失败", ex);
        }
    }

    private AesEncryptionCore GetCoreForKey(string? key)
    {
        // Null and empty both select the shared core built from configuration.
        if (string.IsNullOrEmpty(key))
        {
            return _core;
        }

        // A per-call key is read with the same IsBase64Key rule as the configured key. A new core,
        // with a newly derived HMAC key, is built on every such call.
        var keyBytes = ProcessKey(key, _options.IsBase64Key);
        return new AesEncryptionCore(
            keyBytes,
            _options.Mode,
            _options.Padding,
            legacyIv: _options.IV,
            enableLegacyDecryption: _options.EnableLegacyDecryption);
    }

    private static byte[] ProcessKey(string? key, bool isBase64Key)
    {
        if (string.IsNullOrEmpty(key))
        {
            throw new EncryptionException("必须提供加密密钥。请通过配置或参数设置 Key。");
        }

        try
        {
            if (isBase64Key)
            {
                // The decoded length is not checked here. A result that is not 32 bytes fails in
                // the AesEncryptionCore constructor with ArgumentException.
                return Convert.FromBase64String(key);
            }
            else
            {
                // 字符串密钥经 SHA256 哈希为 32 字节（不推荐，但为了兼容性允许）
                var keyBytes = Encoding.UTF8.GetBytes(key);
                using var sha256 = SHA256.Create();
                // Always 32 bytes, so any non-empty string passes the core's key-length check.
                return sha256.ComputeHash(keyBytes);
            }
        }
        catch (FormatException ex)
        {
            // Only Base64 errors are mapped here; other failures propagate as thrown.
            throw new EncryptionException("密钥不是有效的 Base64 格式", ex);
        }
    }

    /// <summary>
    /// 生成随机 256 位密钥
    /// </summary>
    public static string GenerateKey() => AesEncryptionCore.GenerateKey();
}
