/*
 * Checks JWT settings and adds one message to the errors list for each broken rule instead of
 * stopping at the first. The key is judged first, and then the token lifetimes and clock skew are
 * checked on their own, so a bad key and a bad lifetime are both reported.
 */
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Auth;

/// <summary>
/// JWT 配置校验器
/// </summary>
public class JwtOptionsValidator : OptionsValidator<JwtOptions>
{
    protected override void ValidateCore(JwtOptions options, List<string> errors)
    {
        // ========== JWT 密钥强度校验 ==========

        var keyValidation = options.ValidateKey();
        // At most one key message is added. An invalid key reports its own message, Weak always
        // fails with the analysis issues, and Medium fails only when RequireStrongKey is set.
        if (!keyValidation.IsValid)
        {
            errors.Add(keyValidation.ErrorMessage!);
        }
        else if (keyValidation.Strength == KeyStrength.Weak)
        {
            var analysis = options.AnalyzeKeyStrength();
            errors.Add($"密钥强度不足: {string.Join("; ", analysis.Issues)}");
        }
        else if (keyValidation.Strength == KeyStrength.Medium && options.RequireStrongKey)
        {
            var analysis = options.AnalyzeKeyStrength();
            errors.Add($"RequireStrongKey=true 但密钥强度为 Medium: {string.Join("; ", analysis.Issues)}");
        }

        if (options.AccessTokenLifetimeSeconds <= 0)
        {
            errors.Add($"AccessTokenLifetimeSeconds 必须大于 0，当前: {options.AccessTokenLifetimeSeconds}");
        }
        if (options.RefreshTokenLifetimeSeconds <= 0)
        {
            errors.Add($"RefreshTokenLifetimeSeconds 必须大于 0，当前: {options.RefreshTokenLifetimeSeconds}");
        }
        // A skew of zero is allowed and only negative values are rejected, while both lifetimes
        // must be at least 1.
        if (options.ClockSkewSeconds < 0)
        {
            errors.Add($"ClockSkewSeconds 不能为负数，当前: {options.ClockSkewSeconds}");
        }
    }
}
