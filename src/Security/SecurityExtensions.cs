/*
 * Binds SecurityOptions and the sub-module options, then registers singleton factories that pick
 * an implementation from the SecurityOptions switches. TryAddSingleton keeps registrations made
 * earlier. Factories run on first resolve, so, for example, a missing field-encryption key only
 * fails when IFieldEncryptor is first requested. EncryptedFieldHandler receives whichever
 * IFieldEncryptor was chosen, and SecurityService answers enable-checks by feature name.
 */
using SyleZo.Core.Logging;
using SyleZo.Core.Security.DataMasking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Security.Encryption;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Security;

/// <summary>
/// 安全扩展方法
/// </summary>
public static class SecurityExtensions
{
    /// <summary>
    /// 添加ETure安全服务
    /// 注入：
    /// - 数据脱敏（DataMasker / NullDataMasker）
    /// - 字段加密（AesFieldEncryptor / NullFieldEncryptor）
    /// - 密码哈希（BcryptPasswordHasher）
    /// 示例：
    /// - services.AddSyleZoSecurity(options => options.EnableEncryption = true) // 启用字段加密
    /// </summary>
    public static IServiceCollection AddSyleZoSecurity(this IServiceCollection services, Action<SecurityOptions>? configure = null)
    {
        // 先配置基础选项（手动传入避免静态方法 null 问题）
        services.AddConfigurableOptions<SecurityOptions>(null);

        if (configure != null)
        {
            // Runs after the binding registered above, in options registration order, so the
            // callback can override bound values.
            services.Configure(configure);
        }

        // 配置子模块选项（传入 null 确保使用依赖注入的 IConfiguration）
        services.AddConfigurableOptions<DataMaskingOptions>(null);
        services.AddConfigurableOptions<FieldEncryptionOptions>(null);
        services.AddConfigurableOptions<PasswordHasherOptions>(null);

        services.TryAddSingleton<ISecurityService>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<SecurityOptions>>().Value;
            return new SecurityService(options);
        });

        services.TryAddSingleton<IDataMasker>(sp =>
        {
            var securityOptions = sp.GetRequiredService<IOptions<SecurityOptions>>().Value;
            // When disabled, callers get a no-op masker instead of a missing service.
            if (!securityOptions.EnableDataMasking)
            {
                return new NullDataMasker();
            }
            
            var maskingOptions = sp.GetRequiredService<IOptions<DataMaskingOptions>>();
            return new DataMasker(maskingOptions);
        });

        services.TryAddSingleton<IFieldEncryptor>(sp =>
        {
            var securityOptions = sp.GetRequiredService<IOptions<SecurityOptions>>().Value;
            var encryptionOptionsAccessor = sp.GetService<IOptions<FieldEncryptionOptions>>();
            
            // GetService returns null when no options accessor is registered; that case also falls
            // back to the no-op encryptor.
            if (!securityOptions.EnableEncryption || encryptionOptionsAccessor == null)
            {
                Log.Debug("[Security] 字段加密已禁用");
                return new NullFieldEncryptor();
            }

            Log.Debug("[Security] 字段加密服务已注册");
            // AesFieldEncryptor checks the key in its constructor, so a missing key throws here,
            // on first resolve.
            return new AesFieldEncryptor(encryptionOptionsAccessor);
        });

        services.TryAddSingleton<IPasswordHasher>(sp =>
        {
            var securityOptions = sp.GetRequiredService<IOptions<SecurityOptions>>().Value;
            if (!securityOptions.EnablePasswordHasher)
            {
                Log.Debug("[Security] 密码哈希已禁用");
                // Even when disabled, a BCrypt hasher with work factor 12 is returned, and
                // PasswordHasherOptions is not read.
                return new BcryptPasswordHasher(12);
            }
            var hasherOptions = sp.GetRequiredService<IOptions<PasswordHasherOptions>>().Value;
            Log.Debug("[Security] 密码哈希服务已注册");
            return new BcryptPasswordHasher(hasherOptions.WorkFactor);
        });

        services.TryAddSingleton<IEncryptedFieldHandler>(sp =>
        {
            // Resolving the handler also resolves IFieldEncryptor, so any key error from that
            // factory surfaces here.
            return new EncryptedFieldHandler(sp.GetRequiredService<IFieldEncryptor>());
        });

        Log.Information("[Security] SyleZo Security 服务已注册");
        return services;
    }
}


/// <summary>
/// 安全服务实现
/// </summary>
internal class SecurityService(SecurityOptions options) : ISecurityService
{
    public SecurityOptions Options { get; } = options;

    /// <summary>
    /// 检查是否启用指定安全模块
    /// </summary>
    public bool IsEnabled(string feature)
    {
        // Lower-casing makes the match case-insensitive, so "DataMasking" and "DATAMASKING" both
        // match; any other name gives false.
        return feature.ToLowerInvariant() switch
        {
            "datamasking" => Options.EnableDataMasking,
            "encryption" => Options.EnableEncryption,
            "passwordhasher" => Options.EnablePasswordHasher,
            _ => false
        };
    }
}
