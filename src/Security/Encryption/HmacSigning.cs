using SyleZo.Core.Exceptions;
using System.Security.Cryptography;
using System.Text;

namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// HMAC 签名工具类，提供 HMACSHA256 和 HMACSHA512 签名功能
/// </summary>
public static class HmacSigning
{
	/// <summary>
	/// HMAC 算法枚举
	/// </summary>
	public enum HMACAlgorithm
	{
		/// <summary>
		/// HMACSHA256 算法
		/// </summary>
		SHA256 = 0,

		/// <summary>
		/// HMACSHA512 算法
		/// </summary>
		SHA512 = 1
	}

	/// <summary>
	/// 使用 HMACSHA256 算法对字符串进行签名
	/// </summary>
	/// <param name="data">待签名数据</param>
	/// <param name="key">签名密钥</param>
	/// <param name="encoding">字符编码（可选，默认 UTF-8）</param>
	/// <returns>十六进制字符串格式的签名</returns>
	public static string SignSha256(string data, string key, Encoding? encoding = null)
	{
		data.NotNull();
		key.NotNull();

		encoding ??= Encoding.UTF8;
		// The key string is encoded with the same encoding as the data, so changing the encoding
		// changes the key bytes as well.
		var keyBytes = encoding.GetBytes(key);
		return SignSha256(encoding.GetBytes(data), keyBytes);
	}

	/// <summary>
	/// 使用 HMACSHA256 算法对字节数组进行签名
	/// </summary>
	/// <param name="data">待签名数据</param>
	/// <param name="key">签名密钥</param>
	/// <returns>十六进制字符串格式的签名</returns>
	public static string SignSha256(byte[] data, byte[] key)
	{
		data.NotNull();
		key.NotNull();

		using var hmac = new HMACSHA256(key);
		var hash = hmac.ComputeHash(data);
		return HashHelper.ConvertToHexString(hash);
	}

	/// <summary>
	/// 使用 HMACSHA256 算法对字符串进行签名并返回 Base64 格式
	/// </summary>
	/// <param name="data">待签名数据</param>
	/// <param name="key">签名密钥</param>
	/// <param name="encoding">字符编码（可选，默认 UTF-8）</param>
	/// <returns>Base64 格式的签名</returns>
	public static string SignSha256Base64(string data, string key, Encoding? encoding = null)
	{
		data.NotNull();
		key.NotNull();

		encoding ??= Encoding.UTF8;
		var keyBytes = encoding.GetBytes(key);
		var dataBytes = encoding.GetBytes(data);

		using var hmac = new HMACSHA256(keyBytes);
		var hash = hmac.ComputeHash(dataBytes);
		return Convert.ToBase64String(hash);
	}

	/// <summary>
	/// 使用 HMACSHA256 对流数据进行签名
	/// </summary>
	/// <param name="stream">待签名的数据流</param>
	/// <param name="key">签名密钥</param>
	/// <returns>十六进制签名字符串</returns>
	/// <remarks>
	/// 可定位的流从开头读取，签名完成后恢复原位置。
	/// </remarks>
	public static string SignSha256(Stream stream, byte[] key)
	{
		stream.NotNull();
		key.NotNull();

		// -1 marks a stream that cannot seek, which has no position to restore.
		var originalPosition = stream.CanSeek ? stream.Position : -1;
		try
		{
			// Seekable streams are always hashed from the start, whatever their current position.
			// A non-seekable stream is hashed from wherever it stands.
			if (stream.CanSeek)
				stream.Position = 0;

			using var hmac = new HMACSHA256(key);
			var hash = hmac.ComputeHash(stream);
			return HashHelper.ConvertToHexString(hash);
		}
		finally
		{
			// The position is restored in finally, so the caller's position is kept even if
			// hashing throws.
			if (stream.CanSeek && originalPosition >= 0)
				stream.Position = originalPosition;
		}
	}

	/// <summary>
	/// 使用 HMACSHA256 对流数据进行签名并返回 Base64
	/// </summary>
	/// <param name="stream">待签名的数据流</param>
	/// <param name="key">签名密钥</param>
	/// <returns>Base64 签名字符串</returns>
	/// <remarks>
	/// 可定位的流从开头读取，签名完成后恢复原位置。
	/// </remarks>
	public static string SignSha256Base64(Stream stream, byte[] key)
	{
		stream.NotNull();
		key.NotNull();

		var originalPosition = stream.CanSeek ? stream.Position : -1;
		try
		{
			if (stream.CanSeek)
				stream.Position = 0;

			using var hmac = new HMACSHA256(key);
			var hash = hmac.ComputeHash(stream);
			return Convert.ToBase64String(hash);
		}
		finally
		{
			if (stream.CanSeek && originalPosition >= 0)
				stream.Position = originalPosition;
		}
	}

	/// <summary>
	/// 使用 HMACSHA256 对文件内容进行签名
	/// </summary>
	/// <param name="filePath">文件路径</param>
	/// <param name="key">签名密钥</param>
	/// <returns>十六进制签名字符串</returns>
	public static string SignSha256File(string filePath, byte[] key)
	{
		filePath.NotNull();
		key.NotNull();

		if (!File.Exists(filePath))
			throw new FileNotFoundException("文件不存在", filePath);

		using var stream = File.OpenRead(filePath);
		return SignSha256(stream, key);
	}

	/// <summary>
	/// 验证 HMACSHA256 签名
	/// </summary>
	/// <param name="stream">数据流</param>
	/// <param name="key">签名密钥</param>
	/// <param name="signature">十六进制签名</param>
	/// <returns>签名是否有效</returns>
	public static bool VerifySha256(Stream stream, byte[] key, string signature)
	{
		// Null or empty input returns false instead of throwing, unlike the signing methods.
		if (stream is null || key is null || string.IsNullOrEmpty(signature))
			return false;

		try
		{
			var computed = SignSha256(stream, key);
			// The comparison is exact, so the signature must be lowercase hex as produced by
			// ConvertToHexString.
			return StringEqualsConstantTime(computed, signature);
		}
		catch (Exception ex)
		{
			Logging.Log.Warning("[Security] SHA256 流签名验证异常: {Error}", ex.Message);
			return false;
		}
	}

	/// <summary>
	/// 验证 HMACSHA256 文件签名
	/// </summary>
	/// <param name="filePath">文件路径</param>
	/// <param name="key">签名密钥</param>
	/// <param name="signature">十六进制签名</param>
	/// <returns>签名是否有效</returns>
	public static bool VerifySha256File(string filePath, byte[] key, string signature)
	{
		if (string.IsNullOrEmpty(filePath) || key is null || string.IsNullOrEmpty(signature))
			return false;

		// A missing file counts as a failed verification rather than an error.
		if (!File.Exists(filePath))
			return false;

		try
		{
			using var stream = File.OpenRead(filePath);
			return VerifySha256(stream, key, signature);
		}
		catch (Exception ex)
		{
			Logging.Log.Warning("[Security] SHA256 文件签名验证异常: {Error}", ex.Message);
			return false;
		}
	}

	/// <summary>
	/// 验证 HMACSHA256 签名
	/// </summary>
	/// <param name="data">原始数据</param>
	/// <param name="key">签名密钥</param>
	/// <param name="signature">待验证的签名</param>
	/// <param name="encoding">字符编码（可选，默认 UTF-8）</param>
	/// <returns>签名是否有效</returns>
	public static bool VerifySha256(string data, string key, string signature, Encoding? encoding = null)
	{
		// Empty data always returns false, even when the signature matches the HMAC of an empty
		// string.
		if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(signature))
			return false;

		try
		{
			var computedSignature = SignSha256(data, key, encoding);
			return StringEqualsConstantTime(computedSignature, signature);
		}
		catch (Exception ex)
		{
			Logging.Log.Warning("[Security] SHA256 签名验证异常: {Error}", ex.Message);
			return false;
		}
	}

	/// <summary>
	/// 验证 Base64 格式的 HMACSHA256 签名
	/// </summary>
	/// <param name="data">原始数据</param>
	/// <param name="key">签名密钥</param>
	/// <param name="signature">Base64 格式的签名</param>
	/// <param name="encoding">字符编码（可选，默认 UTF-8）</param>
	/// <returns>签名是否有效</returns>
	public static bool VerifySha256Base64(string data, string key, string signature, Encoding? encoding = null)
	{
		if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(signature))
			return false;

		try
		{
			var computedSignature = SignSha256Base64(data, key, encoding);
			return StringEqualsConstantTime(computedSignature, signature);
		}
		catch (Exception ex)
		{
			Logging.Log.Warning("[Security] SHA256 Base64 签名验证异常: {Error}", ex.Message);
			return false;
		}
	}

	/// <summary>
	/// 使用 HMACSHA512 算法对字符串进行签名
	/// </summary>
	/// <param name="data">待签名数据</param>
	/// <param name="key">签名密钥</param>
	/// <param name="encoding">字符编码（可选，默认 UTF-8）</param>
	/// <returns>十六进制字符串格式的签名</returns>
	public static string SignSha512(string data, string key, Encoding? encoding = null)
	{
		data.NotNull();
		key.NotNull();

		encoding ??= Encoding.UTF8;
		var keyBytes = encoding.GetBytes(key);
		return SignSha512(encoding.GetBytes(data), keyBytes);
	}

	/// <summary>
	/// 使用 HMACSHA512 算法对字节数组进行签名
	/// </summary>
	/// <param name="data">待签名数据</param>
	/// <param name="key">签名密钥</param>
	/// <returns>十六进制字符串格式的签名</returns>
	public static string SignSha512(byte[] data, byte[] key)
	{
		data.NotNull();
		key.NotNull();

		using var hmac = new HMACSHA512(key);
		var hash = hmac.ComputeHash(data);
		return HashHelper.ConvertToHexString(hash);
	}

	/// <summary>
	/// 验证 HMACSHA512 签名
	/// </summary>
	/// <param name="data">原始数据</param>
	/// <param name="key">签名密钥</param>
	/// <param name="signature">待验证的签名（十六进制字符串）</param>
	/// <param name="encoding">字符编码（可选，默认 UTF-8）</param>
	/// <returns>签名是否有效</returns>
	public static bool VerifySha512(string data, string key, string signature, Encoding? encoding = null)
	{
		if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(signature))
			return false;

		try
		{
			var computedSignature = SignSha512(data, key, encoding);
			return StringEqualsConstantTime(computedSignature, signature);
		}
		catch (Exception ex)
		{
			Logging.Log.Warning("[Security] SHA512 签名验证异常: {Error}", ex.Message);
			return false;
		}
	}

	/// <summary>
	/// 使用 HMACSHA512 对流数据进行签名
	/// </summary>
	/// <param name="stream">待签名的数据流</param>
	/// <param name="key">签名密钥</param>
	/// <returns>十六进制签名字符串</returns>
	/// <remarks>
	/// 可定位的流从开头读取，签名完成后恢复原位置。
	/// </remarks>
	public static string SignSha512(Stream stream, byte[] key)
	{
		stream.NotNull();
		key.NotNull();

		var originalPosition = stream.CanSeek ? stream.Position : -1;
		try
		{
			if (stream.CanSeek)
				stream.Position = 0;

			using var hmac = new HMACSHA512(key);
			var hash = hmac.ComputeHash(stream);
			return HashHelper.ConvertToHexString(hash);
		}
		finally
		{
			if (stream.CanSeek && originalPosition >= 0)
				stream.Position = originalPosition;
		}
	}

	/// <summary>
	/// 使用 HMACSHA512 对文件内容进行签名
	/// </summary>
	/// <param name="filePath">文件路径</param>
	/// <param name="key">签名密钥</param>
	/// <returns>十六进制签名字符串</returns>
	public static string SignSha512File(string filePath, byte[] key)
	{
		filePath.NotNull();
		key.NotNull();

		if (!File.Exists(filePath))
			throw new FileNotFoundException("文件不存在", filePath);

		using var stream = File.OpenRead(filePath);
		return SignSha512(stream, key);
	}

	/// <summary>
	/// 验证 HMACSHA512 流签名
	/// </summary>
	/// <param name="stream">数据流</param>
	/// <param name="key">签名密钥</param>
	/// <param name="signature">十六进制签名</param>
	/// <returns>签名是否有效</returns>
	public static bool VerifySha512(Stream stream, byte[] key, string signature)
	{
		if (stream is null || key is null || string.IsNullOrEmpty(signature))
			return false;

		try
		{
			var computed = SignSha512(stream, key);
			return StringEqualsConstantTime(computed, signature);
		}
		catch (Exception ex)
		{
			Logging.Log.Warning("[Security] SHA512 流签名验证异常: {Error}", ex.Message);
			return false;
		}
	}

	/// <summary>
	/// 创建增量 HMAC 签名器（用于分块签名大文件）
	/// </summary>
	/// <param name="key">签名密钥</param>
	/// <returns>增量 HMAC 签名器</returns>
	public static IncrementalHmacSigner CreateIncrementalSha256(byte[] key)
	{
		return new IncrementalHmacSigner(key, HMACAlgorithm.SHA256);
	}

	/// <summary>
	/// 创建增量 HMAC 签名器（用于分块签名大文件）
	/// </summary>
	/// <param name="key">签名密钥</param>
	/// <returns>增量 HMAC 签名器</returns>
	public static IncrementalHmacSigner CreateIncrementalSha512(byte[] key)
	{
		return new IncrementalHmacSigner(key, HMACAlgorithm.SHA512);
	}

	/// <summary>
	/// FixedTimeEquals returns false at once when the lengths differ. For equal lengths its time
	/// does not depend on where the bytes differ.
	/// </summary>
	private static bool StringEqualsConstantTime(string a, string b)
	{
		var bytesA = Encoding.UTF8.GetBytes(a);
		var bytesB = Encoding.UTF8.GetBytes(b);
		return CryptographicOperations.FixedTimeEquals(bytesA, bytesB);
	}

	/// <summary>
	/// 增量 HMAC 签名器，用于大文件的分块签名
	/// </summary>
	public sealed class IncrementalHmacSigner : IDisposable
	{
		private readonly HMAC _hmac;
		private bool _disposed;

		/// <summary>
		/// 初始化增量 HMAC 签名器
		/// </summary>
		/// <param name="key">签名密钥</param>
		/// <param name="algorithm">HMAC 算法</param>
		internal IncrementalHmacSigner(byte[] key, HMACAlgorithm algorithm)
		{
			// Only the two defined enum values are accepted; a value cast from any other integer
			// throws.
			_hmac = algorithm switch
			{
				HMACAlgorithm.SHA256 => new HMACSHA256(key),
				HMACAlgorithm.SHA512 => new HMACSHA512(key),
				_ => throw new ArgumentOutOfRangeException(nameof(algorithm))
			};
		}

		/// <summary>
		/// 添加数据块
		/// </summary>
		/// <param name="data">数据块</param>
		public void AppendData(byte[] data)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			// A null output buffer means the data is only folded into the running HMAC and not
			// copied anywhere.
			_hmac.TransformBlock(data, 0, data.Length, null, 0);
		}

		/// <summary>
		/// 添加数据块
		/// </summary>
		/// <param name="data">数据块</param>
		/// <param name="offset">偏移量</param>
		/// <param name="count">数据长度</param>
		public void AppendData(byte[] data, int offset, int count)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			_hmac.TransformBlock(data, offset, count, null, 0);
		}

		/// <summary>
		/// 完成签名计算并返回十六进制签名
		/// </summary>
		/// <returns>十六进制签名字符串</returns>
		public string GetSignature()
		{
			ObjectDisposedException.ThrowIf(_disposed, this);

			// An empty final block closes the computation so that Hash becomes available. Data
			// appended after this point is not part of the returned signature.
			_hmac.TransformFinalBlock([], 0, 0);
			var hash = _hmac.Hash ?? Array.Empty<byte>();
			return HashHelper.ConvertToHexString(hash);
		}

		/// <summary>
		/// 完成签名计算并返回 Base64 签名
		/// </summary>
		/// <returns>Base64 格式签名</returns>
		public string GetSignatureBase64()
		{
			ObjectDisposedException.ThrowIf(_disposed, this);

			_hmac.TransformFinalBlock([], 0, 0);
			var hash = _hmac.Hash ?? Array.Empty<byte>();
			return Convert.ToBase64String(hash);
		}

		/// <summary>
		/// 完成签名计算并返回字节数组签名
		/// </summary>
		/// <returns>签名字节数组</returns>
		public byte[] GetSignatureBytes()
		{
			ObjectDisposedException.ThrowIf(_disposed, this);

			_hmac.TransformFinalBlock([], 0, 0);
			return _hmac.Hash ?? Array.Empty<byte>();
		}

		/// <summary>
		/// 重置签名器，使其可以重用
		/// </summary>
		public void Reset()
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			// Reset discards all data appended so far and keeps the same key.
			_hmac.Initialize();
		}

		/// <summary>
		/// 释放资源
		/// </summary>
		public void Dispose()
		{
			// Dispose can be called more than once. After it, every other member throws
			// ObjectDisposedException.
			if (!_disposed)
			{
				_hmac.Dispose();
				_disposed = true;
			}
		}
	}
}
