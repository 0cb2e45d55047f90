using SyleZo.Core.Configuration;

namespace SyleZo.Core.Auth;

/// <summary>
/// 验证码配置
/// </summary>
public class VerificationCodeOptions : IConfigurableOptions, IConfigurableOptions<VerificationCodeOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "VerificationCode";

    /// <summary>
    /// Links these options to their validator, so bad values are reported when the options are
    /// validated.
    /// </summary>
    Type IConfigurableOptions<VerificationCodeOptions>.ValidatorType => typeof(VerificationCodeOptionsValidator);

    /// <summary>
    /// 是否启用验证码功能
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 验证码长度
    /// </summary>
    public int CodeLength { get; set; } = 6;

    /// <summary>
    /// 验证码有效期（秒）
    /// </summary>
    public int ExpirationSeconds { get; set; } = 300;

    /// <summary>
    /// 最大验证尝试次数
    /// </summary>
    public int MaxAttempts { get; set; } = 5;

    /// <summary>
    /// 使用哈希键存储（防止枚举攻击）
    /// </summary>
    public bool UseHashedKey { get; set; } = true;

    /// <summary>
    /// 发送间隔（秒）- 同一接收方的最小发送间隔
    /// </summary>
    public int SendIntervalSeconds { get; set; } = 60;

    /// <summary>
    /// 每日最大发送次数 - 每个接收方每天的最大发送次数
    /// </summary>
    public int MaxDailyCount { get; set; } = 10;

    /// <summary>
    /// 验证码字符集
    /// </summary>
    public string CharacterSet { get; set; } = "0123456789";

    /// <summary>
    /// 验证码是否忽略大小写
    /// </summary>
    public bool IgnoreCase { get; set; } = true;
}
