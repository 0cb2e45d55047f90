namespace SyleZo.Core.Auth;

/// <summary>
/// 单条密码规则的验证结果
/// </summary>
public class PasswordRuleResult
{
    /// <summary>
    /// 是否通过验证
    /// </summary>
    public bool IsValid { get; private init; }

    /// <summary>
    /// 是否为警告（如 Dev 环境，不影响验证结果）
    /// </summary>
    public bool IsWarning { get; private init; }

    /// <summary>
    /// 错误信息
    /// </summary>
    public string? ErrorMessage { get; private init; }

    /// <summary>
    /// 警告信息（IsWarning 为 true 时使用）
    /// </summary>
    public string? WarningMessage { get; private init; }

    /// <summary>
    /// 对密码强度的贡献分数
    /// </summary>
    public int StrengthContribution { get; private init; }

    /// <summary>
    /// 创建成功结果
    /// </summary>
    /// <param name="strengthContribution">对密码强度的贡献分数（0-30）</param>
    public static PasswordRuleResult Success(int strengthContribution = 0) => new()
    {
        IsValid = true,
        StrengthContribution = strengthContribution
    };

    /// <summary>
    /// 创建失败结果
    /// </summary>
    public static PasswordRuleResult Fail(string errorMessage) => new()
    {
        IsValid = false,
        ErrorMessage = errorMessage
    };

    /// <summary>
    /// 创建警告结果（如 Dev 环境下的长度不足）
    /// 规则通过但提示警告
    /// </summary>
    public static PasswordRuleResult Warning(string warningMessage, int strengthContribution = 0) => new()
    {
        IsValid = true,
        IsWarning = true,
        WarningMessage = warningMessage,
        StrengthContribution = strengthContribution
    };
}
