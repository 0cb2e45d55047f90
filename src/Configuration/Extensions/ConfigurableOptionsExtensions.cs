/*
 * Registers option classes with the options system, binding each one to the configuration section
 * that its type names, and can decrypt values that carry an encrypted prefix. Every registration
 * path (one type, an assembly scan, or either decryption variant) ends in ConfigureOptionsCore.
 * That method adds binding, post-configuration, validation, a change-token source and a hosted
 * change listener, in that order. Three process-wide switches are static state, read once from
 * configuration under a lock and then used by every later registration and bind. The decryption
 * path replaces the standard binder with a reflection walk over writable properties, and
 * OptionsChangeListenerStarter forwards monitor changes to the options' own callbacks between host
 * start and stop.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SyleZo.Core.Configuration;
using SyleZo.Core.Configuration.Attributes;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using System.Reflection;

namespace SyleZo.Core.Configuration.Extensions;

/// <summary>
/// All state here is static, so the switches below apply to every registration in the process.
/// </summary>
public static class ConfigurableOptionsExtensions
{

    /// <summary>
    /// Guards the one-time read in InitializeConfigurationSettings and the test reset, so the two
    /// never interleave.
    /// </summary>
    private static readonly object _initLock = new object();
    /// <summary>
    /// Null means the setting was never set; the property getters then fall back to true.
    /// </summary>
    private static bool? _enableLogging;
    private static bool? _validateOnStart;
    /// <summary>
    /// Volatile because it is read without the lock as a fast path and written inside it by another
    /// thread (double-checked locking).
    /// </summary>
    private static volatile bool _isInitialized;
    /// <summary>
    /// Read at bind time, which can be on a different thread from the one that set it, hence
    /// volatile.
    /// </summary>
    private static volatile bool _throwOnConfigurationConversionError;

    /// <summary>
    /// 获取或设置当配置值转换失败时是否抛出异常。
    /// 默认为 false（仅记录警告日志并跳过），设为 true 可在转换失败时抛出异常以便及早发现配置错误。
    /// </summary>
    public static bool ThrowOnConfigurationConversionError
    {
        get => _throwOnConfigurationConversionError;
        set => _throwOnConfigurationConversionError = value;
    }

    /// <summary>
    /// Gates only LogDebug. LogError writes whether this is on or off.
    /// </summary>
    public static bool EnableLogging
    {
        get => _enableLogging ?? true;
        set => _enableLogging = value;
    }

    /// <summary>
    /// Read by AddValidation at registration time, so changing it later does not affect options
    /// that are already registered.
    /// </summary>
    public static bool ValidateOnStartEnabled
    {
        get => _validateOnStart ?? true;
        set => _validateOnStart = value;
    }

    /// <summary>
    /// Only the first call with a non-null configuration has any effect. Later calls return even if
    /// they pass different values, while a null configuration returns without marking anything
    /// initialized. The public setters can still override the values afterwards.
    /// </summary>
    public static void InitializeConfigurationSettings(IConfiguration configuration)
    {
        // Unlocked fast path. The flag is checked again inside the lock because two threads can
        // both get past this check.
        if (configuration == null || _isInitialized)
            return;

        lock (_initLock)
        {
            if (_isInitialized)
                return;

            // Environment variables arrive here with "__" turned into ":". Values that are missing
            // or not valid booleans leave the defaults in place.
            var enableLoggingSection = configuration["Configuration:EnableLogging"];
            // bool.TryParse ignores case and surrounding whitespace, so "True" or " false " parse,
            // while "yes" or "1" fail and keep the default.
            if (!string.IsNullOrEmpty(enableLoggingSection) && bool.TryParse(enableLoggingSection, out var enableLogging))
                _enableLogging = enableLogging;

            var validateOnStart = configuration["Configuration:ValidateOnStart"];
            if (!string.IsNullOrEmpty(validateOnStart) && bool.TryParse(validateOnStart, out var validate))
                _validateOnStart = validate;

            var throwOnError = configuration["Configuration:ThrowOnConversionError"];
            if (!string.IsNullOrEmpty(throwOnError) && bool.TryParse(throwOnError, out var throwOnErr))
                _throwOnConfigurationConversionError = throwOnErr;

            // Set only after all three fields are written, so a thread that sees true on the fast
            // path also sees the parsed values.
            _isInitialized = true;
        }
    }

    /// <summary>
    /// Lets the registration methods that take an optional configuration pick up the switches on
    /// their first call.
    /// </summary>
    private static void EnsureInitialized(IConfiguration? configuration)
    {
        if (configuration != null && !_isInitialized)
            InitializeConfigurationSettings(configuration);
    }

    /// <summary>
    /// 仅限测试使用：重置配置初始化状态，使后续调用可以重新初始化配置值
    /// </summary>
    internal static void ResetConfigurationSettings()
    {
        // Restores the state as it was before any initialization: logging and validate-on-start
        // fall back to true, throwing goes back to false.
        lock (_initLock)
        {
            _enableLogging = null;
            _validateOnStart = null;
            _isInitialized = false;
            _throwOnConfigurationConversionError = false;

        }
    }

    /// <summary>
    /// A null configuration is allowed. The section is then looked up in the container's
    /// IConfiguration each time the options are built. The assembly-scan overload calls this method
    /// through reflection.
    /// </summary>
    public static IServiceCollection AddConfigurableOptions<TOptions>(this IServiceCollection services, IConfiguration? configuration = null)
        where TOptions : class, IConfigurableOptions
    {
        Throw.IfNull(services, nameof(services));

        // Must come before ConfigureOptionsCore, because AddValidation reads
        // ValidateOnStartEnabled while registering.
        EnsureInitialized(configuration);
        ConfigureOptionsCore<TOptions>(services, configuration);
        return services;
    }

    /// <summary>
    /// Does not initialize the switches itself. Each generic call it makes does that through
    /// EnsureInitialized.
    /// </summary>
    public static IServiceCollection AddConfigurableOptions(this IServiceCollection services, IConfiguration configuration, params Assembly[] assemblies)
    {
        Throw.IfNull(services, nameof(services));
        Throw.IfNull(configuration, nameof(configuration));

        // A null or empty array registers nothing and returns the collection unchanged.
        if (assemblies == null || assemblies.Length == 0)
        {
            LogDebug("未指定程序集，跳过配置选项扫描");
            return services;
        }

        LogDebug($"开始扫描配置选项，程序集数量: {assemblies.Length}");

        // Only public concrete classes that expose a public SectionName (a const field or a static
        // property) are registered.
        var optionTypes = assemblies
            .SelectMany(a => SafeGetTypes(a))
            .Where(t => typeof(IConfigurableOptions).IsAssignableFrom(t)
                     && t is { IsClass: true, IsAbstract: false }
                     && (t.GetMethod("get_SectionName") != null || t.GetField("SectionName", BindingFlags.Static | BindingFlags.Public) != null))
            .ToList();

        // A type is counted whether it is found through a SectionName property getter or a public
        // static field.
        LogDebug($"发现 {optionTypes.Count} 个配置选项类");

        // Matching the two parameter types selects the generic overload, since this scanning
        // overload takes three parameters.
        var method = typeof(ConfigurableOptionsExtensions)
            .GetMethod(nameof(AddConfigurableOptions), new[] { typeof(IServiceCollection), typeof(IConfiguration) })!;

        int successCount = 0;
        foreach (var optionType in optionTypes)
        {
            try
            {
                var genericMethod = method.MakeGenericMethod(optionType);
                // Exceptions thrown inside Invoke are caught below and logged per type, so one
                // failing type does not stop the others from registering.
                genericMethod.Invoke(null, new object[] { services, configuration });
                successCount++;
            }
            catch (Exception ex)
            {
                LogError($"注册配置选项失败: {optionType.Name}", ex);
            }
        }

        // Example: five matching types with one failure logs 4/5.
        LogDebug($"配置选项扫描完成，成功注册: {successCount}/{optionTypes.Count}");
        return services;
    }

    /// <summary>
    /// 注册配置加密器到 DI 容器
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="encryptor">配置加密器实例</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddConfigurationEncryptor(this IServiceCollection services, IConfigurationEncryptor encryptor)
    {
        Throw.IfNull(services, nameof(services));
        Throw.IfNull(encryptor, nameof(encryptor));

        // The static parameter type makes this register under IConfigurationEncryptor. Calling it
        // again adds another registration, and a single resolve returns the last one added.
        services.AddSingleton(encryptor);
        LogDebug($"配置加密器已注册: {encryptor.GetType().Name}");

        return services;
    }

    /// <summary>
    /// 注册配置加密器到 DI 容器（从 Base64 密钥创建）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="base64Key">Base64 编码的 AES 密钥</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddConfigurationEncryptor(this IServiceCollection services, string base64Key)
    {
        Throw.IfNull(services, nameof(services));
        Ensure.NotNullOrWhiteSpace(base64Key, nameof(base64Key));

        // The encryptor is built once, here at registration, and shared as one singleton instance.
        var encryptor = AesConfigurationEncryptor.FromBase64Key(base64Key);
        services.AddSingleton<IConfigurationEncryptor>(encryptor);
        LogDebug("配置加密器已注册（从 Base64 密钥）");

        return services;
    }

    /// <summary>
    /// 注册配置加密器到 DI 容器（从配置中读取密钥）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configuration">配置来源</param>
    /// <param name="keyConfigurationKey">密钥配置键，默认为 "Configuration:EncryptionKey"</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddConfigurationEncryptorFromConfig(
        this IServiceCollection services,
        IConfiguration configuration,
        string? keyConfigurationKey = null)
    {
        Throw.IfNull(services, nameof(services));
        Throw.IfNull(configuration, nameof(configuration));

        // An explicit key path replaces the default, e.g. "Secrets:Key" is read as
        // configuration["Secrets:Key"].
        var key = keyConfigurationKey ?? "Configuration:EncryptionKey";
        var base64Key = configuration[key];

        // A missing or blank key registers nothing. The decryption overload that takes no
        // encryptor then throws when the options are bound.
        if (string.IsNullOrWhiteSpace(base64Key))
        {
            LogDebug($"未找到加密密钥配置: {key}，跳过加密器注册");
            return services;
        }

        return services.AddConfigurationEncryptor(base64Key);
    }

    /// <summary>
    /// 带解密支持的配置选项注册（手动指定类型和配置）
    /// </summary>
    /// <remarks>
    /// 适用于已知具体类型且需要解密支持的场景。
    /// </remarks>
    public static IServiceCollection AddConfigurableOptionsWithDecryption<TOptions>(
        this IServiceCollection services,
        IConfiguration configuration,
        IConfigurationEncryptor encryptor)
        where TOptions : class, IConfigurableOptions
    {
        // Configuration is not null-checked here. A null value sends binding to the container's
        // configuration in BindConfigurationSection.
        Throw.IfNull(services, nameof(services));
        Throw.IfNull(encryptor, nameof(encryptor));

        EnsureInitialized(configuration);

        // The passed encryptor is added only if none is registered yet. Otherwise
        // BindWithDecryption resolves the existing one from the container, and the argument goes
        // unused.
        var encryptorRegistered = services.Any(d => d.ServiceType == typeof(IConfigurationEncryptor));
        if (!encryptorRegistered)
        {
            services.AddSingleton(encryptor);
        }

        // BindWithDecryption replaces the standard Bind, so this registration does not get the
        // change-token source that Bind adds.
        ConfigureOptionsCore<TOptions>(services, configuration, BindWithDecryption<TOptions>, logPrefix: "[解密] ");

        return services;
    }

    /// <summary>
    /// 带解密支持的配置选项注册（使用 IServiceProvider 中注册的加密器）
    /// </summary>
    /// <remarks>
    /// 从 DI 容器中获取 <see cref="IConfigurationEncryptor"/>，未注册时绑定将抛出异常。
    /// </remarks>
    public static IServiceCollection AddConfigurableOptionsWithDecryption<TOptions>(
        this IServiceCollection services,
        IConfiguration configuration)
        where TOptions : class, IConfigurableOptions
    {
        Throw.IfNull(services, nameof(services));

        EnsureInitialized(configuration);

        // Unlike BindWithDecryption, this lambda resolves the encryptor when the options are
        // created and fails then, instead of leaving values encrypted.
        ConfigureOptionsCore<TOptions>(services, configuration, (options, section, config, sp) =>
        {
            var encryptor = sp?.GetService<IConfigurationEncryptor>();
            if (encryptor == null)
            {
                throw new InvalidOperationException(
                    "未找到注册的 IConfigurationEncryptor。请先调用 services.AddConfigurationEncryptor() 注册加密器。");
            }
            var encryptedPrefix = ConfigurationEncryptionExtensions.GetEncryptedPrefix(config, true);
            BindObjectWithDecryption(options, section, encryptor, encryptedPrefix,
                config, sp, typeof(TOptions).Name);
        }, "[解密] ");

        return services;
    }

    /// <summary>
    /// The shape shared by every custom bind step. The service provider comes from the options
    /// factory, so encryptors can be resolved late.
    /// </summary>
    private delegate void BindAction<TOptions>(TOptions options, IConfigurationSection section, IConfiguration? configuration, IServiceProvider? serviceProvider)
        where TOptions : class, IConfigurableOptions;

    /// <summary>
    /// The steps run in a fixed order: bind, post-configure, validators, change tracking,
    /// required-section check. PostConfigure actions always run after Configure actions, whatever
    /// order they were added in.
    /// </summary>
    private static OptionsBuilder<TOptions> ConfigureOptionsCore<TOptions>(
        IServiceCollection services,
        IConfiguration? configuration,
        BindAction<TOptions>? bindAction = null,
        string logPrefix = "")
        where TOptions : class, IConfigurableOptions
    {
        var optionsType = typeof(TOptions);
        var sectionName = ConfigurationHelper.GetSectionName<TOptions>();

        LogDebug($"{logPrefix}注册配置选项: {optionsType.Name} (节: {sectionName})");

        // Null when no configuration was passed. BindConfigurationSection then defers the lookup
        // to the container.
        var configSection = configuration?.GetSection(sectionName);
        var optionsBuilder = services.AddOptions<TOptions>();

        BindConfigurationSection(optionsBuilder, configSection, configuration, bindAction, sectionName, optionsType.Name, logPrefix);
        AddPostConfiguration(optionsBuilder, optionsType, logPrefix);
        AddValidation(services, optionsBuilder, optionsType, logPrefix);
        // Bind already adds a change-token source for the section it binds
        var boundWithChangeToken = bindAction == null && configSection?.Exists() == true;
        AddChangeListener(services, optionsBuilder, optionsType, sectionName, logPrefix, configuration, boundWithChangeToken);
        // Added last, so its message joins the data-annotation and custom validator results.
        AddRequiredValidation(optionsBuilder, optionsType, configuration, sectionName, logPrefix);

        LogDebug(logPrefix + "配置选项注册完成: " + optionsType.Name);
        return optionsBuilder;
    }

    private static void BindConfigurationSection<TOptions>(
        OptionsBuilder<TOptions> optionsBuilder,
        IConfigurationSection? configSection,
        IConfiguration? configuration,
        BindAction<TOptions>? bindAction,
        string sectionName,
        string optionsTypeName,
        string logPrefix)
        where TOptions : class, IConfigurableOptions
    {
        // Nothing is bound now. The section is looked up on every options creation, and a missing
        // section leaves the constructor defaults.
        if (configuration == null)
        {
            // No configuration passed: bind the section from the container's IConfiguration
            optionsBuilder.Configure<IServiceProvider>((options, sp) =>
            {
                var config = sp.GetService<IConfiguration>();
                var section = config?.GetSection(sectionName);
                if (section?.Exists() != true) return;
                if (bindAction != null) bindAction(options, section, config, sp);
                else section.Bind(options);
            });
            LogDebug($"{logPrefix}配置节 '{sectionName}' 将从容器中的配置绑定到 {optionsTypeName}");
        }
        else if (bindAction != null)
        {
            // Existence is checked once, at registration. If the section is absent now, no
            // Configure action is added, so a section that appears later is never bound on this
            // path.
            if (configSection?.Exists() == true)
            {
                // The captured section is bound again on each options creation, so later value
                // changes in an existing section are still read.
                optionsBuilder.Configure<IServiceProvider>((options, sp) =>
                    bindAction(options, configSection, configuration, sp));
                LogDebug($"{logPrefix}配置节 '{sectionName}' 已绑定到 {optionsTypeName}");
            }
            else
            {
                LogDebug($"{logPrefix}配置节 '{sectionName}' 不存在，使用默认值");
            }
        }
        else
        {
            if (configSection?.Exists() == true)
            {
                // The standard binder, which also registers a change-token source for this
                // section.
                optionsBuilder.Bind(configSection);
                LogDebug($"{logPrefix}配置节 '{sectionName}' 已绑定到 {optionsTypeName}");
            }
            else
            {
                LogDebug($"{logPrefix}配置节 '{sectionName}' 不存在，使用默认值");
            }
        }
    }

    private static void AddPostConfiguration<TOptions>(
        OptionsBuilder<TOptions> optionsBuilder,
        Type optionsType,
        string logPrefix)
        where TOptions : class, IConfigurableOptions
    {
        // Only types implementing the generic interface get a post-configuration hook.
        if (!typeof(IConfigurableOptions<TOptions>).IsAssignableFrom(optionsType))
            return;

        // The hook sees the already bound values. Rethrowing after logging makes the options
        // creation itself fail.
        optionsBuilder.PostConfigure<IServiceProvider>((options, sp) =>
        {
            try
            {
                // Uses the container's configuration, not the one passed at registration, so the
                // two can differ.
                var configuration = sp.GetService<IConfiguration>();
                ((IConfigurableOptions<TOptions>)options).PostConfigure(options, configuration);

                LogDebug($"{logPrefix}执行后置配置: {optionsType.Name}");
            }
            catch (Exception ex)
            {
                LogError($"{logPrefix}后置配置失败: {optionsType.Name}", ex);
                throw;
            }
        });
    }

    private static void AddValidation<TOptions>(
        IServiceCollection services,
        OptionsBuilder<TOptions> optionsBuilder,
        Type optionsType,
        string logPrefix)
        where TOptions : class, IConfigurableOptions
    {
        if (typeof(IConfigurableOptions<TOptions>).IsAssignableFrom(optionsType))
        {
            // A throwaway instance is created at registration only to read ValidatorType. A type
            // without a public parameterless constructor makes Activator throw here.
            var instance = (IConfigurableOptions<TOptions>)Activator.CreateInstance(optionsType)!;
            var validatorType = instance.ValidatorType;
            if (validatorType != null)
            {
                // Added with AddSingleton, so each registration of the same options type adds
                // another validator and all of them run.
                services.AddSingleton(typeof(IValidateOptions<TOptions>), validatorType);
                LogDebug($"{logPrefix}注册验证器: {validatorType.Name} -> {optionsType.Name}");
            }
        }

        // Data annotations are applied to every registered options type, whether or not it
        // declares a validator.
        optionsBuilder.ValidateDataAnnotations();

        if (ValidateOnStartEnabled)
        {
            // Moves validation, including the required-section check, to host start instead of the
            // first access to the options.
            optionsBuilder.ValidateOnStart();
        }
    }

    private static void AddChangeListener<TOptions>(
        IServiceCollection services,
        OptionsBuilder<TOptions> optionsBuilder,
        Type optionsType,
        string sectionName,
        string logPrefix,
        IConfiguration? configuration,
        bool boundWithChangeToken)
        where TOptions : class, IConfigurableOptions
    {
        // Skipped when Bind already added a token source, which avoids a second source for the
        // same section.
        if (!boundWithChangeToken)
        {
            services.AddSingleton<IOptionsChangeTokenSource<TOptions>>(sp =>
            {
                // Change tokens are only wired for the default (unnamed) options instance. The
                // section is looked up on the passed configuration, else the provider's.
                var config = configuration ?? sp.GetService<IConfiguration>() ?? new ConfigurationBuilder().Build();
                return new ConfigurationChangeTokenSource<TOptions>(
                    Microsoft.Extensions.Options.Options.DefaultName,
                    config.GetSection(sectionName));
            });
        }
        // A starter is added for every registered options type, whether or not it implements the
        // change callbacks.
        services.AddHostedService<OptionsChangeListenerStarter<TOptions>>();
        LogDebug($"{logPrefix}启用配置变更监听: {optionsType.Name}");
    }

    /// <summary>
    /// 添加必需配置验证器。
    /// 当 OptionsSettingsAttribute.IsRequired=true 时，启动时验证配置节是否存在。
    /// </summary>
    private static void AddRequiredValidation<TOptions>(
        OptionsBuilder<TOptions> optionsBuilder,
        Type optionsType,
        IConfiguration? configuration,
        string sectionName,
        string logPrefix)
        where TOptions : class, IConfigurableOptions
    {
        // Without the attribute, or with IsRequired false, no check is added.
        var attribute = optionsType.GetCustomAttribute<OptionsSettingsAttribute>();
        if (attribute?.IsRequired != true)
            return;

        // The check looks only at whether the section exists, not at its values. Having no
        // configuration at all counts as a failure.
        optionsBuilder.Validate<IServiceProvider>((options, sp) =>
        {
            // The configuration passed at registration is checked, else the one in the provider.
            var config = configuration ?? sp.GetService<IConfiguration>();
            if (config == null) return false;
            var configSection = config.GetSection(sectionName);
            return configSection.Exists();
        }, $"配置节 '{sectionName}' 是必需的，但未找到对应配置");

        LogDebug($"{logPrefix}配置节 '{sectionName}' 标记为必需");
    }

    private static void BindWithDecryption<TOptions>(
        TOptions options,
        IConfigurationSection section,
        IConfiguration? configuration,
        IServiceProvider? serviceProvider)
        where TOptions : class, IConfigurableOptions
    {
        // The encryptor can be null here. ProcessEncryptedValue then returns prefixed values
        // unchanged, so they are assigned still encrypted.
        var encryptor = serviceProvider?.GetService<IConfigurationEncryptor>();
        var encryptedPrefix = ConfigurationEncryptionExtensions.GetEncryptedPrefix(configuration, true);

        BindObjectWithDecryption(options, section, encryptor, encryptedPrefix,
            configuration, serviceProvider, typeof(TOptions).Name);
    }

    /// <summary>
    /// 绑定对象属性（支持解密）
    /// </summary>
    /// <param name="target">目标对象</param>
    /// <param name="section">配置节</param>
    /// <param name="encryptor">配置加密器</param>
    /// <param name="encryptedPrefix">加密值前缀</param>
    /// <param name="configuration">配置根</param>
    /// <param name="serviceProvider">服务提供者</param>
    /// <param name="currentPath">当前属性路径</param>
    /// <param name="depth">当前递归深度</param>
    private static void BindObjectWithDecryption(
        object target,
        IConfigurationSection section,
        IConfigurationEncryptor? encryptor,
        string encryptedPrefix,
        IConfiguration? configuration,
        IServiceProvider? serviceProvider,
        string currentPath,
        int depth = 0)
    {
        // Each nested object or collection element adds one level. Objects deeper than level 10
        // are left as constructed, and only a debug message records it.
        const int MaxBindDepth = 10;
        if (depth > MaxBindDepth)
        {
            LogDebug($"递归深度超过最大值 {MaxBindDepth}，停止处理: {currentPath}");
            return;
        }

        var type = target.GetType();
        // Read-only properties are skipped, even when they hold collections that could be filled.
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite);

        foreach (var prop in properties)
        {
            // The dotted path, e.g. "MyOptions.Db.Password", is used only in log and exception
            // messages.
            var propPath = currentPath + "." + prop.Name;
            var propSection = section.GetSection(prop.Name);

            // A key with a scalar value is converted directly. A key with only children goes to
            // the dictionary, collection or nested-object binding below.
            if (propSection.Exists() && propSection.Value != null)
            {
                var value = propSection.Value;
                value = ProcessEncryptedValue(value, encryptor, encryptedPrefix, propPath);
                SetPropertyValue(target, prop, value, propPath);
            }
            else if (propSection.Exists())
            {
                var propType = prop.PropertyType;

                // Only exact Dictionary<,>, List<>, HashSet<> and arrays are recognized.
                // Properties typed as interfaces such as IList<T> match no branch and keep their
                // value.
                var genericDefinition = propType.IsGenericType ? propType.GetGenericTypeDefinition() : null;
                if (genericDefinition == typeof(Dictionary<,>))
                {
                    BindDictionaryWithDecryption(target, prop, propSection, encryptor, encryptedPrefix,
                        configuration, serviceProvider, propPath, depth);
                }
                else if (propType.IsArray || genericDefinition == typeof(List<>) || genericDefinition == typeof(HashSet<>))
                {
                    BindCollectionWithDecryption(target, prop, propSection, encryptor, encryptedPrefix,
                        configuration, serviceProvider, propPath, depth);
                }
                else if (propType.IsClass && propType != typeof(string))
                {
                    // A fresh instance replaces whatever the property held, so values from the
                    // parent's initializer for that property are lost.
                    var nestedInstance = Activator.CreateInstance(propType);
                    if (nestedInstance != null)
                    {
                        BindObjectWithDecryption(nestedInstance, propSection, encryptor, encryptedPrefix,
                            configuration, serviceProvider, propPath, depth + 1);
                        prop.SetValue(target, nestedInstance);
                    }
                }
            }
            else
            {
                var value = section[prop.Name];
                if (value != null)
                {
                    value = ProcessEncryptedValue(value, encryptor, encryptedPrefix, propPath);
                    SetPropertyValue(target, prop, value, propPath);
                }
            }
        }
    }

    private static string ProcessEncryptedValue(string? value, IConfigurationEncryptor? encryptor, string encryptedPrefix, string propPath)
    {
        // Without an encryptor, values pass through untouched even if they carry the prefix.
        if (value == null || encryptor == null) return value!;

        // The prefix is matched ignoring case and removed before decrypting. Example: a value that
        // is the prefix in lower case followed by a payload sends only the payload to Decrypt.
        if (value.StartsWith(encryptedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                value = encryptor.Decrypt(value[encryptedPrefix.Length..]);
                // The message names no path or value, so nothing decrypted reaches the log.
                LogDebug($"配置项已解密处理");
            }
            catch (Exception ex)
            {
                LogError($"解密配置项失败: {propPath}", ex);
                // Decryption failures always propagate and abort the options creation, whatever
                // ThrowOnConfigurationConversionError says.
                throw;
            }
        }
        return value;
    }

    private static void SetPropertyValue(object target, PropertyInfo prop, string value, string propPath)
    {
        if (value == null) return;

        try
        {
            var converted = ConfigurationValueConverter.ConvertValue(value, prop.PropertyType);
            prop.SetValue(target, converted);
        }
        catch (Exception ex)
        {
            // The value is masked before logging because it may have just been decrypted.
            LogError($"配置值转换失败: {propPath}，目标类型: {prop.PropertyType.Name}，值: {SensitiveValueMasker.MaskValue(value, 4)}", ex);
            // When false, the property keeps its previous value and binding moves on to the next
            // property.
            if (ThrowOnConfigurationConversionError)
            {
                throw new InvalidOperationException(
                    $"配置值转换失败: {propPath}，目标类型: {prop.PropertyType.Name}", ex);
            }
        }
    }

    /// <summary>
    /// 绑定集合属性（支持解密）
    /// </summary>
    /// <param name="target">目标对象</param>
    /// <param name="prop">集合属性</param>
    /// <param name="section">配置节</param>
    /// <param name="encryptor">配置加密器</param>
    /// <param name="encryptedPrefix">加密值前缀</param>
    /// <param name="configuration">配置根</param>
    /// <param name="serviceProvider">服务提供者</param>
    /// <param name="propPath">属性路径</param>
    /// <param name="depth">当前递归深度</param>
    private static void BindCollectionWithDecryption(
        object target,
        PropertyInfo prop,
        IConfigurationSection section,
        IConfigurationEncryptor? encryptor,
        string encryptedPrefix,
        IConfiguration? configuration,
        IServiceProvider? serviceProvider,
        string propPath,
        int depth = 0)
    {
        var propType = prop.PropertyType;
        // The element type is the array's element type, or the single generic argument of List<T>
        // or HashSet<T>.
        var elementType = propType.IsArray ? propType.GetElementType()! : propType.GetGenericArguments()[0];

        var list = new List<object>();
        var index = 0;

        foreach (var childSection in section.GetChildren())
        {
            var elementPath = $"{propPath}[{index}]";

            // Scalar children without a value are skipped, so positions shift. Example: for string
            // elements with children "a", an object-only child, then "c", the result is ["a","c"],
            // and the path for "c" still reads [2].
            if (TryBindElementWithDecryption(elementType, childSection, encryptor, encryptedPrefix,
                    configuration, serviceProvider, elementPath, depth, out var element))
            {
                list.Add(element!);
            }
            index++;
        }

        // The array is created only after the loop, because the number of kept elements is known
        // only then.
        if (propType.IsArray)
        {
            var array = Array.CreateInstance(elementType, list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                array.SetValue(list[i], i);
            }
            prop.SetValue(target, array);
        }
        else
        {
            // List<T> or HashSet<T>, filled through their Add method
            var collection = Activator.CreateInstance(propType)!;
            // Found by element type, so this works for both List<T> and HashSet<T>. A HashSet
            // ignores duplicates, so the final count can be lower.
            var add = propType.GetMethod("Add", [elementType])!;
            foreach (var item in list)
            {
                add.Invoke(collection, [item]);
            }
            // Always replaces the property with a new collection. Items from the existing
            // collection are not kept.
            prop.SetValue(target, collection);
        }
    }

    /// <summary>
    /// 绑定字典属性（支持解密），键取子配置节名
    /// </summary>
    private static void BindDictionaryWithDecryption(
        object target,
        PropertyInfo prop,
        IConfigurationSection section,
        IConfigurationEncryptor? encryptor,
        string encryptedPrefix,
        IConfiguration? configuration,
        IServiceProvider? serviceProvider,
        string propPath,
        int depth)
    {
        // Argument 0 is the key type and argument 1 the value type of Dictionary<TKey,TValue>.
        var arguments = prop.PropertyType.GetGenericArguments();
        var valueType = arguments[1];
        var dictionary = (System.Collections.IDictionary)Activator.CreateInstance(prop.PropertyType)!;

        foreach (var childSection in section.GetChildren())
        {
            var entryPath = $"{propPath}[{childSection.Key}]";
            // The key comes from the child section's name. Its conversion is not wrapped in a try
            // here, unlike SetPropertyValue.
            var key = ConfigurationValueConverter.ConvertValue(childSection.Key, arguments[0])!;
            if (TryBindElementWithDecryption(valueType, childSection, encryptor, encryptedPrefix,
                    configuration, serviceProvider, entryPath, depth, out var element))
            {
                // Indexer assignment: two section keys that convert to the same key leave only the
                // later entry.
                dictionary[key] = element;
            }
        }

        // Replaces any existing dictionary, including entries set by the constructor.
        prop.SetValue(target, dictionary);
    }

    /// <summary>
    /// 绑定集合或字典的单个元素（支持解密）：类类型按对象绑定，其余按标量转换；无标量值时返回 false
    /// </summary>
    private static bool TryBindElementWithDecryption(
        Type elementType,
        IConfigurationSection section,
        IConfigurationEncryptor? encryptor,
        string encryptedPrefix,
        IConfiguration? configuration,
        IServiceProvider? serviceProvider,
        string elementPath,
        int depth,
        out object? element)
    {
        // Class-typed elements are bound as objects even when their section has no children, so
        // they count as present whenever an instance can be created.
        if (elementType.IsClass && elementType != typeof(string))
        {
            element = Activator.CreateInstance(elementType);
            if (element != null)
            {
                BindObjectWithDecryption(element, section, encryptor, encryptedPrefix,
                    configuration, serviceProvider, elementPath, depth + 1);
            }
            return element != null;
        }

        element = null;
        // A scalar element with no value is reported as absent, and the caller drops it.
        if (section.Value == null)
        {
            return false;
        }

        var value = ProcessEncryptedValue(section.Value, encryptor, encryptedPrefix, elementPath);
        // Conversion errors here are not caught, so they propagate regardless of
        // ThrowOnConfigurationConversionError.
        element = ConfigurationValueConverter.ConvertValue(value, elementType);
        return true;
    }

    /// <summary>
    /// Used by the assembly scan, so one broken assembly cannot abort registration of the others.
    /// </summary>
    private static IEnumerable<Type> SafeGetTypes(Assembly assembly)
    {
        if (assembly == null)
            return Array.Empty<Type>();

        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // ReflectionTypeLoadException.Types holds null entries for the types that failed to
            // load. Only the loaded types are kept.
            var validTypes = ex.Types.Where(t => t != null).Cast<Type>().ToList();
            LogDebug($"程序集 {assembly.GetName().Name} 部分类型加载失败，成功加载: {validTypes.Count}");
            return validTypes;
        }
        catch (Exception ex)
        {
            // Any other failure is logged, and the assembly contributes no types.
            LogError($"获取程序集类型失败: {assembly.GetName().Name}", ex);
            return Array.Empty<Type>();
        }
    }

    /// <summary>
    /// Debug messages depend on EnableLogging, which is read on every call and so follows later
    /// changes to it.
    /// </summary>
    private static void LogDebug(string message)
    {
        if (EnableLogging)
        {
            Log.Debug("[Configuration] {Message}", message);
        }
    }

    /// <summary>
    /// Errors are logged whether EnableLogging is on or off.
    /// </summary>
    private static void LogError(string message, Exception? exception = null)
    {
        if (exception != null)
        {
            Log.Error(exception, "[Configuration] {Message}", message);
        }
        else
        {
            Log.Error("[Configuration] {Message}", message);
        }
    }
}

/// <summary>
/// 配置变更监听启动服务，通过 IHostedService 在启动时注册监听，停止时自动取消
/// </summary>
internal class OptionsChangeListenerStarter<TOptions> : IHostedService
    where TOptions : class, IConfigurableOptions
{
    private readonly IOptionsMonitor<TOptions> _optionsMonitor;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    /// <summary>
    /// Holds the OnChange subscription. StopAsync disposes it so the monitor stops calling back.
    /// </summary>
    private IDisposable? _changeTokenRegistration;
    /// <summary>
    /// Counts failures in a row. Only a successful callback resets it; a stop and restart does not.
    /// </summary>
    private int _consecutiveFailures;
    /// <summary>
    /// Set by StopAsync and read inside the change callback, which can run on another thread.
    /// </summary>
    private volatile bool _isStopped;
    private const int MaxConsecutiveFailures = 3;

    /// <summary>
    /// Resolved by the host, which builds one starter per options type registered through
    /// AddChangeListener.
    /// </summary>
    public OptionsChangeListenerStarter(IOptionsMonitor<TOptions> optionsMonitor)
    {
        _optionsMonitor = Ensure.NotNull(optionsMonitor, nameof(optionsMonitor));
        _logger = Log.ForContext<OptionsChangeListenerStarter<TOptions>>();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // If start is already cancelled, nothing is subscribed, and StopAsync then has nothing to
        // dispose.
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.Debug("配置变更监听器启动被取消: {OptionsType}", typeof(TOptions).Name);
            return Task.CompletedTask;
        }

        // Cleared so that a start after an earlier stop accepts callbacks again.
        _isStopped = false;

        _changeTokenRegistration = _optionsMonitor.OnChange(newOptions =>
        {
            if (_isStopped) return; // 已停止状态，忽略回调
            try
            {
                // Options that do not implement the generic interface are ignored, and the failure
                // counter stays as it is.
                if (newOptions is IConfigurableOptions<TOptions> configurableNewOptions)
                {
                    // OnListener runs only after OnChange succeeds, and only for types that also
                    // implement the listener interface.
                    configurableNewOptions.OnChange(newOptions);
                    (newOptions as IConfigurableOptionsListener<TOptions>)?.OnListener(newOptions);
                    _consecutiveFailures = 0; // 成功执行后重置计数
                    _logger.Debug("配置变更回调已执行: {OptionsType}", typeof(TOptions).Name);
                }
            }
            catch (Exception ex)
            {
                // The callback stays subscribed after failures. Example: failures three and four
                // both log the warning, and one success sets the count back to 0.
                _consecutiveFailures++;
                _logger.Error(ex, "配置变更回调执行失败: {OptionsType}, 连续失败次数: {Count}",
                    typeof(TOptions).Name, _consecutiveFailures);

                if (_consecutiveFailures >= MaxConsecutiveFailures)
                {
                    _logger.Warning("配置变更回调连续失败 {Count} 次，可能存在配置不一致: {OptionsType}",
                        _consecutiveFailures, typeof(TOptions).Name);
                }
            }
        });

        _logger.Debug("配置变更监听器已启动: {OptionsType}", typeof(TOptions).Name);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Set before disposing, so a callback that fires during disposal returns early.
        _isStopped = true; // 设置停止标志，后续变更回调不再执行
        _changeTokenRegistration?.Dispose();
        _changeTokenRegistration = null;
        _logger.Debug("配置变更监听器已停止: {OptionsType}", typeof(TOptions).Name);
        return Task.CompletedTask;
    }
}
