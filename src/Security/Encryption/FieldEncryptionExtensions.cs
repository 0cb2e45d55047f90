/*
 * Registers field encryption: binds FieldEncryptionOptions from configuration, applies an optional
 * code delegate, and registers singletons for the encryptor and the entity handler that wraps it.
 */
using SyleZo.Core.Configuration.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// 字段加密服务扩展
/// </summary>
public static class FieldEncryptionExtensions
{
	/// <summary>
	/// 添加字段加密服务（配置文件支持）
	/// </summary>
	/// <param name="services">服务集合</param>
	/// <param name="configure">配置选项的委托</param>
	/// <returns>服务集合</returns>
	public static IServiceCollection AddFieldEncryption(this IServiceCollection services, Action<FieldEncryptionOptions>? configure = null)
	{
		services.AddConfigurableOptions<FieldEncryptionOptions>();

		if (configure is not null)
			services.Configure(configure);

		// Enabled is read when this singleton is first resolved. When it is false, the encryptor
		// returns its input unchanged and reports nothing as encrypted, so the handler leaves
		// every field as it is.
		services.TryAddSingleton<IFieldEncryptor>(sp =>
		{
			var options = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<FieldEncryptionOptions>>().Value;

			// 根据 Enabled 配置决定使用哪个实现
			if (!options.Enabled)
			{
				Logging.Log.Debug("[Security] 字段加密已禁用，使用 NullFieldEncryptor");
				return new NullFieldEncryptor();
			}

			Logging.Log.Debug("[Security] 字段加密已启用，使用 AesFieldEncryptor");
			return new AesFieldEncryptor(sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<FieldEncryptionOptions>>());
		});

		// TryAdd keeps any earlier registration of either service. The handler wraps whichever
		// IFieldEncryptor the container resolves.
		services.TryAddSingleton<IEncryptedFieldHandler>(sp => new EncryptedFieldHandler(sp.GetRequiredService<IFieldEncryptor>()));

		return services;
	}
}
