using SyleZo.Core.Configuration;

namespace SyleZo.Core.Security;

/// <summary>
/// 安全全局配置
/// 配置节：Security
/// </summary>
public class SecurityOptions : IConfigurableOptions
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "Security";

    /// <summary>
    /// 是否启用字段加密（默认：false）
    /// 开启后需配置 FieldEncryption:Key
    /// </summary>
    public bool EnableEncryption { get; set; } = false;

    /// <summary>
    /// [已废弃] 是否启用敏感信息检测（默认：false）
    /// SensitiveDetection 模块已移除，此属性不再生效。
    /// </summary>
    [Obsolete("SensitiveDetection 模块已移除，此属性不再生效。")]
    public bool EnableSensitiveDetection { get; set; } = false;

    /// <summary>
    /// 是否启用数据脱敏（默认：true）
    /// </summary>
    public bool EnableDataMasking { get; set; } = true;

    /// <summary>
    /// 是否启用密码哈希（默认：true）
    /// </summary>
    public bool EnablePasswordHasher { get; set; } = true;
}
