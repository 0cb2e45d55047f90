/*
 * Checks that each given configuration key, when set, holds an absolute URI. Malformed values are
 * errors, while non-HTTP(S) schemes and, outside Development, anything but HTTPS give warnings.
 * Blank keys are skipped, and any error hides the warnings.
 */
using Microsoft.Extensions.Configuration;

namespace SyleZo.Core.Configuration.Validators;

/// <summary>
/// URL配置验证器
/// </summary>
public class UrlConfigValidator : IConfigValidator
{
    private readonly string[] _urlKeys;
    
    public string Name => "Urls";
    public int Order => 30;
    
    /// <summary>
    /// 初始化URL验证器
    /// </summary>
    /// <param name="urlKeys">URL配置键</param>
    public UrlConfigValidator(params string[] urlKeys)
    {
        _urlKeys = urlKeys;
    }
    
    /// <inheritdoc />
    public ConfigValidationResult Validate(ConfigValidationContext context)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        
        foreach (var key in _urlKeys)
        {
            var value = context.Configuration[key];
            if (string.IsNullOrWhiteSpace(value))
            {
                continue; // 允许为空
            }
            
            // 验证URL格式
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            {
                // Relative paths such as "/api" fail here, because only absolute URIs are
                // accepted.
                errors.Add($"配置项 '{key}' 不是有效的URL: {value}");
                continue;
            }
            
            // 验证协议
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            {
                warnings.Add($"配置项 '{key}' 使用非HTTP(S)协议: {uri.Scheme}");
            }
            
            // 非开发环境检查HTTPS
            if (uri.Scheme != Uri.UriSchemeHttps && !string.Equals(context.EnvironmentName, "Development", StringComparison.OrdinalIgnoreCase))
            {
                // This check is independent of the previous one, so an ftp URL outside Development
                // gets two warnings. An http URL passes only when the environment name is
                // Development, in any case, and a null environment name counts as non-Development.
                warnings.Add($"配置项 '{key}' 未使用HTTPS协议");
            }
        }
        
        if (errors.Count > 0)
            return ConfigValidationResult.Fail(errors, Name);
        
        if (warnings.Count > 0)
            return ConfigValidationResult.Warning(warnings, Name);
        
        return ConfigValidationResult.Success();
    }
}
