namespace SyleZo.Core.Auth;

/// <summary>
/// 密码规则接口
/// </summary>
public interface IPasswordRule
{
    /// <summary>
    /// 规则名称（用于标识和验证结果）
    /// </summary>
    string Name { get; }

    /// <summary>
    /// 验证顺序（数值越小越先执行）
    /// </summary>
    int Order { get; }

    /// <summary>
    /// 验证密码
    /// </summary>
    PasswordRuleResult Validate(string password, PasswordValidationContext context);
}
