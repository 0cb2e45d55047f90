/*
 * Checks a password for uppercase letters, lowercase letters, digits and special characters. It
 * fails on any class the options require that is missing, and otherwise scores 10 points for each
 * class present. Its Order of 20 places it after PasswordLengthRule in GetRules.
 */
namespace SyleZo.Core.Auth;

/// <summary>
/// 密码字符类型要求验证规则
/// 验证大写、小写、数字、特殊字符的组合
/// </summary>
public class PasswordCharacterTypeRule : IPasswordRule
{
    public string Name => "CharacterType";

    public int Order => 20;

    public PasswordRuleResult Validate(string password, PasswordValidationContext context)
    {
        var options = context.Options;
        var errors = new List<string>();
        // Each class present adds 10 whether it is required or not, so the score runs from 0 to
        // 40: "Abc123" with nothing required scores 30.
        var typeScore = 0;

        // 大写字母验证
        if (options.RequireUppercase)
        {
            // char.IsUpper, IsLower and IsDigit are Unicode-aware, so non-ASCII letters and digits
            // also count.
            if (!password.Any(char.IsUpper))
            {
                errors.Add("密码必须包含至少一个大写字母");
            }
            else
            {
                typeScore += 10;
            }
        }
        else if (password.Any(char.IsUpper))
        {
            typeScore += 10;
        }

        // 小写字母验证
        if (options.RequireLowercase)
        {
            if (!password.Any(char.IsLower))
            {
                errors.Add("密码必须包含至少一个小写字母");
            }
            else
            {
                typeScore += 10;
            }
        }
        else if (password.Any(char.IsLower))
        {
            typeScore += 10;
        }

        // 数字验证
        if (options.RequireDigit)
        {
            if (!password.Any(char.IsDigit))
            {
                errors.Add("密码必须包含至少一个数字");
            }
            else
            {
                typeScore += 10;
            }
        }
        else if (password.Any(char.IsDigit))
        {
            typeScore += 10;
        }

        // 特殊字符验证
        if (options.RequireSpecialChar)
        {
            if (!ContainsSpecialChar(password, options.SpecialChars))
            {
                errors.Add($"密码必须包含至少一个特殊字符 ({options.SpecialChars})");
            }
            else
            {
                typeScore += 10;
            }
        }
        else if (ContainsSpecialChar(password, options.SpecialChars))
        {
            typeScore += 10;
        }

        // All missing required classes are reported together in one message joined by "; ", and
        // the score is dropped on failure.
        if (errors.Count > 0)
        {
            return PasswordRuleResult.Fail(string.Join("; ", errors));
        }

        return PasswordRuleResult.Success(typeScore);
    }

    private static bool ContainsSpecialChar(string password, string specialChars)
    {
        // Matches if any single character of SpecialChars appears anywhere in the password.
        return password.IndexOfAny(specialChars.ToCharArray()) >= 0;
    }
}
