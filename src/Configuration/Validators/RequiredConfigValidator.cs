/*
 * Fails when any of the listed configuration keys is missing or blank, and reports every such key
 * rather than stopping at the first.
 */
using Microsoft.Extensions.Configuration;

namespace SyleZo.Core.Configuration.Validators;

/// <summary>
/// 必需配置验证器
/// </summary>
public class RequiredConfigValidator : IConfigValidator
{
    private readonly string[] _requiredKeys;
    private readonly string _sectionName;
    
    /// <summary>
    /// The section name only labels the result, giving "Required_Global" by default. Keys are still
    /// read as full configuration paths, not relative to that section.
    /// </summary>
    public string Name => $"Required_{_sectionName}";
    public int Order => 10;
    
    /// <summary>
    /// 初始化必需配置验证器
    /// </summary>
    /// <param name="requiredKeys">必需的配置键</param>
    /// <param name="sectionName">配置区域名称</param>
    public RequiredConfigValidator(string[] requiredKeys, string sectionName = "Global")
    {
        // A null key array throws here, while an empty one makes every check pass.
        _requiredKeys = requiredKeys ?? throw new ArgumentNullException(nameof(requiredKeys));
        _sectionName = sectionName;
    }
    
    /// <inheritdoc />
    public ConfigValidationResult Validate(ConfigValidationContext context)
    {
        var errors = new List<string>();
        
        foreach (var key in _requiredKeys)
        {
            var value = context.Configuration[key];
            if (string.IsNullOrWhiteSpace(value))
            {
                errors.Add($"配置项 '{key}' 不能为空");
            }
        }
        
        return errors.Count > 0 
            ? ConfigValidationResult.Fail(errors, Name)
            : ConfigValidationResult.Success();
    }
}
