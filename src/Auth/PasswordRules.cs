/*
 * Defines independent password checks, each implementing IPasswordRule with a Name, an Order value
 * (30 through 80 here) and a Validate method that reads the password and a
 * PasswordValidationContext. Each rule either fails the password, passes it with an optional
 * score, or returns a warning that carries a negative number (-10 or -5) with its message. Only
 * the unique-character and blacklist rules read context.Options, and only the user-info rule reads
 * the username and email. The consecutive-character and digit-sequence rules take their window
 * size from the constructor instead of the context.
 */
namespace SyleZo.Core.Auth;

/// <summary>
/// 密码唯一字符规则。
/// </summary>
public class PasswordUniqueCharsRule : IPasswordRule
{
    public string Name => "UniqueChars";
    public int Order => 30;

    public PasswordRuleResult Validate(string password, PasswordValidationContext context)
    {
        // Distinct uses the default char comparison, so it is case-sensitive and "aA" counts as
        // two distinct characters.
        var uniqueCount = password.Distinct().Count();

        if (uniqueCount < context.Options.MinUniqueChars)
        {
            return PasswordRuleResult.Fail(
                $"密码必须包含至少 {context.Options.MinUniqueChars} 个不同的字符，当前: {uniqueCount}");
        }

        // Scales the distinct ratio to 0–20 with truncation: "aabb" gives 2 / 4 * 20 = 10, and a
        // password with no repeated character gets the full 20.
        var score = (int)((double)uniqueCount / password.Length * 20);
        return PasswordRuleResult.Success(score);
    }
}

/// <summary>
/// 密码黑名单规则。
/// </summary>
public class PasswordBlacklistRule : IPasswordRule
{
    public string Name => "Blacklist";
    public int Order => 40;

    public PasswordRuleResult Validate(string password, PasswordValidationContext context)
    {
        var lowerPassword = password.ToLowerInvariant();
        // Matching is a case-insensitive substring test, so an entry "password" rejects
        // "MyPassword1"; a single hit is enough to fail the rule.
        if (context.Options.Blacklist.Any(b => lowerPassword.Contains(b.ToLowerInvariant())))
        {
            return PasswordRuleResult.Fail("密码包含禁用的词汇或过于简单");
        }
        return PasswordRuleResult.Success();
    }
}

/// <summary>
/// 密码连续字符规则。
/// </summary>
public class PasswordConsecutiveCharsRule : IPasswordRule
{
    public string Name => "ConsecutiveChars";
    public int Order => 50;

    private readonly int _maxConsecutive;

    public PasswordConsecutiveCharsRule(int maxConsecutive = 3)
    {
        _maxConsecutive = maxConsecutive;
    }

    public PasswordRuleResult Validate(string password, PasswordValidationContext context)
    {
        if (HasConsecutiveChars(password, _maxConsecutive))
        {
            // A run only produces a warning with -10; it never fails the password.
            return PasswordRuleResult.Warning(
                $"密码包含 {_maxConsecutive} 个及以上连续相同字符", -10);
        }
        return PasswordRuleResult.Success();
    }

    private static bool HasConsecutiveChars(string password, int count)
    {
        if (password.Length < count) return false;

        // Slides a window of count characters and compares each one to the window's first: "xaaay"
        // with count 3 matches at i = 1, while a password shorter than the window returns false
        // before the loop.
        for (var i = 0; i <= password.Length - count; i++)
        {
            var allSame = true;
            for (var j = 1; j < count; j++)
            {
                if (password[i + j] != password[i])
                {
                    allSame = false;
                    break;
                }
            }
            if (allSame) return true;
        }
        return false;
    }
}

/// <summary>
/// 密码键盘序列规则。
/// </summary>
public class PasswordKeyboardSequenceRule : IPasswordRule
{
    public string Name => "KeyboardSequence";
    public int Order => 60;

    /// <summary>
    /// The lowercased password is matched against these fixed rows by substring, so "QWERTY1" hits
    /// "qwerty".
    /// </summary>
    private static readonly string[] Sequences =
    [
        "qwerty", "asdfgh", "zxcvbn", "qwertz", "azerty",
        "123456", "234567", "345678", "456789", "567890"
    ];

    public PasswordRuleResult Validate(string password, PasswordValidationContext context)
    {
        var lower = password.ToLowerInvariant();
        if (Sequences.Any(s => lower.Contains(s)))
        {
            return PasswordRuleResult.Warning("密码包含键盘序列", -10);
        }
        return PasswordRuleResult.Success();
    }
}

/// <summary>
/// 密码数字序列规则。
/// </summary>
public class PasswordDigitSequenceRule : IPasswordRule
{
    public string Name => "DigitSequence";
    public int Order => 70;

    private readonly int _sequenceLength;

    public PasswordDigitSequenceRule(int sequenceLength = 3)
    {
        _sequenceLength = sequenceLength;
    }

    public PasswordRuleResult Validate(string password, PasswordValidationContext context)
    {
        if (HasSequentialDigits(password, _sequenceLength))
        {
            return PasswordRuleResult.Warning("密码包含连续递增或递减的数字序列", -10);
        }
        return PasswordRuleResult.Success();
    }

    private bool HasSequentialDigits(string password, int count)
    {
        if (password.Length < count) return false;

        // Each window must be all digits, with every neighbour differing by exactly +1 or every
        // neighbour by exactly -1. Both flags start true and any other step clears them. With
        // count 3, "a321b" matches "321" at i = 1, while "135" (step 2) and "890" (steps 1 then
        // -9) do not.
        for (var i = 0; i <= password.Length - count; i++)
        {
            var allDigits = true;
            var isSequential = true;
            var isDescending = true;

            for (var j = 1; j < count; j++)
            {
                if (!char.IsDigit(password[i + j - 1]) || !char.IsDigit(password[i + j]))
                {
                    allDigits = false;
                    break;
                }

                var diff = password[i + j] - password[i + j - 1];
                if (diff != 1) isSequential = false;
                if (diff != -1) isDescending = false;
            }

            if (allDigits && (isSequential || isDescending)) return true;
        }

        return false;
    }
}

/// <summary>
/// 密码用户信息规则。
/// </summary>
public class PasswordUserInfoRule : IPasswordRule
{
    public string Name => "UserInfo";
    public int Order => 80;

    public PasswordRuleResult Validate(string password, PasswordValidationContext context)
    {
        var lower = password.ToLowerInvariant();
        var warnings = new List<string>();

        // The username check is a case-insensitive substring test and is skipped when the username
        // is null or empty.
        if (!string.IsNullOrEmpty(context.Username) &&
            lower.Contains(context.Username.ToLowerInvariant()))
        {
            warnings.Add("密码包含用户名");
        }

        if (!string.IsNullOrEmpty(context.Email))
        {
            // Only the local part before the first '@' is compared against the lowercased
            // password.
            var emailParts = context.Email.Split('@');
            if (emailParts.Length > 0 && lower.Contains(emailParts[0].ToLowerInvariant()))
            {
                warnings.Add("密码包含邮箱地址");
            }
        }

        if (warnings.Count > 0)
        {
            // Both findings can apply together; they are joined with "; " into a single warning
            // carrying -5.
            return PasswordRuleResult.Warning(string.Join("; ", warnings), -5);
        }

        return PasswordRuleResult.Success();
    }
}
