/*
 * Checks named connection strings in configuration. Each one must be non-blank, and one that
 * carries a password without Encrypt=True gives a warning. Any error takes priority, so an error
 * result hides the warnings.
 */
using Microsoft.Extensions.Configuration;

namespace SyleZo.Core.Configuration.Validators;

/// <summary>
/// 连接字符串验证器
/// </summary>
public class ConnectionStringValidator : IConfigValidator
{
    private readonly string[] _connectionNames;
    
    public string Name => "ConnectionStrings";
    public int Order => 20;
    
    /// <summary>
    /// 初始化连接字符串验证器
    /// </summary>
    /// <param name="connectionNames">连接字符串名称</param>
    public ConnectionStringValidator(params string[] connectionNames)
    {
        // With no names given, only the connection string named Default is checked.
        _connectionNames = connectionNames.Length > 0 ? connectionNames : new[] { "Default" };
    }
    
    /// <inheritdoc />
    public ConfigValidationResult Validate(ConfigValidationContext context)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        
        foreach (var name in _connectionNames)
        {
            var connectionString = context.Configuration.GetConnectionString(name);
            
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                errors.Add($"连接字符串 '{name}' 不能为空");
                // A blank string is only reported as missing, and the password check is skipped
                // for it.
                continue;
            }
            
            // 检查是否包含敏感信息
            if (connectionString.Contains("password=", StringComparison.OrdinalIgnoreCase) ||
                connectionString.Contains("pwd=", StringComparison.OrdinalIgnoreCase))
            {
                // 警告：密码在连接字符串中
                if (!connectionString.Contains("Encrypt=True", StringComparison.OrdinalIgnoreCase))
                {
                    // This is a case-insensitive substring search, so "Encrypt=True" anywhere in
                    // the string, even inside another key's value, suppresses this warning.
                    warnings.Add($"连接字符串 '{name}' 包含密码但未启用加密传输");
                }
            }
        }
        
        // When both are present, the result carries only the errors.
        if (errors.Count > 0)
            return ConfigValidationResult.Fail(errors, Name);
        
        if (warnings.Count > 0)
            return ConfigValidationResult.Warning(warnings, Name);
        
        return ConfigValidationResult.Success();
    }
}
