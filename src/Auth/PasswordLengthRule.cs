/*
 * Rejects passwords shorter than MinLength or longer than MaxLength and otherwise gives a length
 * score. Its Order of 10 puts it before PasswordCharacterTypeRule in GetRules.
 */
namespace SyleZo.Core.Auth;

/// <summary>
/// 密码长度验证规则
/// </summary>
public class PasswordLengthRule : IPasswordRule
{
    public string Name => "PasswordLength";

    public int Order => 10;

    public PasswordRuleResult Validate(string password, PasswordValidationContext context)
    {
        var options = context.Options;

        // Length counts UTF-16 code units, so a character outside the BMP counts as two.
        if (password.Length < options.MinLength)
        {
            return PasswordRuleResult.Fail($"密码长度不能少于 {options.MinLength} 个字符，当前: {password.Length}");
        }

        if (password.Length > options.MaxLength)
        {
            return PasswordRuleResult.Fail($"密码长度不能超过 {options.MaxLength} 个字符，当前: {password.Length}");
        }

        // 长度得分：每2个字符得3分，最高30分
        var score = Math.Min(30, password.Length / 2 * 3);

        // Integer division halves the length first, so 9 characters give 4*3 = 12, and 20 or more
        // characters reach the cap of 30.
        return PasswordRuleResult.Success(score);
    }
}
