/*
 * Flags debug-style settings when the environment is Production: a Debug or DetailedErrors value
 * of true, in any case, adds a warning. It only produces warnings or success, since nothing adds
 * to the errors list.
 */
using Microsoft.Extensions.Configuration;

namespace SyleZo.Core.Configuration.Validators;

/// <summary>
/// 环境特定配置验证器
/// </summary>
public class EnvironmentConfigValidator : IConfigValidator
{
    public string Name => "Environment";
    public int Order => 5;
    
    /// <inheritdoc />
    public ConfigValidationResult Validate(ConfigValidationContext context)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        
        // The context's environment name takes precedence, and the ASPNETCORE_ENVIRONMENT
        // configuration key is read only when that name is null. Any value other than Production,
        // including null, skips all checks.
        var env = context.EnvironmentName ?? context.Configuration["ASPNETCORE_ENVIRONMENT"];
        
        // 生产环境特殊检查
        if (string.Equals(env, "Production", StringComparison.OrdinalIgnoreCase))
        {
            // 检查是否禁用调试
            if (string.Equals(context.Configuration["Debug"], "true", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add("生产环境不应启用 Debug 模式");
            }
            
            // 检查详细错误
            if (string.Equals(context.Configuration["DetailedErrors"], "true", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add("生产环境不应启用 DetailedErrors");
            }
        }
        
        if (errors.Count > 0)
            return ConfigValidationResult.Fail(errors, Name);
        
        if (warnings.Count > 0)
            return ConfigValidationResult.Warning(warnings, Name);
        
        return ConfigValidationResult.Success();
    }
}
