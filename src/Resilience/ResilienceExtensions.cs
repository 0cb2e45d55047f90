using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using SyleZo.Core.Configuration.Extensions;

namespace SyleZo.Core.Resilience;

/// <summary>
/// 弹性服务依赖注入扩展方法
/// </summary>
public static class ResilienceExtensions
{
	/// <summary>
	/// 注册弹性执行器服务
	/// <para>
	/// 使用 .NET 10 最佳实践的 Polly v8 集成方式：
	/// - 推荐：使用 <c>IHttpClientFactory</c> + <c>AddStandardResilienceHandler()</c> 处理 HTTP 请求
	/// - 补充：通过 <c>IResilienceExecutor</c> 处理非 HTTP 场景（Redis、消息队列、文件操作等）
	/// </para>
	/// </summary>
	/// <param name="services">服务集合</param>
	/// <param name="configure">弹性执行器配置（可选）</param>
	/// <returns>服务集合</returns>
	public static IServiceCollection AddSyleZoResilience(
		this IServiceCollection services,
		Action<ResilienceOptions>? configure = null)
	{
		// 注册配置选项（支持从配置中读取）
		services.AddConfigurableOptions<ResilienceOptions>(null);

		// 最后运行委托（如果有）
		if (configure != null)
		{
			// This runs after the configuration binding is registered, so values set in code take
			// priority over bound settings.
			services.Configure(configure);
		}

		// 注册弹性执行器（Singleton）
		// The executor takes the bound options as its defaults
		services.TryAddSingleton<IResilienceExecutor>(sp =>
			new ResilienceExecutor(sp.GetRequiredService<IOptions<ResilienceOptions>>().Value));

		return services;
	}
}
