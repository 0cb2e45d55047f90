/*
 * Encrypts and decrypts configuration strings with AES-GCM under a 32-byte key that each instance
 * keeps as its own private copy. Encrypt draws a fresh random 12-byte nonce on every call and
 * returns Base64 of nonce, 16-byte tag and ciphertext joined in that order. Decrypt splits that
 * same layout back apart and lets AES-GCM verify the tag. Dispose wipes the key, and after that
 * both operations throw ObjectDisposedException.
 */
using System.Security.Cryptography;
using System.Text;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Configuration;

/// <summary>
/// AES-256-GCM 配置加密器
/// </summary>
public sealed class AesConfigurationEncryptor : IConfigurationEncryptor, IDisposable
{
    private byte[]? _key;
    private bool _disposed;
    private const int KeySize = 256;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// 使用 32 字节密钥创建加密器
    /// </summary>
    public AesConfigurationEncryptor(byte[] key)
    {
        Throw.IfNull(key);
        // Only an exact 32-byte key is accepted, and it is copied so that later changes to the
        // caller's array, or wiping it, do not reach this instance.
        if (key.Length != KeySize / 8)
            throw new ArgumentException($"密钥长度必须为 {KeySize / 8} 字节（AES-256），当前: {key.Length}", nameof(key));
        _key = new byte[KeySize / 8];
        Buffer.BlockCopy(key, 0, _key, 0, KeySize / 8);
    }

    /// <summary>
    /// 从 Base64 密钥字符串创建加密器
    /// </summary>
    public static AesConfigurationEncryptor FromBase64Key(string base64Key)
    {
        Ensure.NotNullOrWhiteSpace(base64Key);
        var key = Convert.FromBase64String(base64Key);
        // The decoded buffer is wiped in finally, even when the constructor rejects its length;
        // the instance already holds its own copy, so this wipe does not affect it.
        try { return new AesConfigurationEncryptor(key); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <inheritdoc />
    public string Encrypt(string plainText)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Throw.IfNull(_key);
        // Null and empty input come back unchanged rather than encrypted, and Decrypt mirrors
        // this, so the pair round-trips them.
        if (string.IsNullOrEmpty(plainText))
            return plainText;

        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipherText = new byte[plainBytes.Length];
        var tag = new byte[TagSize];

        using var aesGcm = new AesGcm(_key, TagSize);
        aesGcm.Encrypt(nonce, plainBytes, cipherText, tag);

        // GCM ciphertext is as long as the plaintext, so "abc" gives 12 + 16 + 3 = 31 bytes, which
        // is 44 Base64 characters.
        var combined = new byte[NonceSize + TagSize + cipherText.Length];
        Buffer.BlockCopy(nonce, 0, combined, 0, NonceSize);
        Buffer.BlockCopy(tag, 0, combined, NonceSize, TagSize);
        Buffer.BlockCopy(cipherText, 0, combined, NonceSize + TagSize, cipherText.Length);

        return Convert.ToBase64String(combined);
    }

    /// <inheritdoc />
    public string Decrypt(string cipherText)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Throw.IfNull(_key);
        if (string.IsNullOrEmpty(cipherText))
            return cipherText;

        var combined = Convert.FromBase64String(cipherText);
        // Fewer than 28 bytes cannot hold a nonce and a tag; exactly 28 bytes carries an empty
        // ciphertext and decodes to an empty string.
        if (combined.Length < NonceSize + TagSize)
            throw new ArgumentException(
                $"密文数据长度不足。当前: {combined.Length} 字节，最小需要: {NonceSize + TagSize} 字节（Nonce {NonceSize} + Tag {TagSize}）",
                nameof(cipherText));

        var nonce = new byte[NonceSize];
        var tag = new byte[TagSize];
        var cipher = new byte[combined.Length - NonceSize - TagSize];
        Buffer.BlockCopy(combined, 0, nonce, 0, NonceSize);
        Buffer.BlockCopy(combined, NonceSize, tag, 0, TagSize);
        Buffer.BlockCopy(combined, NonceSize + TagSize, cipher, 0, cipher.Length);

        var plain = new byte[cipher.Length];
        using var aesGcm = new AesGcm(_key, TagSize);
        // Throws a CryptographicException when the tag does not verify, for example under another
        // key or after any byte was altered; no plaintext is returned in that case.
        aesGcm.Decrypt(nonce, cipher, tag, plain);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// 生成随机 AES-256 密钥（Base64）
    /// </summary>
    public static string GenerateKey() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(KeySize / 8));

    public void Dispose()
    {
        // Second and later calls return here without doing anything.
        if (_disposed) return;
        if (_key != null)
        {
            CryptographicOperations.ZeroMemory(_key);
            _key = null;
        }
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
