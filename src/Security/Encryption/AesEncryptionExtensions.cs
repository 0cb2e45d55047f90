/*
 * Registers AesEncryptionOptions binding, an optional code callback, and a singleton
 * AesEncryptionProvider built from the resolved options. TryAddSingleton keeps any provider
 * registered earlier. The factory runs on first resolve, so a missing or bad key fails then, not
 * at registration.
 */
using SyleZo.Core.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using SyleZo.Core.Configuration.Extensions;

namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// AES 加密服务扩展方法
/// </summary>
public static class AesEncryptionExtensions
{
    /// <summary>
    /// 添加 AES 加密服务
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configure">配置回调</param>
    /// <returns>服务集合（支持链式调用）</returns>
    public static IServiceCollection AddAesEncryption(
        this IServiceCollection services,
        Action<AesEncryptionOptions>? configure = null)
    {
        // 配置选项
        services.AddConfigurableOptions<AesEncryptionOptions>(null);

        if (configure != null)
        {
            // Options callbacks run in registration order, so this one runs after whatever
            // AddConfigurableOptions registered.
            services.Configure(configure);
        }

        // 注册 AesEncryptionProvider
        services.TryAddSingleton(sp => new AesEncryptionProvider(sp.GetRequiredService<IOptions<AesEncryptionOptions>>().Value));

        Log.Debug("[Security] AES 加密服务已注册");
        return services;
    }
}
