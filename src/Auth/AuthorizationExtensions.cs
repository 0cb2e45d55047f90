/*
 * Wires the library's authorization into dependency injection. It binds AuthorizationOptions and
 * can configure them, passes the token-parse cache settings on once the options are built,
 * registers the "Permission" and "SecurityDefine" policies with the three requirement handlers,
 * and falls back to the default definition provider. AddSecurityDefinitions fills a provider up
 * front and registers that instance. CollectFromAttributes turns SecurityDefineAttribute markers
 * on types and their public methods into definitions on a provider.
 */
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace SyleZo.Core.Auth;

/// <summary>
/// 授权扩展方法
/// </summary>
public static class AuthorizationExtensions
{
    private static readonly ILogger Logger = Log.ForContext("Authorization");
    /// <summary>
    /// 注册 SyleZo 授权服务
    /// </summary>
    public static IServiceCollection AddSyleZoAuthorization(
        this IServiceCollection services,
        Action<AuthorizationOptions>? configure = null)
    {
        services.AddConfigurableOptions<AuthorizationOptions>();

        if (configure != null)
        {
            services.Configure(configure);
        }

        // 配置 Token 解析缓存
        services.PostConfigure<AuthorizationOptions>(options =>
        {
            // Post-configure runs after every Configure delegate, including the one above, when
            // the options are first built, so the cache receives the final values.
            TokenParseCache.Configure(options.TokenParseCacheSeconds, options.TokenParseCacheMaxSize);
        });

        services.AddAuthorization(options =>
        {
            // 注册 Permission 策略
            options.AddPolicy("Permission", policy =>
            {
                policy.Requirements.Add(new PermissionRequirement(Array.Empty<string>()));
            });

            // 注册 SecurityDefine 自定义策略
            options.AddPolicy("SecurityDefine", policy =>
            {
                policy.Requirements.Add(new SecurityDefineRequirement(string.Empty));
            });
        });

        // TryAddEnumerable skips a handler type that is already registered, so calling this method
        // twice does not add a second copy of each handler.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IAuthorizationHandler, PermissionRequirementHandler>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IAuthorizationHandler, SecurityDefineRequirementHandler>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IAuthorizationHandler, ResourceAuthorizationHandler>());

        // 注册默认的自定义安全定义提供器
        services.TryAddSingleton<ISecurityDefineProvider, DefaultSecurityDefineProvider>();

        Logger.Information("SyleZo 授权服务已注册");
        return services;
    }

    /// <summary>
    /// 批量注册安全定义
    /// </summary>
    public static IServiceCollection AddSecurityDefinitions(
        this IServiceCollection services,
        Action<ISecurityDefineProvider> configure)
    {
        var provider = new DefaultSecurityDefineProvider();
        configure(provider);
        // Plain AddSingleton adds this instance even when the default provider is already
        // registered. A single ISecurityDefineProvider resolves to the last registration, so this
        // instance wins whichever of the two registration methods runs first.
        services.AddSingleton<ISecurityDefineProvider>(provider);
        Logger.Information("安全定义已配置，共 {Count} 个", provider.GetAllDefinitions().Count());
        return services;
    }

    /// <summary>
    /// 从类型中收集安全定义（扫描 SecurityDefineAttribute）
    /// </summary>
    public static void CollectFromAttributes(
        this ISecurityDefineProvider provider,
        params Type[] types)
    {
        foreach (var type in types)
        {
            var attributes = type.GetCustomAttributes(typeof(SecurityDefineAttribute), inherit: true)
                .Cast<SecurityDefineAttribute>();

            foreach (var attr in attributes)
            {
                // Role and permission lists come from splitting on commas with empty entries
                // dropped and no trimming. For example, "admin,,editor" gives [admin, editor],
                // while "admin, editor" keeps the leading space in " editor".
                var definition = new SecurityDefinition
                {
                    DefineId = attr.DefineId,
                    DisplayName = attr.DisplayName,
                    Description = attr.Description,
                    RequiredRoles = attr.RequiredRoles?.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() ?? new(),
                    RequiredPermissions = attr.RequiredPermissions?.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() ?? new(),
                    PermissionLogic = attr.PermissionLogic
                };
                provider.AddDefinition(definition);
            }

            // 扫描方法上的属性
            var methods = type.GetMethods();
            // GetMethods without binding flags yields only public methods, inherited ones
            // included, so attributes on non-public methods are not collected.
            foreach (var method in methods)
            {
                var methodAttributes = method.GetCustomAttributes(typeof(SecurityDefineAttribute), inherit: true)
                    .Cast<SecurityDefineAttribute>();

                foreach (var attr in methodAttributes)
                {
                    var definition = new SecurityDefinition
                    {
                        DefineId = attr.DefineId,
                        DisplayName = attr.DisplayName,
                        Description = attr.Description,
                        RequiredRoles = attr.RequiredRoles?.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() ?? new(),
                        RequiredPermissions = attr.RequiredPermissions?.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() ?? new(),
                        PermissionLogic = attr.PermissionLogic
                    };
                    // An id already seen, on the type or on another method, is passed to
                    // AddDefinition again; the default provider then keeps the last one.
                    provider.AddDefinition(definition);
                }
            }
        }
    }
}
