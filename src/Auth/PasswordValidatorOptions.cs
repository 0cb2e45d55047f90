using SyleZo.Core.Configuration;

namespace SyleZo.Core.Auth;

/// <summary>
/// 密码复杂度验证配置（配置节 "Validation:Password"）
/// </summary>
public class PasswordValidatorOptions : IConfigurableOptions<PasswordValidatorOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "Validation:Password";

    /// <summary>
    /// 最小长度
    /// </summary>
    public int MinLength { get; set; } = 8;

    /// <summary>
    /// 最大长度
    /// </summary>
    public int MaxLength { get; set; } = 128;

    /// <summary>
    /// 最少不同字符数
    /// </summary>
    public int MinUniqueChars { get; set; } = 4;

    /// <summary>
    /// 是否要求大写字母
    /// </summary>
    public bool RequireUppercase { get; set; } = true;

    /// <summary>
    /// 是否要求小写字母
    /// </summary>
    public bool RequireLowercase { get; set; } = true;

    /// <summary>
    /// 是否要求数字
    /// </summary>
    public bool RequireDigit { get; set; } = true;

    /// <summary>
    /// 是否要求特殊字符
    /// </summary>
    public bool RequireSpecialChar { get; set; } = true;

    /// <summary>
    /// 允许的特殊字符
    /// </summary>
    public string SpecialChars { get; set; } = "!@#$%^&*()_+-=[]{}|;:,.<>?";

    /// <summary>
    /// 禁用词（不区分大小写的包含匹配）
    /// </summary>
    public List<string> Blacklist { get; set; } = ["password", "123456", "qwerty", "admin"];

    /// <inheritdoc />
    Type IConfigurableOptions<PasswordValidatorOptions>.ValidatorType => typeof(PasswordValidatorOptionsValidator);
}

/// <summary>
/// 密码验证结果（由各条 <see cref="PasswordRuleResult"/> 汇总）
/// </summary>
public class PasswordValidationResult
{
    /// <summary>
    /// 是否通过验证
    /// </summary>
    public bool IsValid { get; private init; }

    /// <summary>
    /// 强度评分（0-100）
    /// </summary>
    public int Score { get; private init; }

    /// <summary>
    /// 错误信息
    /// </summary>
    public IReadOnlyList<string> Errors { get; private init; } = [];

    /// <summary>
    /// 警告信息
    /// </summary>
    public IReadOnlyList<string> Warnings { get; private init; } = [];

    /// <summary>
    /// 创建失败结果
    /// </summary>
    public static PasswordValidationResult Fail(IEnumerable<string> errors) => new() { IsValid = false, Errors = errors.ToList() };

    /// <summary>
    /// 创建成功结果
    /// </summary>
    public static PasswordValidationResult Success(int score, IEnumerable<string>? warnings = null) =>
        new() { IsValid = true, Score = score, Warnings = warnings?.ToList() ?? [] };
}
