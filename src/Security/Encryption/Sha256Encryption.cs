/*
 * Hashes strings, byte arrays and files with SHA-256, rendering each digest as text via
 * HashHelper.ConvertToHexString; text is encoded first and handed to the byte overload.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SyleZo.Core.Security.Encryption;

/// <summary>SHA256加密工具</summary>
public static class Sha256Encryption
{
    /// <summary>计算字符串 SHA256</summary>
    public static string Compute(string input, Encoding? encoding = null)
    {
        Exceptions.Ensure.NotNull(input);
        encoding ??= Encoding.UTF8;
        return Compute(encoding.GetBytes(input));
    }

    /// <summary>计算字节数组 SHA256</summary>
    public static string Compute(byte[] bytes)
    {
        Exceptions.Ensure.NotNull(bytes);
        return HashHelper.ConvertToHexString(SHA256.HashData(bytes));
    }

    /// <summary>计算文件 SHA256</summary>
    public static string ComputeFile(string filePath)
    {
        Exceptions.Ensure.NotNull(filePath);
        // A missing path fails early with FileNotFoundException naming the path, before any stream
        // is opened.
        if (!File.Exists(filePath))
            throw new FileNotFoundException("文件不存在", filePath);

        // HashData reads the stream itself, and the using declaration disposes it when the method
        // returns.
        using var stream = File.OpenRead(filePath);
        return HashHelper.ConvertToHexString(SHA256.HashData(stream));
    }
}
