/*
 * Wires the auth module into dependency injection and the request pipeline. AddSyleZoAuthServices
 * reads the "AuthServices" section, or falls back to defaults, applies the optional delegate, and
 * uses the resulting flags to decide which option types and services to register. TryAdd
 * registrations leave in place any service the host registered earlier. The Use* methods append
 * middleware in call order. UseAppToken resolves IAppContextAccessor from ApplicationServices, so
 * it works only when EnableAppToken registered it. UseSyleZoAuth adds the blacklist and
 * auto-refresh middleware but not the App Token middleware.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Auth.Token;
using SyleZo.Core.Security.Encryption;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Logging;

namespace SyleZo.Core.Auth;

/// <summary>
/// 认证授权扩展（增强版 | Enhanced）
/// </summary>
public static class AuthExtensions
{
    /// <summary>
    /// One static logger is shared by all registration and pipeline methods.
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext("Auth");

    /// <summary>
    /// 添加 SyleZo 认证授权服务
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configuration">配置（可选）</param>
    /// <param name="configure">配置选项（可选）</param>
    public static IServiceCollection AddSyleZoAuthServices(
        this IServiceCollection services,
        IConfiguration? configuration = null,
        Action<AuthServicesOptions>? configure = null)
    {
        // AuthServicesOptions is registered regardless of any flag.
        services.AddConfigurableOptions<AuthServicesOptions>(null);

        if (configure != null)
        {
            // The delegate is registered for later IOptions consumers and also run directly on the
            // local copy below. It therefore runs more than once and should give the same result
            // each time.
            services.Configure(configure);
        }

        // Without configuration, or with an empty section, the flags take their
        // AuthServicesOptions defaults. These flags are read once here, at registration time.
        var authOptions = configuration?.GetSection("AuthServices").Get<AuthServicesOptions>() ?? new AuthServicesOptions();

        // 应用配置
        if (configure != null) configure(authOptions);

        // 1. JWT 认证
        if (authOptions.EnableJwt)
        {
            services.AddConfigurableOptions<JwtOptions>(null);
            services.AddConfigurableOptions<TokenBlacklistOptions>(null);
            services.AddConfigurableOptions<TokenAutoRefreshOptions>(null);
            
            // Scoped, so each request scope gets its own blacklist service.
            services.TryAddScoped<ITokenBlacklistService, TokenBlacklistService>();
            // ICurrentUser reads the request's user through IHttpContextAccessor
            services.AddHttpContextAccessor();
            // The factory runs once per scope. It takes the request's User when an HttpContext
            // exists and otherwise falls back to AmbientUserContext.CurrentPrincipal, which covers
            // work done outside a request.
            services.TryAddScoped<ICurrentUser>(provider =>
            {
                var httpContext = provider.GetService<Microsoft.AspNetCore.Http.IHttpContextAccessor>()?.HttpContext;
                var principal = httpContext?.User ?? AmbientUserContext.CurrentPrincipal;
                return new CurrentUser(principal);
            });
        }

        // 2. App Token 认证
        if (authOptions.EnableAppToken)
        {
            services.AddConfigurableOptions<AppTokenOptions>(null);
            services.AddConfigurableOptions<AppTokenMiddlewareOptions>(null);

            // Registered only under EnableAppToken. UseAppToken depends on IAppContextAccessor
            // being present.
            services.TryAddSingleton<IAppContextAccessor, AppContextAccessor>();
            services.TryAddSingleton<IAppTokenGenerator, AppTokenGenerator>();
        }

        // 3. 登录锁定服务
        if (authOptions.EnableLoginLockout)
        {
            services.AddConfigurableOptions<LoginLockoutOptions>(null);
            services.TryAddSingleton<ILoginLockoutService, LoginLockoutService>();
        }

        // 4. JWT 生成器
        services.TryAddSingleton<IJwtGenerator, JwtGenerator>();

        // 5. Token 刷新服务
        if (authOptions.EnableTokenRefreshService)
        {
            // Scoped like the blacklist service.
            services.TryAddScoped<ITokenRefreshService, TokenRefreshService>();
        }

        // 6. 授权策略
        if (authOptions.EnableAuthorization)
        {
            services.AddSyleZoAuthorization();
        }

        // 7. 验证码服务
        if (authOptions.EnableVerificationCode)
        {
            services.AddConfigurableOptions<VerificationCodeOptions>(null);
            services.TryAddScoped<IVerificationCodeService, VerificationCodeService>();
        }

        // 8. 密码加密服务
        if (authOptions.EnablePasswordHasher)
        {
            // Uses its own registration extension instead of an options type here.
            services.AddPasswordHasher();
        }

        // 9. 密码复杂度验证
        if (authOptions.EnablePasswordValidator)
        {
            services.AddConfigurableOptions<PasswordValidatorOptions>(null);
            services.TryAddSingleton<IPasswordValidator, PasswordValidator>();
        }

        // EnableAuthorization and EnableTokenRefreshService are applied above but not included in
        // this log line.
        Logger.Information("SyleZo Auth 服务已注册: Jwt={EnableJwt}, AppToken={EnableAppToken}, LoginLockout={EnableLoginLockout}, VerificationCode={EnableVerificationCode}, PasswordHasher={EnablePasswordHasher}, PasswordValidator={EnablePasswordValidator}",
            authOptions.EnableJwt, authOptions.EnableAppToken, authOptions.EnableLoginLockout,
            authOptions.EnableVerificationCode, authOptions.EnablePasswordHasher,
            authOptions.EnablePasswordValidator);

        // Returns the same collection so calls can be chained.
        return services;
    }

    /// <summary>
    /// 添加 SyleZo 认证授权服务（简化版，兼容旧 API）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configuration">配置（可选）</param>
    /// <param name="configure">配置选项（可选）</param>
    public static IServiceCollection AddSyleZoAuth(
        this IServiceCollection services,
        IConfiguration? configuration = null,
        Action<AuthServicesOptions>? configure = null)
    {
        // Identical behaviour to AddSyleZoAuthServices; it only forwards the arguments.
        return services.AddSyleZoAuthServices(configuration, configure);
    }

    /// <summary>
    /// 使用 Token 黑名单中间件
    /// </summary>
    /// <param name="app">应用程序构建器</param>
    public static IApplicationBuilder UseTokenBlacklist(this IApplicationBuilder app)
    {
        Logger.Information("Token 黑名单中间件已启用");
        // The middleware runs at the point in the pipeline where this is called, so the order of
        // Use* calls decides the order in which checks run.
        return app.UseMiddleware<TokenBlacklistMiddleware>();
    }

    /// <summary>
    /// 使用 Token 自动刷新中间件
    /// </summary>
    /// <param name="app">应用程序构建器</param>
    public static IApplicationBuilder UseTokenAutoRefresh(this IApplicationBuilder app)
    {
        Logger.Information("Token 自动刷新中间件已启用");
        return app.UseMiddleware<TokenAutoRefreshMiddleware>();
    }

    /// <summary>
    /// 使用 App Token 中间件
    /// </summary>
    /// <param name="app">应用程序构建器</param>
    public static IApplicationBuilder UseAppToken(this IApplicationBuilder app)
    {
        // GetRequiredService throws InvalidOperationException if EnableAppToken was off and no
        // IAppContextAccessor was registered.
        Logger.Information("App Token 中间件已启用");
        // The static AppContext reads the app the middleware sets on the registered accessor
        AppContext.SetAccessor(app.ApplicationServices.GetRequiredService<IAppContextAccessor>());
        return app.UseMiddleware<AppTokenMiddleware>();
    }

    /// <summary>
    /// 使用 SyleZo Auth 中间件管道（便捷方法，按顺序应用所有中间件）
    /// </summary>
    /// <param name="app">应用程序构建器</param>
    public static IApplicationBuilder UseSyleZoAuth(this IApplicationBuilder app)
    {
        Logger.Information("SyleZo Auth 中间件管道已启用");

        // The blacklist middleware runs before auto-refresh.
        return app
            .UseTokenBlacklist()
            .UseTokenAutoRefresh();
    }
}
