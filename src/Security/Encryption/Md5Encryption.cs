/*
 * Hashes strings, byte arrays and files with MD5, turning each digest into text through
 * HashHelper.ConvertToHexString; string input is encoded and passed to the byte overload.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SyleZo.Core.Security.Encryption;

/// <summary>MD5加密工具（推荐优先使用 SHA256）</summary>
public static class Md5Encryption
{
    /// <summary>计算字符串 MD5</summary>
    public static string Compute(string input, Encoding? encoding = null)
    {
        Exceptions.Ensure.NotNull(input);
        // Without an encoding, UTF-8 bytes are hashed, so other encodings of the same text give
        // other digests.
        encoding ??= Encoding.UTF8;
        return Compute(encoding.GetBytes(input));
    }

    /// <summary>计算字节数组 MD5</summary>
    public static string Compute(byte[] bytes)
    {
        Exceptions.Ensure.NotNull(bytes);
        return HashHelper.ConvertToHexString(MD5.HashData(bytes));
    }

    /// <summary>计算文件 MD5</summary>
    public static string ComputeFile(string filePath)
    {
        Exceptions.Ensure.NotNull(filePath);
        if (!File.Exists(filePath))
            throw new FileNotFoundException("文件不存在", filePath);

        using var stream = File.OpenRead(filePath);
        return HashHelper.ConvertToHexString(MD5.HashData(stream));
    }

    /// <summary>计算 MD5 16 位</summary>
    public static string Compute16(string input, Encoding? encoding = null)
    {
        // The range 8..24 keeps the 16 characters at indexes 8 to 23 of the full digest text.
        return Compute(input, encoding)[8..24];
    }
}
