/*
 * Checks that each given configuration key, if set, holds an integer port number from 1 to 65535.
 * Only errors are produced, one per bad key.
 */
using Microsoft.Extensions.Configuration;

namespace SyleZo.Core.Configuration.Validators;

/// <summary>
/// 端口号配置验证器
/// </summary>
public class PortConfigValidator : IConfigValidator
{
    private readonly string[] _portKeys;
    
    public string Name => "Ports";
    public int Order => 40;
    
    /// <summary>
    /// 初始化端口号验证器
    /// </summary>
    /// <param name="portKeys">端口配置键</param>
    public PortConfigValidator(params string[] portKeys)
    {
        // With no keys passed, the array is empty and Validate always succeeds.
        _portKeys = portKeys;
    }
    
    /// <inheritdoc />
    public ConfigValidationResult Validate(ConfigValidationContext context)
    {
        var errors = new List<string>();
        
        foreach (var key in _portKeys)
        {
            var value = context.Configuration[key];
            // Unset or blank keys are treated as optional and pass.
            if (string.IsNullOrWhiteSpace(value))
                continue;
            
            if (!int.TryParse(value, out var port))
            {
                errors.Add($"配置项 '{key}' 不是有效的端口号: {value}");
                continue;
            }
            
            // For example, "8080" passes, "0" and "70000" fail this range check, and "http"
            // already failed parsing above.
            if (port < 1 || port > 65535)
            {
                errors.Add($"配置项 '{key}' 端口号超出范围 (1-65535): {port}");
            }
        }
        
        return errors.Count > 0 
            ? ConfigValidationResult.Fail(errors, Name)
            : ConfigValidationResult.Success();
    }
}
