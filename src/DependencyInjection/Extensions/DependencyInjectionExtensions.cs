/*
 * Scans the given assemblies for attribute-marked types and registers them into an
 * IServiceCollection in one pass. Options are built and checked, the scanner sorts types into
 * normal, generic and decorator groups, each group is registered in that order, and the finished
 * collection is then validated. The public AddSyleZoDependencies overloads all delegate to the
 * five-argument one. It drives the private helpers in a fixed order, passing them only the options
 * object, the scan result and the collection. Each stage is wrapped in diagnostic activities and,
 * when EnableLogging is set, in logs.
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.DependencyInjection.Diagnostics;
using SyleZo.Core.DependencyInjection.Validation;
using SyleZo.Core.Logging;

namespace SyleZo.Core.DependencyInjection.Extensions;

/// <summary>
/// 依赖注入扩展方法 - 提供自动服务注册能力
/// </summary>
public static class DependencyInjectionExtensions
{
    /// <summary>
    /// 清除依赖注入扫描结果缓存。
    /// </summary>
    public static void ClearDependencyInjectionCache()
    {
        DependencyInjectionScanner.ClearCache();
    }

    /// <summary>
    /// 清除指定程序集的依赖注入扫描结果缓存。
    /// </summary>
    /// <param name="assembly">程序集。</param>
    public static void ClearDependencyInjectionCache(System.Reflection.Assembly assembly)
    {
        DependencyInjectionScanner.ClearCache(assembly);
    }

    /// <summary>
    /// 注册 SyleZo 依赖注入服务（自动扫描并注册所有带特性标记的服务）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="assemblies">要扫描的程序集</param>
    /// <returns>服务集合</returns>
    /// <example>
    /// <code>
    /// services.AddSyleZoDependencies(assemblies);
    /// </code>
    /// </example>
    public static IServiceCollection AddSyleZoDependencies(
        this IServiceCollection services,
        params System.Reflection.Assembly[] assemblies)
    {
        // Passes null for every extra argument, so options stay at their defaults and the
        // environment name can come only from options.Environment.
        return services.AddSyleZoDependencies(configure: null, configuration: null, hostEnvironment: null, assemblies: assemblies);
    }

    /// <summary>
    /// 注册 SyleZo 依赖注入服务（带配置选项）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configure">配置操作</param>
    /// <param name="assemblies">要扫描的程序集</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddSyleZoDependencies(
        this IServiceCollection services,
        Action<DependencyInjectionOptions>? configure,
        params System.Reflection.Assembly[] assemblies)
    {
        return services.AddSyleZoDependencies(configure, configuration: null, hostEnvironment: null, assemblies: assemblies);
    }

    /// <summary>
    /// 注册 SyleZo 依赖注入服务（带配置选项和配置源）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configure">配置操作</param>
    /// <param name="configuration">配置根，用于加载环境配置文件</param>
    /// <param name="hostEnvironment">主机环境，用于确定当前环境名称</param>
    /// <param name="assemblies">要扫描的程序集</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddSyleZoDependencies(
        this IServiceCollection services,
        Action<DependencyInjectionOptions>? configure,
        IConfiguration? configuration,
        IHostEnvironment? hostEnvironment,
        params System.Reflection.Assembly[] assemblies)
    {
        ArgumentNullException.ThrowIfNull(services);

        // A null or empty assemblies array returns before options are built, so on this path
        // nothing is registered as options and no startup validation runs.
        if (assemblies is not { Length: > 0 })
        {
            Log.Warning(
                "[DependencyInjection] 未指定要扫描的程序集，跳过服务注册");
            return services;
        }

        // Options are built and validated before any scanning, so an invalid configure callback
        // throws before the scanner is touched.
        var options = CreateAndConfigureOptions(services, configure);

        // 确定当前环境名称
        var environment = options.Environment ?? hostEnvironment?.EnvironmentName;

        // 启动诊断活动
        using var scanActivity = DependencyInjectionDiagnostics.StartScanActivity(
            assemblies.Select(a => a.GetName().Name ?? "Unknown").ToArray(),
            environment);

        // The environment is options.Environment when set, otherwise the host's EnvironmentName,
        // and may be null, which is logged as Unknown; for example, Environment = "Staging" wins
        // over a host reporting "Production".
        LogScanStart(options, assemblies, environment);

        // Exclusions, flags, environment and configuration all go to the scanner, and the scanner
        // decides which types land in NormalTypes, GenericTypes and DecoratorTypes.
        var scanResult = DependencyInjectionScanner.ScanTypes(
            assemblies,
            options.ExcludedNamespaces,
            options.EnableLogging,
            options.EnableDecorators,
            environment,
            configuration);

        // Registration finishes before validation, so the validators see every service this call
        // added, decorators included.
        var stats = RegisterAllServices(services, scanResult, options);

        // 启动时验证
        RunValidations(services, options);

        // The summary and EndScanActivity are reached only if no validation throws; on an
        // exception the using declaration still disposes scanActivity.
        LogRegistrationSummary(options, stats, assemblies);

        // 结束诊断活动
        DependencyInjectionDiagnostics.EndScanActivity(
            scanActivity,
            stats.NormalCount,
            stats.GenericCount,
            stats.DecoratorCount);

        return services;
    }

    private static DependencyInjectionOptions CreateAndConfigureOptions(
        IServiceCollection services,
        Action<DependencyInjectionOptions>? configure)
    {
        var options = new DependencyInjectionOptions();
        // The callback runs on this local instance, and these values steer the scan below.
        configure?.Invoke(options);

        // 验证配置
        if (options is { } configOptions)
        {
            // Failures are joined with "; ", so errors "A" and "B" produce the message
            // "依赖注入配置验证失败: A; B".
            var validationResult = configOptions.Validate();
            if (!validationResult.IsValid)
            {
                var errors = string.Join("; ", validationResult.Errors);
                throw new InvalidOperationException($"依赖注入配置验证失败: {errors}");
            }
        }

        // 注册配置为 IOptions<T> 以支持 DI 消费
        if (configure is not null)
        {
            // The same callback is registered through Configure, so a resolved
            // IOptions<DependencyInjectionOptions> has it applied too; without a callback, nothing
            // is pushed into DI this way.
            services.Configure<DependencyInjectionOptions>(configure);
        }

        // 注册为可配置选项
        services.AddConfigurableOptions<DependencyInjectionOptions>(configuration: null);

        return options;
    }

    private static void LogScanStart(
        DependencyInjectionOptions options,
        System.Reflection.Assembly[] assemblies,
        string? environment)
    {
        if (!options.EnableLogging)
        {
            return;
        }

        Log.Debug(
            "[DependencyInjection] 开始扫描程序集: {Assemblies} | 环境: {Environment}",
            string.Join(", ", assemblies.Select(a => a.GetName().Name ?? "Unknown")),
            environment ?? "Unknown");
    }

    /// <summary>
    /// Per-group counts, reported both in the summary log and on the scan activity.
    /// </summary>
    private readonly record struct RegistrationStats(int NormalCount, int GenericCount, int DecoratorCount);

    private static RegistrationStats RegisterAllServices(
        IServiceCollection services,
        ScanResult scanResult,
        DependencyInjectionOptions options)
    {
        // Groups are registered as normal, generic, then decorators, so decorator registration
        // sees the collection after the other two groups are in.
        var normalCount = RegisterNormalTypes(services, scanResult.NormalTypes, options);
        var genericCount = RegisterGenericTypes(services, scanResult.GenericTypes, options);
        var decoratorCount = RegisterDecorators(services, scanResult.DecoratorTypes, options);

        return new RegistrationStats(normalCount, genericCount, decoratorCount);
    }

    private static int RegisterNormalTypes(
        IServiceCollection services,
        IReadOnlyList<Type> types,
        DependencyInjectionOptions options)
    {
        var count = 0;
        foreach (var type in types)
        {
            var registrationInfo = DependencyInjectionScanner.CreateRegistrationInfo(type, options.EnableLogging);
            // A null registration info skips the type without counting it, so NormalCount can be
            // lower than NormalTypes.Count.
            if (registrationInfo == null)
            {
                continue;
            }

            // Only normal types receive EnableNamedServices; generic registration below is not
            // given this flag.
            ServiceRegistration.RegisterServices(
                services,
                registrationInfo.ImplementationType,
                registrationInfo.ServiceTypes.ToList(),
                registrationInfo.Lifetime,
                registrationInfo.Attribute,
                options.EnableNamedServices,
                options.EnableLogging);

            count++;
        }

        return count;
    }

    private static int RegisterGenericTypes(
        IServiceCollection services,
        IReadOnlyList<Type> types,
        DependencyInjectionOptions options)
    {
        var count = 0;
        foreach (var type in types)
        {
            var registrationInfo = DependencyInjectionScanner.CreateGenericRegistrationInfo(type, options.EnableLogging);
            if (registrationInfo == null)
            {
                // As with normal types, a null info means the type is neither registered nor
                // counted.
                continue;
            }

            ServiceRegistration.RegisterGenericServices(
                services,
                registrationInfo.ImplementationType,
                registrationInfo.ServiceTypes.ToList(),
                registrationInfo.Lifetime,
                registrationInfo.Attribute,
                options.EnableLogging);

            count++;
        }

        return count;
    }

    private static int RegisterDecorators(
        IServiceCollection services,
        IReadOnlyList<Type> decoratorTypes,
        DependencyInjectionOptions options)
    {
        // Disabled decorators are dropped even when the scanner returned some; for example, 3
        // decorator types with EnableDecorators false give DecoratorCount 0.
        if (!options.EnableDecorators || decoratorTypes.Count == 0)
        {
            return 0;
        }

        ServiceRegistration.RegisterDecorators(services, decoratorTypes, options.EnableLogging);
        // The count is the number of decorator types handed over, not a figure returned by
        // RegisterDecorators.
        return decoratorTypes.Count;
    }

    private static void RunValidations(IServiceCollection services, DependencyInjectionOptions options)
    {
        // The checks run in this order, and the first one that throws stops the rest; a circular
        // dependency means lifetime compatibility is never checked.
        ValidateRequiredServices(services, options);
        DetectCircularDependencies(services, options);
        ValidateLifetimeCompatibility(services, options);
    }

    private static void ValidateRequiredServices(IServiceCollection services, DependencyInjectionOptions options)
    {
        // The check is skipped when startup validation is off or RequiredServices is null or
        // empty.
        if (!options.EnableStartupValidation || options.RequiredServices is not { Length: > 0 })
        {
            return;
        }

        using var validationActivity = DependencyInjectionDiagnostics.StartValidationActivity("RequiredServices");
        // With throwOnError set, a failure is expected to throw here, so the success log below
        // is the normal path and the activity may never be ended on failure.
        var result = DependencyInjectionValidator.ValidateRequiredServices(
            services,
            options.RequiredServices,
            throwOnError: true);

        DependencyInjectionDiagnostics.EndValidationActivity(
            validationActivity,
            result.IsValid,
            result.MissingServices.Count);

        // The success message is logged only when the result is valid and logging is enabled.
        if (options.EnableLogging && result.IsValid)
        {
            Log.Information(
                "[DependencyInjection] 启动验证通过，所有必需服务已注册");
        }
    }

    private static void DetectCircularDependencies(IServiceCollection services, DependencyInjectionOptions options)
    {
        if (!options.EnableCircularDependencyDetection)
        {
            return;
        }

        using var circularActivity = DependencyInjectionDiagnostics.StartValidationActivity("CircularDependencies");
        // Each cycle found is returned as one entry, whose chain runs from the starting service
        // back to the repeated one.
        var circularDependencies = DependencyInjectionValidator.DetectCircularDependencies(services);
        if (circularDependencies.Count > 0)
        {
            // The activity is marked failed with the cycle count before the throw; the using
            // declaration then disposes it.
            DependencyInjectionDiagnostics.EndValidationActivity(
                circularActivity,
                false,
                circularDependencies.Count);

            // Each cycle reads like "OrderService -> PaymentService -> OrderService", and several
            // cycles are joined with "; ".
            var errors = string.Join("; ", circularDependencies.Select(c => c.Description));
            throw new InvalidOperationException($"检测到循环依赖: {errors}");
        }

        // This is reached only with no cycles, so success and a count of 0 are recorded.
        DependencyInjectionDiagnostics.EndValidationActivity(
            circularActivity,
            true,
            0);

        if (options.EnableLogging)
        {
            Log.Information(
                "[DependencyInjection] 循环依赖检测通过，未发现循环依赖");
        }
    }

    private static void ValidateLifetimeCompatibility(
        IServiceCollection services,
        DependencyInjectionOptions options)
    {
        if (!options.EnableLifetimeCompatibilityValidation)
        {
            return;
        }

        using var lifetimeActivity = DependencyInjectionDiagnostics.StartValidationActivity("LifetimeCompatibility");
        // As with required services, throwOnError is true; the activity receives the result's
        // error count.
        var lifetimeResult = DependencyInjectionValidator.ValidateLifetimeCompatibility(services, throwOnError: true);
        DependencyInjectionDiagnostics.EndValidationActivity(
            lifetimeActivity,
            lifetimeResult.IsValid,
            lifetimeResult.Errors.Count);

        if (options.EnableLogging && lifetimeResult.IsValid)
        {
            Log.Information(
                "[DependencyInjection] 生命周期兼容性验证通过");
        }
    }

    private static void LogRegistrationSummary(
        DependencyInjectionOptions options,
        RegistrationStats stats,
        System.Reflection.Assembly[] assemblies)
    {
        if (!options.EnableLogging)
        {
            return;
        }

        // This logs the three counts from RegistrationStats together with the scanned assembly
        // names, with "Unknown" for any unnamed assembly.
        Log.Information(
            "[DependencyInjection] 服务注册完成 | 普通: {Registered} | 泛型: {Generic} | 装饰器: {Decorator} | 程序集: {Assemblies}",
            stats.NormalCount,
            stats.GenericCount,
            stats.DecoratorCount,
            string.Join(", ", assemblies.Select(a => a.GetName().Name ?? "Unknown")));
    }
}
