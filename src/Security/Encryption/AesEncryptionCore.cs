/*
 * Encrypts and decrypts bytes and strings with AES under one 256-bit key, in the layout
 * [HMAC-SHA256 (32 B)][random IV (16 B)][ciphertext]. The HMAC covers the bytes "V2:" followed by
 * IV and ciphertext. It is keyed with a second key derived from the encryption key, and it is
 * checked in constant time before anything is decrypted. An optional legacy path reads
 * [HMAC][ciphertext] blobs that were signed without the prefix and decrypts them with a configured
 * fixed IV. That path runs only when legacy decryption is requested, a legacy IV is set, and the
 * new-format HMAC did not match. The string methods wrap the byte methods with UTF-8 and Base64,
 * and each call builds its own Aes and HMAC objects, so instances hold no state that changes after
 * construction.
 */
using System.Security.Cryptography;
using System.Text;

namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// AES 加密核心类，提供共享的加密/解密逻辑
/// </summary>
public sealed class AesEncryptionCore
{
    /// <summary>
    /// The caller's array is stored by reference, so later writes to that array change the key used
    /// by every following call.
    /// </summary>
    private readonly byte[] _key;
    /// <summary>
    /// Used for both the new and legacy HMAC checks, so the two formats share one authentication
    /// key.
    /// </summary>
    private readonly byte[] _hmacKey;
    private readonly CipherMode _mode;
    private readonly PaddingMode _padding;
    /// <summary>
    /// Read only by the legacy path. Its length is not checked here; assigning it to Aes.IV in
    /// DecryptWithIv is what enforces the 16-byte block size.
    /// </summary>
    private readonly byte[]? _legacyIv;
    /// <summary>
    /// Used only by the single-argument DecryptString. Decrypt(byte[]) ignores it, and the
    /// two-argument overloads take the flag from the caller.
    /// </summary>
    private readonly bool _enableLegacyDecryption;

    /// <summary>
    /// HMAC-SHA256 签名大小（32 字节）
    /// </summary>
    public const int HmacSize = 32;

    /// <summary>
    /// IV 大小（16 字节，128 位）
    /// </summary>
    public const int IvSize = 16;

    /// <summary>
    /// 创建 AES 加密核心实例
    /// </summary>
    /// <param name="key">32 字节密钥（256 位）</param>
    /// <param name="mode">加密模式，默认 CBC（不支持 ECB）</param>
    /// <param name="padding">填充模式，默认 PKCS7</param>
    /// <param name="legacyIv">旧格式固定 IV（用于向后兼容，长度必须是 16 字节）</param>
    /// <param name="enableLegacyDecryption">是否启用旧格式解密（向后兼容固定 IV）</param>
    public AesEncryptionCore(byte[] key, CipherMode mode = CipherMode.CBC, PaddingMode padding = PaddingMode.PKCS7, byte[]? legacyIv = null, bool enableLegacyDecryption = false)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Only 32-byte keys pass, so AES-256 is always used. A 16- or 24-byte key that Aes itself
        // would accept is rejected with ArgumentException.
        if (key.Length != 32)
        {
            throw new ArgumentException($"密钥必须是 32 字节（256 位），当前为 {key.Length} 字节", nameof(key));
        }
        // ECB is rejected with EncryptionException, not ArgumentException. Other modes pass this
        // check and are left for Aes to accept or reject on first use.
        if (mode == CipherMode.ECB)
        {
            throw new EncryptionException("ECB 模式不安全，禁止使用。请使用 CBC 或其他安全模式。");
        }
        _key = key;
        // Derived once here. The same encryption key always yields the same HMAC key, so blobs
        // written by one instance verify in another instance built from that key.
        _hmacKey = DeriveHmacKey(key);
        _mode = mode;
        _padding = padding;
        _legacyIv = legacyIv;
        _enableLegacyDecryption = enableLegacyDecryption;
    }

    /// <summary>
    /// 从 Base64 密钥创建加密核心实例
    /// </summary>
    public static AesEncryptionCore FromBase64Key(string base64Key, CipherMode mode = CipherMode.CBC, PaddingMode padding = PaddingMode.PKCS7)
    {
        // Invalid Base64 throws FormatException here. A decoded length other than 32 throws
        // ArgumentException from the constructor, and legacy decryption is always off for this
        // instance.
        var key = Convert.FromBase64String(base64Key);
        return new AesEncryptionCore(key, mode, padding, null, false);
    }

    /// <summary>
    /// 从密码创建加密核心实例
    /// </summary>
    /// <remarks>
    /// 使用 SHA256 哈希密码作为密钥（SHA256 自动生成 32 字节密钥）
    /// <para>
    /// ⚠️ 警告：生产环境应使用 PBKDF2 等密钥派生算法，
    /// 直接 SHA256 哈希容易受到字典攻击
    /// </para>
    /// </remarks>
    public static AesEncryptionCore FromPassword(string password, CipherMode mode = CipherMode.CBC, PaddingMode padding = PaddingMode.PKCS7)
    {
        var keyBytes = Encoding.UTF8.GetBytes(password);
        // SHA-256 output is always 32 bytes, so any password, including an empty one, passes the
        // constructor's length check.
        var key = SHA256.HashData(keyBytes);
        return new AesEncryptionCore(key, mode, padding, null, false);
    }

    /// <summary>
    /// 加密字节数组
    /// </summary>
    /// <param name="plainBytes">明文字节</param>
    /// <returns>[HMAC(32B)][IV(16B)][Cipher] 格式的字节数组</returns>
    public byte[] Encrypt(byte[] plainBytes)
    {
        ArgumentNullException.ThrowIfNull(plainBytes);

        using var aes = Aes.Create();
        aes.Key = _key;
        aes.Mode = _mode;
        aes.Padding = _padding;
        // A fresh random IV on every call means the same plaintext encrypts to different bytes
        // each time.
        aes.GenerateIV();
        var iv = aes.IV;

        using var encryptor = aes.CreateEncryptor();
        // With CBC and PKCS7 the ciphertext is the plaintext length rounded up to the next
        // multiple of 16, always adding at least one byte. For example, 20 bytes become 32 and an
        // empty input becomes 16.
        var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        // [IV][Cipher]
        var ivCipher = new byte[IvSize + cipherBytes.Length];
        // The IV goes first so that the HMAC computed next also covers it; any change to the IV
        // then fails verification.
        Buffer.BlockCopy(iv, 0, ivCipher, 0, IvSize);
        Buffer.BlockCopy(cipherBytes, 0, ivCipher, IvSize, cipherBytes.Length);

        // [HMAC(IV || Cipher)]
        var signature = ComputeHmac(ivCipher);

        // [HMAC][IV][Cipher]
        var result = new byte[signature.Length + ivCipher.Length];
        Buffer.BlockCopy(signature, 0, result, 0, signature.Length);
        // Total length is 32 + 16 + ciphertext. For example, a 20-byte plaintext gives 32 + 16 +
        // 32 = 80 bytes.
        Buffer.BlockCopy(ivCipher, 0, result, signature.Length, ivCipher.Length);

        return result;
    }

    /// <summary>
    /// 加密字符串
    /// </summary>
    /// <param name="plainText">明文</param>
    /// <returns>Base64 编码的密文</returns>
    public string EncryptString(string plainText)
    {
        ArgumentNullException.ThrowIfNull(plainText);
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        var cipherBytes = Encrypt(plainBytes);
        // An 80-byte blob becomes 108 Base64 characters.
        return Convert.ToBase64String(cipherBytes);
    }

    /// <summary>
    /// 解密字节数组
    /// </summary>
    /// <param name="cipherBytes">密文字节（格式：[HMAC(32B)][IV(16B)][Cipher]）</param>
    /// <returns>明文字节</returns>
    /// <exception cref="ArgumentException">密文长度不足</exception>
    /// <exception cref="EncryptionException">解密失败或HMAC验证失败</exception>
    public byte[] Decrypt(byte[] cipherBytes)
    {
        ArgumentNullException.ThrowIfNull(cipherBytes);
        // 48 bytes is the smallest accepted input, and it carries an empty ciphertext.
        if (cipherBytes.Length < HmacSize + IvSize) // HMAC + IV = 32 + 16 = 48
        {
            throw new ArgumentException($"密文长度不足，至少需要 {HmacSize + IvSize} 字节", nameof(cipherBytes));
        }

        // [HMAC(32B)][IV(16B)][Cipher(n*16B)]
        var signature = new byte[HmacSize];
        Buffer.BlockCopy(cipherBytes, 0, signature, 0, HmacSize);

        var ivCipher = new byte[cipherBytes.Length - HmacSize];
        Buffer.BlockCopy(cipherBytes, HmacSize, ivCipher, 0, ivCipher.Length);

        // 验证 HMAC
        var computedHmac = ComputeHmac(ivCipher);
        // The comparison runs in constant time. A mismatch throws before decryption, so tampered
        // input never reaches the padding check.
        if (!CryptographicOperations.FixedTimeEquals(signature, computedHmac))
        {
            throw new EncryptionException("密文完整性验证失败，数据可能已被篡改");
        }

        // 解密 [IV][Cipher]
        var iv = new byte[IvSize];
        Buffer.BlockCopy(ivCipher, 0, iv, 0, IvSize);

        var actualCipher = new byte[ivCipher.Length - IvSize];
        Buffer.BlockCopy(ivCipher, IvSize, actualCipher, 0, actualCipher.Length);

        // Padding or length errors from the cipher surface here as CryptographicException, not
        // EncryptionException.
        return DecryptWithIv(actualCipher, iv);
    }

    /// <summary>
    /// 解密字节数组（支持旧格式向后兼容）
    /// </summary>
    /// <param name="cipherBytes">密文字节</param>
    /// <param name="enableLegacyDecryption">是否启用旧格式解密</param>
    /// <returns>明文字节</returns>
    public byte[] Decrypt(byte[] cipherBytes, bool enableLegacyDecryption)
    {
        // The flag alone is not enough; without a configured legacy IV, the strict Decrypt runs.
        if (!enableLegacyDecryption || _legacyIv == null)
        {
            return Decrypt(cipherBytes);
        }

        ArgumentNullException.ThrowIfNull(cipherBytes);
        // The 48-byte minimum also applies on this path, so shorter legacy blobs are rejected here
        // before TryLegacyDecrypt's own length check.
        if (cipherBytes.Length < HmacSize + IvSize) // HMAC + IV = 32 + 16 = 48
        {
            throw new ArgumentException($"密文长度不足，至少需要 {HmacSize + IvSize} 字节", nameof(cipherBytes));
        }

        // [HMAC(32B)][IV(16B)][Cipher]
        var signature = new byte[HmacSize];
        Buffer.BlockCopy(cipherBytes, 0, signature, 0, HmacSize);

        var ivCipher = new byte[cipherBytes.Length - HmacSize];
        Buffer.BlockCopy(cipherBytes, HmacSize, ivCipher, 0, ivCipher.Length);

        // 验证签名
        var computedHmac = ComputeHmac(ivCipher);

        // 尝试新格式
        if (CryptographicOperations.FixedTimeEquals(signature, computedHmac))
        {
            var iv = new byte[IvSize];
            Buffer.BlockCopy(ivCipher, 0, iv, 0, IvSize);
            var actualCipher = new byte[ivCipher.Length - IvSize];
            Buffer.BlockCopy(ivCipher, IvSize, actualCipher, 0, actualCipher.Length);
            return DecryptWithIv(actualCipher, iv);
        }

        // 尝试旧格式（无IV，固定IV解密）
        return TryLegacyDecrypt(cipherBytes);
    }

    /// <summary>
    /// Re-reads the whole input as [HMAC][ciphertext], so the 16 bytes the new format treats as IV
    /// count as ciphertext here.
    /// </summary>
    private byte[] TryLegacyDecrypt(byte[] cipherBytes)
    {
        if (_legacyIv == null)
        {
            throw new EncryptionException("解密失败：未配置向后兼容的固定 IV");
        }

        if (cipherBytes.Length < HmacSize + 1) // HMAC + 至少1字节密文
        {
            throw new ArgumentException($"旧格式密文长度不足", nameof(cipherBytes));
        }

        // 旧格式：[HMAC(32B)][Cipher]
        var signature = new byte[HmacSize];
        Buffer.BlockCopy(cipherBytes, 0, signature, 0, HmacSize);

        var cipher = new byte[cipherBytes.Length - HmacSize];
        Buffer.BlockCopy(cipherBytes, HmacSize, cipher, 0, cipher.Length);

        // 验证 HMAC（旧格式使用原始HMAC，没有V2前缀）
        var computedHmac = ComputeHmacLegacy(cipher);
        // For tampered input on the legacy-enabled path, this is the error the caller sees.
        if (!CryptographicOperations.FixedTimeEquals(signature, computedHmac))
        {
            throw new EncryptionException("旧格式密文完整性验证失败，数据可能已被篡改");
        }

        // Every legacy blob uses the same configured IV.
        return DecryptWithIv(cipher, _legacyIv);
    }

    private byte[] DecryptWithIv(byte[] cipherBytes, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        aes.IV = iv;
        aes.Mode = _mode;
        aes.Padding = _padding;
        using var decryptor = aes.CreateDecryptor();
        // Shared by both formats; this call is where a wrong key, IV size or padding fails.
        return decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
    }

    /// <summary>
    /// 解密字符串
    /// </summary>
    /// <param name="cipherText">Base64 编码的密文</param>
    /// <returns>明文字符串</returns>
    /// <exception cref="FormatException">密文不是有效的 Base64 格式</exception>
    /// <exception cref="ArgumentException">密文长度不足</exception>
    /// <exception cref="EncryptionException">解密失败或HMAC验证失败</exception>
    public string DecryptString(string cipherText)
    {
        ArgumentNullException.ThrowIfNull(cipherText);
        var cipherBytes = Convert.FromBase64String(cipherText);
        // Uses the instance's own legacy setting from construction.
        var plainBytes = Decrypt(cipherBytes, _enableLegacyDecryption);
        return Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// 解密字符串（支持旧格式向后兼容）
    /// </summary>
    /// <param name="cipherText">Base64 编码的密文</param>
    /// <param name="enableLegacyDecryption">是否启用旧格式解密</param>
    /// <returns>明文字符串</returns>
    public string DecryptString(string cipherText, bool enableLegacyDecryption)
    {
        ArgumentNullException.ThrowIfNull(cipherText);
        var cipherBytes = Convert.FromBase64String(cipherText);
        var plainBytes = Decrypt(cipherBytes, enableLegacyDecryption);
        return Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// 安全解密（解密失败返回原文）
    /// </summary>
    /// <param name="cipherText">密文</param>
    /// <param name="prefix">加密前缀（用于检查）</param>
    /// <returns>解密后的明文或原文（解密失败时）</returns>
    public string TryDecryptString(string cipherText, string? prefix = null)
    {
        // Null and empty strings come back unchanged instead of throwing.
        if (string.IsNullOrEmpty(cipherText))
        {
            return cipherText;
        }

        if (prefix != null && !cipherText.StartsWith(prefix))
        {
            return cipherText;
        }

        try
        {
            // With a prefix, only the text after it is decoded. For example, prefix "P:" and input
            // "P:abc" decode "abc".
            var encryptedData = prefix != null ? cipherText[prefix.Length..] : cipherText;
            return DecryptString(encryptedData);
        }
        catch
        {
            // Any failure, including bad Base64, a short blob or an HMAC mismatch, returns the
            // input with its prefix still attached.
            return cipherText; // 解密失败返回原文
        }
    }

    /// <summary>
    /// 检查字符串是否是指定前缀开头的加密值
    /// </summary>
    /// <param name="value">要检查的字符串</param>
    /// <param name="prefix">加密前缀</param>
    /// <returns>是否已加密</returns>
    public static bool IsEncrypted(string value, string prefix)
    {
        // Checks only the prefix. Plain text that happens to start with it also counts as
        // encrypted.
        return !string.IsNullOrEmpty(value) && value.StartsWith(prefix);
    }

    /// <summary>
    /// 根据主密钥派生 HMAC 密钥
    /// </summary>
    private static byte[] DeriveHmacKey(byte[] encryptionKey)
        => SHA256.HashData(Encoding.UTF8.GetBytes("SYLEZO_AES_HMAC_KEY_DERIVATION_V1").Concat(encryptionKey).ToArray());

    /// <summary>
    /// 计算HMAC-SHA256（带 V2 前缀）
    /// </summary>
    private byte[] ComputeHmac(byte[] data)
    {
        // Prepending "V2:" makes the new-format tag differ from the legacy tag computed over the
        // same bytes with the same key.
        var prefixedData = Encoding.UTF8.GetBytes("V2:").Concat(data).ToArray();
        using var hmac = new HMACSHA256(_hmacKey);
        return hmac.ComputeHash(prefixedData);
    }

    /// <summary>
    /// 计算HMAC-SHA256（旧格式，无V2前缀，使用独立密钥）
    /// </summary>
    private byte[] ComputeHmacLegacy(byte[] cipherData)
    {
        // 旧格式：使用派生的 HMAC 密钥 + 无 V2 前缀
        using var hmac = new HMACSHA256(_hmacKey);
        // Signs the raw ciphertext with the same derived key, without the "V2:" prefix.
        return hmac.ComputeHash(cipherData);
    }

    /// <summary>
    /// 生成 256 位加密密钥
    /// </summary>
    public static string GenerateKey()
    {
        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.GenerateKey();
        // 32 random bytes encode to 44 Base64 characters, which FromBase64Key accepts.
        return Convert.ToBase64String(aes.Key);
    }
}
