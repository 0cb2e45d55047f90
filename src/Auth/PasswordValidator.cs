/*
 * Checks a password against PasswordValidatorOptions in one pass and, when it passes, rates its
 * strength from 0 to 100. Validate gathers every hard failure (length bounds, required character
 * classes, distinct-character minimum, blacklist) into one list, so callers see all problems at
 * once; any error ends the call with no score. On success, CalculateStrengthScore adds points for
 * length, character classes and diversity and subtracts for repeats, digit runs and keyboard rows.
 * AddWarnings then turns the score and some of the same pattern checks into advisory messages. The
 * helpers here are private copies and do not call the rule classes.
 */
using Microsoft.Extensions.Options;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Logging;

namespace SyleZo.Core.Auth;

/// <summary>
/// 密码验证器。
/// Internal: 外部通过 IPasswordValidator 接口使用。
/// </summary>
internal sealed class PasswordValidator : IPasswordValidator
{
    private static readonly ILogger Logger = Log.ForContext<PasswordValidator>();
    
    private readonly PasswordValidatorOptions _options;

    public PasswordValidator(IOptions<PasswordValidatorOptions> options)
    {
        // Options are read once here, so this instance keeps the values it saw at construction.
        _options = options.Value;
    }

    /// <inheritdoc />
    public PasswordValidationResult Validate(string password)
    {
        // Null or empty input throws instead of producing a length error.
        ArgumentException.ThrowIfNullOrEmpty(password);

        var errors = new List<string>();
        var warnings = new List<string>();

        // 长度检查
        if (password.Length < _options.MinLength)
        {
            errors.Add($"密码长度不能少于 {_options.MinLength} 个字符，当前: {password.Length}");
        }

        if (password.Length > _options.MaxLength)
        {
            errors.Add($"密码长度不能超过 {_options.MaxLength} 个字符，当前: {password.Length}");
        }

        // 字符类型检查
        if (_options.RequireUppercase && !ContainsUppercase(password))
        {
            errors.Add("密码必须包含至少一个大写字母");
        }

        if (_options.RequireLowercase && !ContainsLowercase(password))
        {
            errors.Add("密码必须包含至少一个小写字母");
        }

        if (_options.RequireDigit && !ContainsDigit(password))
        {
            errors.Add("密码必须包含至少一个数字");
        }

        // Only characters listed in SpecialChars count as special, and the error message echoes
        // that list.
        if (_options.RequireSpecialChar && !ContainsSpecialChar(password, _options.SpecialChars))
        {
            errors.Add("密码必须包含至少一个特殊字符 (" + _options.SpecialChars + ")");
        }

        // 唯一字符检查
        var uniqueCount = password.Distinct().Count();
        if (uniqueCount < _options.MinUniqueChars)
        {
            errors.Add($"密码必须包含至少 {_options.MinUniqueChars} 个不同的字符，当前: {uniqueCount}");
        }

        // 黑名单检查
        var lowerPassword = password.ToLowerInvariant();
        if (_options.Blacklist.Any(b => lowerPassword.Contains(b.ToLowerInvariant())))
        {
            errors.Add("密码包含禁用的词汇或过于简单");
        }

        // Any error returns here, so the score and warnings are computed only for passwords that
        // meet every requirement.
        if (errors.Count > 0)
        {
            Logger.Debug("密码验证失败: {ErrorCount} 个错误", errors.Count);
            return PasswordValidationResult.Fail(errors);
        }

        // 计算强度评分
        var score = CalculateStrengthScore(password);

        // 添加警告信息
        AddWarnings(password, warnings, score);

        Logger.Debug("密码验证成功: 强度评分={Score}", score);
        return PasswordValidationResult.Success(score, warnings);
    }

    /// <inheritdoc />
    public Task<PasswordValidationResult> ValidateAsync(string password, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once up front. Validate then runs synchronously, so a null or
        // empty password throws directly to the caller rather than inside the returned task.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Validate(password));
    }

    /// <summary>
    /// 计算密码强度评分（0-100，分数越高越强）
    /// </summary>
    private int CalculateStrengthScore(string password)
    {
        // Integer division makes the length part grow by 3 for every two characters: 9 characters
        // give 4 * 3 = 12, and 20 or more reach the cap of 30.
        var score = 0;

        // 长度评分（最高 30 分）
        score += Math.Min(30, password.Length / 2 * 3);

        // 字符类型评分
        if (ContainsUppercase(password)) score += 10;
        if (ContainsLowercase(password)) score += 10;
        if (ContainsDigit(password)) score += 10;
        if (ContainsSpecialChar(password, _options.SpecialChars)) score += 10;

        // 字符多样性评分
        var uniqueRatio = (double)password.Distinct().Count() / password.Length;
        score += (int)(uniqueRatio * 20);

        // 减分项
        if (HasConsecutiveChars(password, 3)) score -= 10;
        if (HasSequentialDigits(password, 3)) score -= 10;
        if (HasKeyboardSequence(password)) score -= 10;

        // Clamps to 0–100; before penalties the parts add to at most 30 + 40 + 20 = 90. Example:
        // "Abcdef1357", assuming SpecialChars holds none of its characters, scores 15 + 30 + 20 =
        // 65 with no penalties, since "135" steps by 2.
        return Math.Max(0, Math.Min(100, score));
    }

    private static bool ContainsUppercase(string password) => password.Any(char.IsUpper);
    private static bool ContainsLowercase(string password) => password.Any(char.IsLower);
    private static bool ContainsDigit(string password) => password.Any(char.IsDigit);

    private static bool ContainsSpecialChar(string password, string specialChars)
    {
        // An empty SpecialChars gives an empty array, so no character counts as special.
        return password.IndexOfAny(specialChars.ToCharArray()) >= 0;
    }

    private static bool HasConsecutiveChars(string password, int count)
    {
        // Same sliding-window check as PasswordConsecutiveCharsRule; every caller here passes a
        // window of three.
        if (password.Length < count) return false;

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

    private static bool HasSequentialDigits(string password, int count)
    {
        // Same ascending-or-descending digit window as PasswordDigitSequenceRule; here it only
        // lowers the score, and AddWarnings gives it no warning of its own.
        if (password.Length < count) return false;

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

    private static bool HasKeyboardSequence(string password)
    {
        // The array is rebuilt on every call and matched by substring against the lowercased
        // password.
        var sequences = new[]
        {
            "qwerty", "asdfgh", "zxcvbn", "qwertz", "azerty",
            "123456", "234567", "345678", "456789", "567890"
        };
        var lower = password.ToLowerInvariant();
        return sequences.Any(s => lower.Contains(s));
    }

    private void AddWarnings(string password, List<string> warnings, int score)
    {
        // Bands: below 40 is weak, 40–69 is medium, and 70 or above adds no strength warning; the
        // 65 example above gets the medium message.
        if (score < 40)
        {
            warnings.Add("密码强度较弱，建议增加复杂度");
        }
        else if (score < 70)
        {
            warnings.Add("密码强度中等，可以进一步增强");
        }

        // Pattern warnings are added independently of the band, so one password can get a band
        // warning plus one or two pattern warnings.
        if (HasConsecutiveChars(password, 3))
            warnings.Add("密码包含连续相同字符");

        if (HasKeyboardSequence(password))
            warnings.Add("密码包含键盘序列");
    }
}
