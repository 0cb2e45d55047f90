namespace SyleZo.Core.Auth;

/// <summary>
/// 密钥强度级别
/// </summary>
/// <remarks>
/// 根据安全策略定义的密钥强度要求：
/// - Weak: 仅满足基本长度要求
/// - Medium: 需要大小写字母和数字组合
/// - Strong: 需要大小写字母、数字和特殊字符，不能包含常见弱模式
/// </remarks>
public enum KeyStrength
{
    /// <summary>
    /// 弱强度：仅需满足长度要求
    /// </summary>
    /// <remarks>
    /// 弱强度适用于对安全性要求较低的场景，如内部测试环境。
    /// 对应验证规则：长度 >= <see cref="SecurityPolicyOptions.MinLength"/>
    /// </remarks>
    Weak,

    /// <summary>
    /// 中等强度：需要大小写字母和数字组合
    /// </summary>
    /// <remarks>
    /// 中等强度要求密钥同时包含：
    /// - 大写字母 (A-Z)
    /// - 小写字母 (a-z)
    /// - 数字 (0-9)
    ///
    /// 对应验证规则：
    /// - <see cref="SecurityPolicyOptions.RequireLowercase"/> = true
    /// - <see cref="SecurityPolicyOptions.RequireUppercase"/> = true
    /// - <see cref="SecurityPolicyOptions.RequireDigit"/> = true
    /// </remarks>
    Medium,

    /// <summary>
    /// 高强度：需要大小写字母、数字和特殊字符，不能包含常见弱模式
    /// </summary>
    /// <remarks>
    /// 强强度是最严格的级别，要求密钥同时包含：
    /// - 大写字母 (A-Z)
    /// - 小写字母 (a-z)
    /// - 数字 (0-9)
    /// - 特殊字符 (如 !@#$%^&*()_+-=[\]{};'\":\\|,.<>/?)
    ///
    /// 此外还会检查：
    /// - 不能包含连续重复字符（如 "aaa", "111"）
    /// - 建议不以数字结尾
    /// - 不能是常见弱密码（如 "password", "123456"）
    ///
    /// 对应验证规则：
    /// - <see cref="SecurityPolicyOptions.RequireSpecialChar"/> = true
    /// </remarks>
    Strong
}
