using SyleZo.Core.Configuration;

namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// 字段加密配置选项
/// </summary>
public class FieldEncryptionOptions : IConfigurableOptions
{
	/// <summary>
	/// 配置节名称
	/// </summary>
	public const string SectionName = "FieldEncryption";

	/// <summary>
	/// 是否启用字段加密
	/// </summary>
	/// <remarks>
	/// 默认为 <c>true</c>。当设置为 <c>false</c> 时，字段加密服务将返回明文，
	/// 即使配置中设置了加密密钥。适用于开发测试场景。
	/// </remarks>
	public bool Enabled { get; set; } = true;

	/// <summary>
	/// Base64 编码的加密密钥（32 字节，256 位 AES-256-GCM）
	/// </summary>
	/// <remarks>
	/// 密钥管理最佳实践：
	/// - 绝不要将密钥硬编码在源代码中
	/// - 生产环境应使用密钥管理服务（如 Azure Key Vault、AWS KMS、HashiCorp Vault）
	/// - 开发/测试环境可使用配置文件、环境变量或用户密钥存储
	/// - 密钥轮换时需配合版本控制机制，确保旧数据仍可解密
	///
	/// 安全建议：
	/// - 密钥必须通过以下方式之一安全注入：
	///   1. 环境变量（生产环境）
	///   2. 密钥管理服务（云原生环境）
	///   3. Docker Secrets 或 Kubernetes Secrets
	///   4. Azure Key Vault、AWS KMS 等
	/// </remarks>
	public string Key { get; set; } = string.Empty;

	/// <summary>
	/// 加密字段前缀
	/// </summary>
	/// <remarks>
	/// 加密后的值会带有此前缀，用于在读取时识别加密数据。
	/// 默认为 "enc:"。
	/// </remarks>
	public string EncryptedPrefix { get; set; } = "enc:";

	/// <summary>
	/// 旧版固定 IV（仅用于向后兼容读取）
	/// </summary>
	/// <remarks>
	/// <para>安全警告：</para>
	/// <para>- 此 IV 为历史遗留设计，已被判定为不安全</para>
	/// <para>- 固定 IV 会导致 AES-GCM 模式完全失效（相同的 Key+IV 产生可预测的密钥流）</para>
	/// <para>- 生产环境应设置为 null，仅在从旧版迁移数据时临时配置</para>
	/// </remarks>
	public byte[]? LegacyIV { get; set; }

	/// <summary>
	/// 启用旧版数据解密
	/// </summary>
	/// <remarks>
	/// <para>用于兼容旧数据的解密</para>
	/// <para>安全警告：默认为 false，避免隐式使用不安全的兼容 IV</para>
	/// <para>生产环境应显式评估迁移风险，并在明确需要时临时开启</para>
	/// </remarks>
	public bool EnableLegacyDecryption { get; set; }

	/// <summary>
	/// 检查是否配置了有效密钥
	/// </summary>
	public bool HasKey => !string.IsNullOrEmpty(Key);
}
