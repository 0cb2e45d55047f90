/*
 * Registers IPasswordHasher in one of two ways. One reads the work factor from bound
 * PasswordHasherOptions when the singleton is first resolved. The other builds a
 * BcryptPasswordHasher at once from a value given in code.
 */
using SyleZo.Core.Configuration.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// 密码哈希服务扩展
/// </summary>
public static class PasswordHasherExtensions
{
	/// <summary>
	/// 添加密码哈希服务（配置文件支持）
	/// </summary>
	/// <param name="services">服务集合</param>
	/// <param name="configure">配置选项的委托</param>
	/// <returns>服务集合</returns>
	public static IServiceCollection AddPasswordHasher(this IServiceCollection services, Action<PasswordHasherOptions>? configure = null)
	{
		services.AddConfigurableOptions<PasswordHasherOptions>();

		if (configure is not null)
			services.Configure(configure);

		services.TryAddSingleton<IPasswordHasher>(sp =>
		{
			var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<PasswordHasherOptions>>().Value;
			// WorkFactor is not range-checked until here, so an out-of-range value throws at first
			// resolution, not at registration.
			return new BcryptPasswordHasher(opts.WorkFactor);
		});

		Logging.Log.Debug("[Security] 密码哈希服务已注册");
		return services;
	}

	/// <summary>
	/// 添加 BCrypt 密码哈希服务（代码显式配置）
	/// </summary>
	/// <param name="services">服务集合</param>
	/// <param name="workFactor">BCrypt 工作因子（默认 12）</param>
	/// <returns>服务集合</returns>
	/// <remarks>
	/// 适用于仅使用代码配置的场景（向后兼容）。
	/// 配置文件支持请使用 <see cref="AddPasswordHasher" />。
	/// </remarks>
	public static IServiceCollection AddBcryptPasswordHasher(this IServiceCollection services, int workFactor = BcryptPasswordHasher.DefaultWorkFactor)
	{
		// The instance is built before TryAdd runs. An invalid work factor therefore throws even
		// when an IPasswordHasher is already registered, and in that case this instance is
		// discarded.
		services.TryAddSingleton<IPasswordHasher>(new BcryptPasswordHasher(workFactor));

		Logging.Log.Debug("[Security] BCrypt 密码哈希服务已注册，工作因子: {WorkFactor}", workFactor);
		return services;
	}
}
