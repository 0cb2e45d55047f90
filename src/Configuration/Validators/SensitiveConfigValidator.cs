/*
 * Scans every configuration entry and warns when a key that looks sensitive holds a value
 * containing a common weak word. It never fails validation.
 */
using Microsoft.Extensions.Configuration;

namespace SyleZo.Core.Configuration.Validators;

/// <summary>
/// 敏感配置验证器
/// </summary>
public class SensitiveConfigValidator : IConfigValidator
{
    public string Name => "Sensitive";
    public int Order => 50;
    
    private static readonly string[] SensitivePatterns = 
    [
        "password", "secret", "key", "token", 
        "credential", "apikey", "api_key"
    ];
    
    private static readonly string[] WeakValues = 
    [
        "password", "123456", "admin", "secret", 
        "test", "dev", "default", "changeme"
    ];
    
    /// <inheritdoc />
    public ConfigValidationResult Validate(ConfigValidationContext context)
    {
        var warnings = new List<string>();
        
        var config = context.Configuration;
        
        // 检查配置中是否有弱值
        foreach (var kvp in config.AsEnumerable())
        {
            if (string.IsNullOrWhiteSpace(kvp.Value)) continue;
            
            var keyLower = kvp.Key.ToLowerInvariant();
            // This is a case-insensitive substring test on the whole key path, so "Jwt:SigningKey"
            // matches "key", as does any key containing those letters, such as "Monkey".
            var isSensitive = SensitivePatterns.Any(p => keyLower.Contains(p));
            
            if (isSensitive)
            {
                var valueLower = kvp.Value.ToLowerInvariant();
                // Values are also matched by substring, so "MyDevPassword1" is flagged through
                // "dev" or "password", not only exact weak values.
                if (WeakValues.Any(w => valueLower.Contains(w)))
                {
                    warnings.Add($"配置项 '{kvp.Key}' 可能使用了弱值");
                }
            }
        }
        
        return warnings.Count > 0 
            ? ConfigValidationResult.Warning(warnings, Name)
            : ConfigValidationResult.Success();
    }
}
