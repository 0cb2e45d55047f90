namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// 密码哈希配置选项
/// </summary>
/// <remarks>
/// 支持从 appsettings.json 的 PasswordHasher 节点读取配置。
/// </remarks>
public class PasswordHasherOptions : Configuration.IConfigurableOptions
{
	/// <summary>
	/// 配置节名称
	/// </summary>
	public const string SectionName = "PasswordHasher";

	/// <summary>
	/// BCrypt 工作因子（4-31）
	/// </summary>
	/// <remarks>
	/// 默认为 12。值越大安全性越高，但计算时间也越长。
	/// </remarks>
	public int WorkFactor { get; set; } = 12;
}
