using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Text.Json;

namespace SyleZo.Core.Serialization;

/// <summary>
/// JSON 序列化服务注册扩展
/// </summary>
/// <remarks>
/// 提供两种方式配置 JSON 序列化服务：
/// 1. 使用 IConfiguration 自动读取配置（推荐）
/// 2. 使用 Action 进行代码配置（用于覆盖配置文件）
///
/// 配置文件示例 (appsettings.json):
/// <code>
/// "JsonSerialization": {
///   "WriteIndented": false,
///   "PropertyNamingPolicy": "CamelCase",
///   "IgnoreNullValues": true,
///   "GuidFormat": "N",
///   "EnumNamingPolicy": "CamelCase",
///   "AllowReadingFromString": true
/// }
/// </code>
///
/// 使用示例:
/// <code>
/// // 方式1: 使用配置文件自动注入
/// services.AddJsonSerialization(configuration);
///
/// // 方式2: 使用配置文件 + 代码覆盖
/// services.AddJsonSerialization(configuration, options => {
///     options.WriteIndented = true; // 改为优美格式
/// });
///
/// // 方式3: 纯代码配置
/// services.AddJsonSerialization(options => {
///     options.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
/// });
/// </code>
/// </remarks>
public static class JsonServiceCollectionExtensions
{
    /// <summary>
    /// 添加 JSON 序列化服务（使用默认配置）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <returns>服务集合（支持链式调用）</returns>
    /// <example>
    /// <code>
    /// services.AddJsonSerialization();
    /// </code>
    /// </example>
    public static IServiceCollection AddJsonSerialization(this IServiceCollection services)
    {
        var serializerProvider = new SystemTextJsonSerializerProvider();
        return RegisterProvider(services, serializerProvider, "默认配置");
    }

    /// <summary>
    /// 添加 JSON 序列化服务（使用代码配置）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configure">配置委托</param>
    /// <returns>服务集合（支持链式调用）</returns>
    /// <example>
    /// <code>
    /// services.AddJsonSerialization(options =>
    /// {
    ///     options.WriteIndented = true;
    ///     options.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
    /// });
    /// </code>
    /// </example>
    public static IServiceCollection AddJsonSerialization(
        this IServiceCollection services,
        Action<JsonSerializerOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);

        // The copy constructor copies JsonDefaults.Default, so the delegate edits a separate
        // instance and leaves the shared default unchanged.
        var options = new JsonSerializerOptions(JsonDefaults.Default);
        configure(options);

        var serializerProvider = new SystemTextJsonSerializerProvider(options);
        return RegisterProvider(services, serializerProvider, "自定义配置");
    }

    /// <summary>
    /// 添加 JSON 序列化服务（使用已配置的 JsonSerializerOptions 实例）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="options">已配置的 JSON 序列化选项</param>
    /// <returns>服务集合（支持链式调用）</returns>
    /// <example>
    /// <code>
    /// var options = new JsonSerializerOptions
    /// {
    ///     WriteIndented = true
    /// };
    /// options.Converters.Add(new MyCustomConverter());
    /// services.AddJsonSerialization(options);
    /// </code>
    /// </example>
    /// <remarks>
    /// 此方法提供了最大的灵活性，允许完全自定义 JsonSerializerOptions，
    /// 包括转换器、编码器、引用处理等高级配置。
    /// </remarks>
    public static IServiceCollection AddJsonSerialization(
        this IServiceCollection services,
        JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var serializerProvider = new SystemTextJsonSerializerProvider(options);
        return RegisterProvider(services, serializerProvider, "自定义选项实例");
    }

    /// <summary>
    /// 添加 JSON 序列化服务（使用 IConfiguration 自动读取配置）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configuration">配置源</param>
    /// <returns>服务集合（支持链式调用）</returns>
    /// <remarks>
    /// 自动从 "JsonSerialization" 配置节读取配置。
    /// 如果配置文件不存在该节，将使用默认配置。
    /// </remarks>
    /// <example>
    /// appsettings.json:
    /// <code>
    /// "JsonSerialization": {
    ///   "WriteIndented": false,
    ///   "PropertyNamingPolicy": "CamelCase",
    ///   "IgnoreNullValues": true,
    ///   "GuidFormat": "N"
    /// }
    /// </code>
    /// <code>
    /// services.AddJsonSerialization(configuration);
    /// </code>
    /// </example>
    public static IServiceCollection AddJsonSerialization(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // The serializer is built from this snapshot at registration, so later configuration
        // reloads do not change it.
        var settings = LoadSettingsFromConfiguration(configuration);
        // Registers the bound options with their validator; validation runs through the options
        // system, not on the settings object used here.
        services.AddConfigurableOptions<JsonSerializerSettings>(configuration);
        var serializerProvider = new SystemTextJsonSerializerProvider(settings.ToJsonSerializerOptions());
        return RegisterProvider(services, serializerProvider, "从配置读取");
    }

    /// <summary>
    /// 添加 JSON 序列化服务（配置文件 + 代码覆盖）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configuration">配置源</param>
    /// <param name="configure">配置覆盖委托</param>
    /// <returns>服务集合（支持链式调用）</returns>
    /// <remarks>
    /// 先加载配置文件，然后应用代码中的覆盖配置。
    /// 此方法适用于需要在代码中有条件地修改配置的场景。
    /// </remarks>
    /// <example>
    /// <code>
    /// // 配置文件中 WriteIndented = false
    /// // 开发环境覆盖为优美格式
    /// var isDevelopment = hostEnvironment.IsDevelopment();
    /// services.AddJsonSerialization(configuration, options =>
    /// {
    ///     options.WriteIndented = isDevelopment;
    /// });
    /// </code>
    /// </example>
    public static IServiceCollection AddJsonSerialization(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<JsonSerializerSettings> configure)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(configure);

        var settings = LoadSettingsFromConfiguration(configuration);
        services.AddConfigurableOptions<JsonSerializerSettings>(configuration);
        // Code overrides run after the file values are bound, so they take precedence over the
        // file.
        configure(settings);

        var serializerProvider = new SystemTextJsonSerializerProvider(settings.ToJsonSerializerOptions());
        return RegisterProvider(services, serializerProvider, "配置 + 自定义");
    }

    /// <summary>
    /// 从配置中加载设置
    /// </summary>
    /// <param name="configuration">配置源</param>
    /// <returns>JSON 序列化配置实例</returns>
    private static JsonSerializerSettings LoadSettingsFromConfiguration(IConfiguration configuration)
    {
        var section = configuration.GetSection(JsonSerializerSettings.SectionName);

        if (!section.Exists())
        {
            return new JsonSerializerSettings();
        }

        // A present but empty section can bind to null, which also falls back to defaults.
        return section.Get<JsonSerializerSettings>() ?? new JsonSerializerSettings();
    }

    /// <summary>
    /// 注册序列化提供程序
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="provider">序列化提供程序</param>
    /// <param name="configType">配置类型（用于日志）</param>
    /// <returns>服务集合</returns>
    private static IServiceCollection RegisterProvider(
        IServiceCollection services,
        SystemTextJsonSerializerProvider provider,
        string configType)
    {
        // TryAdd keeps the first registered provider in DI, but JSON.SetProvider below still runs
        // on every call, so a second registration changes the static provider without changing the
        // DI one.
        services.TryAddSingleton<IJsonSerializerProvider>(provider);
        JSON.SetProvider(provider);
        Log.Debug("[Serialization] JSON 序列化服务已注册（{ConfigType}）", configType);
        return services;
    }
}
