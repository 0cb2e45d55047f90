using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace SyleZo.Core.Auth;

/// <summary>
/// JWT 密钥验证工具类
/// </summary>
/// <remarks>
/// <para><strong>功能说明</strong></para>
/// <list type="number">
/// <item>密钥长度验证 - 确保 HMAC-SHA256 使用至少 256 位（32 字节）密钥</item>
/// <item>密钥强度检测 - 检测弱密钥和常见模式</item>
/// <item>多算法支持 - 支持 HMAC、RSA 和 ECDSA</item>
/// </list>
///
/// <para><strong>安全最佳实践</strong></para>
/// <list type="bullet">
/// <item>HMAC-SHA256 必须使用至少 256 位密钥（NIST 要求）</item>
/// <item>避免使用常见弱密钥（如 "secret", "password", "key"）</item>
/// <item>避免使用重复模式（如 "aaaaaaaa", "123456"）</item>
/// <item>避免使用连续字节序列（如 "abcdefgh"）</item>
/// <item>RSA 密钥必须至少 2048 位</item>
/// </list>
/// </remarks>
public static class JwtKeyValidator
{
	#region 常量定义

	/// <summary>
	/// HMAC-SHA256 最小密钥长度（字节）
	/// </summary>
	/// <remarks>
	/// NIST 推荐：HMAC-SHA256 应使用至少 256 位（32 字节）密钥
	/// 参考：https://csrc.nist.gov/publications/detail/sp/800-107/rev-1/final
	/// </remarks>
	public const int MinimumKeyLength = 32;

	/// <summary>
	/// HMAC-SHA256 推荐密钥长度（字节）
	/// </summary>
	/// <remarks>
	/// 推荐使用 64 字节（512 位）密钥以获得额外的安全裕度
	/// </remarks>
	public const int RecommendedKeyLength = 64;

	/// <summary>
	/// 密钥熵值阈值（低于此值视为弱密钥）
	/// </summary>
	/// <remarks>
	/// 熵值越高，密钥越随机。阈值设置考虑实际应用场景
	/// </remarks>
	private const double LowEntropyThreshold = 3.0;
	/// <summary>
	/// Entropy is per byte, so it cannot exceed log2 of the key length: a 32-byte key tops out at
	/// 5.0, and 32 characters spread evenly over 16 symbols (two of each) score exactly 4.0, which
	/// is not below this threshold.
	/// </summary>
	private const double MediumEntropyThreshold = 4.0;

	#endregion

	#region 长度验证

	/// <summary>
	/// 验证 HMAC-SHA256 密钥长度是否满足 NIST 最小要求（>= 256 位/32 字节）
	/// </summary>
	/// <param name="secretKey">UTF-8 编码的密钥字符串</param>
	/// <returns>长度验证结果</returns>
	public static KeyValidationResult ValidateMinimumLength(string secretKey)
	{
		// Null yields a failure instead of an exception. Success is only ever Medium here; Strong
		// is granted by AnalyzeStrength.
		if (secretKey is null)
		{
			return KeyValidationResult.Failure("密钥不能为 null", KeyStrength.Weak);
		}

		var keyBytes = Encoding.UTF8.GetBytes(secretKey);
		if (keyBytes.Length < MinimumKeyLength)
		{
			// KeyStrengthAnalysis.IsValid rejects any issue containing 不足 or 严重, in addition to
			// Weak strength; messages here and below feed that test.
			return KeyValidationResult.Failure(
				$"密钥长度不足：HMAC-SHA256 要求至少 {MinimumKeyLength} 字节（256 位），当前 {keyBytes.Length} 字节",
				KeyStrength.Weak);
		}

		return KeyValidationResult.Success(KeyStrength.Medium);
	}

	#endregion

	#region 强度检测

	/// <summary>
	/// 综合分析密钥安全强度（长度 + 模式检测 + 熵值计算 + 常见弱密钥库）
	/// </summary>
	/// <param name="secretKey">UTF-8 编码的密钥字符串</param>
	/// <returns>强度分析结果（强/中/弱 + 问题清单）</returns>
	public static KeyStrengthAnalysis AnalyzeStrength(string secretKey)
	{
		// Empty short-circuits before encoding. Whitespace-only keys are analysed as ordinary
		// content; ValidateHmacKey is the path that rejects them first.
		if (string.IsNullOrEmpty(secretKey))
		{
			return new KeyStrengthAnalysis
			{
				Strength = KeyStrength.Weak,
				ByteLength = 0,
				Entropy = 0,
				Issues = ["密钥为空"]
			};
		}

		var keyBytes = Encoding.UTF8.GetBytes(secretKey);
		var issues = new List<string>();
		var strength = KeyStrength.Strong;

		// 1. 验证基础长度
		var lengthResult = ValidateMinimumLength(secretKey);
		if (!lengthResult.IsValid)
		{
			// Length failures return before the entropy and pattern checks, so Entropy is reported
			// as 0 even for a non-empty key.
			issues.Add(lengthResult.ErrorMessage!);
			return new KeyStrengthAnalysis
			{
				Strength = KeyStrength.Weak,
				ByteLength = keyBytes.Length,
				Entropy = 0,
				Issues = issues
			};
		}

		// 2. 计算密钥熵值
		var entropy = CalculateEntropy(keyBytes);

		// 3. 检测弱密钥模式
		var weakPatterns = DetectWeakPatterns(keyBytes, secretKey);
		// Pattern findings take precedence: once any is found the entropy branches are skipped,
		// though the computed entropy is still returned.
		if (weakPatterns.Count > 0)
		{
			issues.AddRange(weakPatterns);
			strength = KeyStrength.Weak;
		}
		else if (entropy < LowEntropyThreshold)
		{
			issues.Add($"密钥熵值过低（{entropy:F2}），建议使用更随机的密钥");
			strength = KeyStrength.Weak;
		}
		else if (entropy < MediumEntropyThreshold || keyBytes.Length < RecommendedKeyLength)
		{
			// Medium-level messages must avoid 不足 and 严重, or IsValid would reject a Medium key.
			if (entropy < MediumEntropyThreshold)
			{
				issues.Add($"密钥熵值较低（{entropy:F2}），建议使用更复杂的密钥");
			}
			if (keyBytes.Length < RecommendedKeyLength)
			{
				issues.Add($"密钥长度建议至少 {RecommendedKeyLength} 字节，当前 {keyBytes.Length} 字节");
			}
			strength = KeyStrength.Medium;
		}

		return new KeyStrengthAnalysis
		{
			Strength = strength,
			ByteLength = keyBytes.Length,
			Entropy = entropy,
			Issues = issues
		};
	}

	#endregion

	#region 综合验证

	/// <summary>
	/// 综合验证密钥：长度检查 + 强度分析（可强制要求强密钥）
	/// </summary>
	/// <param name="secretKey">UTF-8 编码的密钥字符串</param>
	/// <param name="requireStrong">是否要求强密钥（强制丢弃"中"和"弱"密钥）</param>
	/// <returns>综合验证结果</returns>
	public static KeyValidationResult Validate(string secretKey, bool requireStrong = false)
	{
		// 1. 长度与强度分析
		var analysis = AnalyzeStrength(secretKey);

		// Fails for Weak keys and for any issue worded as severe; Medium keys pass unless
		// requireStrong is set.
		if (!analysis.IsValid)
		{
			return KeyValidationResult.Failure(
				string.Join("; ", analysis.Issues),
				analysis.Strength);
		}

		// 2. 强度要求
		if (requireStrong && analysis.Strength != KeyStrength.Strong)
		{
			return KeyValidationResult.Failure(
				$"要求强密钥，但当前密钥强度为 {analysis.Strength}。{string.Join("; ", analysis.Issues)}",
				analysis.Strength);
		}

		return KeyValidationResult.Success(analysis.Strength);
	}

	/// <summary>
	/// 根据签名算法类型验证密钥完整性（HMAC≥32 字节 / RSA≥2048 位 / ECDSA P-256/384/521）
	/// </summary>
	/// <param name="options">JWT 配置选项</param>
	/// <returns>按算法分发的验证结果</returns>
	public static KeyValidationResult ValidateForAlgorithm(JwtOptions options)
	{
		return options.SigningAlgorithm switch
		{
			JwtSigningAlgorithm.HmacSha256 => ValidateHmacKey(options.SecretKey),
			JwtSigningAlgorithm.RS256 or JwtSigningAlgorithm.RS384 or JwtSigningAlgorithm.RS512 =>
	ValidateRsaKeys(options.RsaPrivateKey, options.RsaPublicKey),
			JwtSigningAlgorithm.ES256 or JwtSigningAlgorithm.ES384 or JwtSigningAlgorithm.ES512 =>
	ValidateEcdsaKeys(options.EcdsaPrivateKey, options.EcdsaPublicKey),
			_ => KeyValidationResult.Failure($"不支持的签名算法: {options.SigningAlgorithm}", KeyStrength.Weak)
		};
	}

	/// <summary>
	/// 验证 HMAC 密钥
	/// </summary>
	private static KeyValidationResult ValidateHmacKey(string? secretKey)
	{
		if (string.IsNullOrWhiteSpace(secretKey))
		{
			return KeyValidationResult.Failure("HMAC 密钥不能为空", KeyStrength.Weak);
		}

		// requireStrong is left false, so a Medium key is accepted for HMAC.
		return Validate(secretKey);
	}

	/// <summary>
	/// 验证 RSA 密钥
	/// </summary>
	private static KeyValidationResult ValidateRsaKeys(string? privateKey, string? publicKey)
	{
		// Both halves are required even though signing uses only the private key and validation
		// only the public key.
		if (string.IsNullOrWhiteSpace(privateKey))
		{
			return KeyValidationResult.Failure(
				"RSA 私钥不能为空 (RsaPrivateKey)",
				KeyStrength.Weak);
		}

		if (string.IsNullOrWhiteSpace(publicKey))
		{
			return KeyValidationResult.Failure(
				"RSA 公钥不能为空 (RsaPublicKey)",
				KeyStrength.Weak);
		}

		// 验证密钥可以正确导入
		try
		{
			using var rsa = RSA.Create();
			rsa.ImportFromPem(privateKey.AsSpan());
			using var publicRsa = RSA.Create();
			publicRsa.ImportFromPem(publicKey.AsSpan());

			// 检查密钥大小（至少 2048 位）
			if (rsa.KeySize < 2048)
			{
				// Size is read from the private key; the public key only has to import. Under 2048
				// bits the result is marked Medium but still fails.
				return KeyValidationResult.Failure(
					$"RSA 密钥大小 {rsa.KeySize} 位低于最小要求 2048 位",
					KeyStrength.Medium);
			}

			return KeyValidationResult.Success(KeyStrength.Strong);
		}
		catch (Exception ex) when (ex is CryptographicException or ArgumentException)
		{
			return KeyValidationResult.Failure(
				$"RSA 密钥格式无效: {ex.Message}",
				KeyStrength.Weak);
		}
	}

	/// <summary>
	/// 验证 ECDSA 密钥
	/// </summary>
	private static KeyValidationResult ValidateEcdsaKeys(string? privateKey, string? publicKey)
	{
		if (string.IsNullOrWhiteSpace(privateKey))
		{
			return KeyValidationResult.Failure(
				"ECDSA 私钥不能为空 (EcdsaPrivateKey)",
				KeyStrength.Weak);
		}

		if (string.IsNullOrWhiteSpace(publicKey))
		{
			return KeyValidationResult.Failure(
				"ECDSA 公钥不能为空 (EcdsaPublicKey)",
				KeyStrength.Weak);
		}

		// 验证密钥可以正确导入
		try
		{
			using var ecdsa = ECDsa.Create();
			ecdsa.ImportFromPem(privateKey.AsSpan());
			using var publicEcdsa = ECDsa.Create();
			publicEcdsa.ImportFromPem(publicKey.AsSpan());

			// 检查曲线类型
			var keySize = ecdsa.KeySize;
			// 521, not 512: P-521 is the curve used with ES512. Any of the three sizes is accepted
			// whichever ES variant is configured.
			if (keySize != 256 && keySize != 384 && keySize != 521)
			{
				return KeyValidationResult.Failure(
					$"ECDSA 密钥大小 {keySize} 位不受支持，请使用 P-256 (256位), P-384 (384位) 或 P-521 (521位)",
					KeyStrength.Weak);
			}

			return KeyValidationResult.Success(KeyStrength.Strong);
		}
		catch (Exception ex) when (ex is CryptographicException or ArgumentException)
		{
			return KeyValidationResult.Failure(
				$"ECDSA 密钥格式无效: {ex.Message}",
				KeyStrength.Weak);
		}
	}

	#endregion

	#region 私有方法 - 熵值计算

	/// <summary>
	/// 计算密钥的信息熵（Shannon Entropy）
	/// </summary>
	/// <param name="keyBytes">密钥字节数组</param>
	/// <returns>信息熵值（3.0 以下弱，4.0 以上强）</returns>
	/// <remarks>
	/// 熵值计算公式：H = -Σ(p(x) * log₂(p(x)))
	/// 其中 p(x) 是每个字节出现的概率
	/// </remarks>
	private static double CalculateEntropy(byte[] keyBytes)
	{
		if (keyBytes.Length == 0)
		{
			return 0;
		}

		var frequencyMap = new int[256];
		foreach (var b in keyBytes)
		{
			frequencyMap[b]++;
		}

		double entropy = 0;
		var totalLength = keyBytes.Length;

		for (int i = 0; i < 256; i++)
		{
			if (frequencyMap[i] > 0)
			{
				var probability = (double)frequencyMap[i] / totalLength;
				// Example: "aabb" has two symbols at p = 0.5, giving 1.0; 32 distinct bytes give
				// log2(32) = 5.0.
				entropy -= probability * Math.Log2(probability);
			}
		}

		return entropy;
	}

	#endregion

	#region 私有方法 - 弱密钥检测

	/// <summary>
	/// 检测弱密钥模式（重复/连续/常见弱密钥）
	/// </summary>
	/// <param name="keyBytes">密钥字节数组</param>
	/// <param name="keyString">密钥字符串形式</param>
	/// <returns>发现的弱密钥问题列表</returns>
	private static List<string> DetectWeakPatterns(byte[] keyBytes, string keyString)
	{
		var issues = new List<string>();

		// 1. 检测所有字节相同
		if (IsAllSameBytes(keyBytes))
		{
			issues.Add("密钥所有字节相同，存在严重安全风险");
			// Checked first and returned alone, so a single repeated byte, which
			// HasRepeatingPattern would also match with length 1, yields one message. The word 严重
			// marks it as rejecting.
			return issues; // 严重问题，直接返回
		}

		// 2. 检测全零字节
		if (IsAllZeroBytes(keyBytes))
		{
			issues.Add("密钥全为零字节，存在严重安全风险");
			return issues;
		}

		// 3. 检测重复模式（如 ABCD ABCD）
		if (HasRepeatingPattern(keyBytes, out var patternLength))
		{
			issues.Add($"密钥存在重复模式（模式长度: {patternLength}），安全性较低");
		}

		// 4. 检测连续字节序列（如 0x00 0x01 0x02 ... 或递减序列）
		if (IsSequentialBytes(keyBytes))
		{
			issues.Add("密钥为连续字节序列，安全性较低");
		}

		// 5. 检测常见弱密钥（字符串匹配）
		if (IsCommonWeakKey(keyString))
		{
			issues.Add("密钥为常见弱密钥（如 'secret'、'password' 等），存在严重安全风险");
		}

		// 6. 检测所有字符相同
		if (IsAllSameChar(keyString))
		{
			issues.Add("密钥所有字符相同，存在严重安全风险");
		}

		// 7. 检测简单序列模式（如 123456, abcdef）
		if (IsSimpleSequence(keyString))
		{
			issues.Add("密钥为简单字符序列（如 '123456'、'abcdef'），安全性较低");
		}

		return issues;
	}

	/// <summary>
	/// 检查所有字节是否相同
	/// </summary>
	private static bool IsAllSameBytes(byte[] keyBytes)
	{
		if (keyBytes.Length == 0) return false;
		var first = keyBytes[0];
		return keyBytes.All(b => b == first);
	}

	/// <summary>
	/// 检查所有字节是否为零
	/// </summary>
	private static bool IsAllZeroBytes(byte[] keyBytes)
	{
		return keyBytes.All(b => b == 0);
	}

	/// <summary>
	/// 检测重复模式
	/// </summary>
	private static bool HasRepeatingPattern(byte[] keyBytes, out int patternLength)
	{
		patternLength = 0;

		// 检查可能的模式长度（1 到 length/2）
		for (int len = 1; len <= keyBytes.Length / 2; len++)
		{
			// 检查长度是否能被完整模式整除
			if (keyBytes.Length % len == 0)
			{
				// 检查是否所有周期都相同
				bool isPattern = true;
				// Every byte is compared with its position in the first period, and the shortest
				// period wins: 32 bytes of "abcd" repeated report length 4. The period must divide
				// the length, so 34 bytes of "abcd" repeated plus "ab" are not flagged.
				for (int i = len; i < keyBytes.Length; i++)
				{
					if (keyBytes[i] != keyBytes[i % len])
					{
						isPattern = false;
						break;
					}
				}

				// 确保模式不是完整的密钥（至少重复1次）
				if (isPattern && len < keyBytes.Length)
				{
					patternLength = len;
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// 检测连续字节序列
	/// </summary>
	private static bool IsSequentialBytes(byte[] keyBytes)
	{
		if (keyBytes.Length < 4) return false;

		// 检查递增序列
		bool isIncreasing = true;
		bool isDecreasing = true;

		for (int i = 1; i < keyBytes.Length; i++)
		{
			// Bytes promote to int, so there is no wraparound: 0xFF followed by 0x00 ends an
			// increasing run. The whole key must be one run to match.
			if (keyBytes[i] != keyBytes[i - 1] + 1)
			{
				isIncreasing = false;
			}
			if (keyBytes[i] != keyBytes[i - 1] - 1)
			{
				isDecreasing = false;
			}
			if (!isIncreasing && !isDecreasing)
			{
				break;
			}
		}

		// 连续长度至少为 4 才被认为是模式
		return (isIncreasing || isDecreasing) && keyBytes.Length >= 4;
	}

	/// <summary>
	/// 检测常见弱密钥
	/// </summary>
	private static bool IsCommonWeakKey(string keyString)
	{
		var lowerKey = keyString.ToLowerInvariant();

		var commonWeakKeys = new[]
		{
			"secret", "password", "key", "jwt", "token", "auth",
			"123456", "qwerty", "admin", "root", "test",
			"your-secret-key", "my-secret-key", "change-me",
			"default", "example", "sample"
		};

		// Substring match on the lowered key: any key containing "key", "test" or "auth" is
		// flagged, including one with "monkey" inside.
		return commonWeakKeys.Any(wk => lowerKey.Contains(wk));
	}

	/// <summary>
	/// 检查所有字符是否相同
	/// </summary>
	private static bool IsAllSameChar(string keyString)
	{
		if (keyString.Length == 0) return false;
		// Compared by char, not byte, so a repeated multi-byte character whose UTF-8 bytes differ
		// is still caught.
		return keyString.All(c => c == keyString[0]);
	}

	/// <summary>
	/// 检查简单序列模式
	/// </summary>
	private static bool IsSimpleSequence(string keyString)
	{
		var lower = keyString.ToLowerInvariant();

		// 数字序列
		var numericSequences = new[]
		{
			"0123456789",
			"9876543210"
		};

		// 字母序列
		var alphabeticSequences = new[]
		{
			"abcdefghijklmnopqrstuvwxyz",
			"zyxwvutsrqponmlkjihgfedcba"
		};

		var allSequences = alphabeticSequences.Concat(numericSequences);

		// 检查是否包含任意序列（大于等于 4 个字符）
		foreach (var seq in allSequences)
		{
			// The lowered key must contain one of these runs in full; a key that merely contains
			// "abcd" among other text is not flagged here.
			if (lower.Contains(seq) && lower.Length >= 4)
			{
				return true;
			}
		}

		return false;
	}

	#endregion
}

/// <summary>
/// 密钥验证结果
/// </summary>
public class KeyValidationResult
{
	/// <summary>
	/// 验证是否通过
	/// </summary>
	public bool IsValid { get; private init; }

	/// <summary>
	/// 错误消息（验证失败时）
	/// </summary>
	public string? ErrorMessage { get; private init; }

	/// <summary>
	/// 密钥强度评估
	/// </summary>
	public KeyStrength Strength { get; private init; }

	/// <summary>
	/// 创建成功结果
	/// </summary>
	public static KeyValidationResult Success(KeyStrength strength) => new()
	{
		IsValid = true,
		Strength = strength
	};

	/// <summary>
	/// 创建失败结果
	/// </summary>
	public static KeyValidationResult Failure(string errorMessage, KeyStrength strength) => new()
	{
		IsValid = false,
		ErrorMessage = errorMessage,
		Strength = strength
	};
}

/// <summary>
/// 密钥强度分析结果
/// </summary>
public class KeyStrengthAnalysis
{
	/// <summary>
	/// 密钥强度评估
	/// </summary>
	public KeyStrength Strength { get; init; }

	/// <summary>
	/// 密钥字节长度
	/// </summary>
	public int ByteLength { get; init; }

	/// <summary>
	/// 密钥熵值（Shannon Entropy）
	/// </summary>
	/// <remarks>
	/// <list type="bullet">
	/// <item>低于 3.0：弱密钥（规律性强）</item>
	/// <item>3.0 - 4.0：中等密钥</item>
	/// <item>高于 4.0：强密钥（随机性强）</item>
	/// </list>
	/// </remarks>
	public double Entropy { get; init; }

	/// <summary>
	/// 验证是否通过（弱密钥视为不通过）
	/// </summary>
	public bool IsValid => Strength >= KeyStrength.Medium && Issues.All(issue =>
		!issue.Contains("严重") && !issue.Contains("不足"));

	/// <summary>
	/// 发现的问题列表
	/// </summary>
	public List<string> Issues { get; init; } = [];
}
