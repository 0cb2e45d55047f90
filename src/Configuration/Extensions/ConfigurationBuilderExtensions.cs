using SyleZo.Core.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.KeyPerFile;
using Microsoft.Extensions.FileProviders;
using System.IO;

namespace SyleZo.Core.Configuration.Extensions;

/// <summary>ConfigurationBuilder 扩展方法 - 配置构建器便捷方法</summary>
/// <remarks>提供常用的配置源添加方法，简化 ConfigurationBuilder 的使用</remarks>
public static class ConfigurationBuilderExtensions
{
    /// <summary>添加 Docker Secrets 配置源</summary>
    /// <param name="builder">配置构建器</param>
    /// <param name="secretsPath">Secrets 挂载路径，默认为 /run/secrets</param>
    /// <param name="optional">是否可选，默认为 true（容器外开发环境跳过）</param>
    /// <returns>配置构建器</returns>
    /// <example>
    /// <code>
    /// var config = new ConfigurationBuilder()
    ///     .AddDockerSecrets()  // 默认读取 /run/secrets
    ///     .Build();
    /// </code>
    /// </example>
    public static IConfigurationBuilder AddDockerSecrets(this IConfigurationBuilder builder, string secretsPath = "/run/secrets", bool optional = true)
    {
        Throw.IfNull(builder, nameof(builder));

        // 检查目录是否存在，如果不存在且 optional 为 false 则抛出异常
        if (!Directory.Exists(secretsPath))
        {
            // When the directory is missing and optional is true, no source is added at all, so a
            // run outside a container adds nothing instead of failing.
            if (!optional)
                throw new DirectoryNotFoundException($"Docker Secrets 目录不存在: {secretsPath}");
            return builder;  // 不抛出异常，仅返回 builder
        }

        // Each file in the directory becomes one configuration entry, with the file name as the
        // key and the file content as the value.
        builder.AddKeyPerFile(options =>
        {
            // PhysicalFileProvider needs an existing root directory, which the check above
            // guarantees at this point.
            options.FileProvider = new PhysicalFileProvider(secretsPath);
            options.Optional = optional;
            options.ReloadOnChange = true;
        });
        return builder;
    }

    /// <summary>添加 Kubernetes Secrets 配置源</summary>
    /// <param name="builder">配置构建器</param>
    /// <param name="secretsPath">Secrets 挂载路径，默认为 /etc/secrets</param>
    /// <param name="optional">是否可选，默认为 true</param>
    /// <returns>配置构建器</returns>
    public static IConfigurationBuilder AddKubernetesSecrets(this IConfigurationBuilder builder, string secretsPath = "/etc/secrets", bool optional = true)
    {
        // Kubernetes Secrets 使用与 Docker Secrets 相同的 KeyPerFile 格式
        return builder.AddDockerSecrets(secretsPath, optional);
    }

    /// <summary>添加环境变量 - 带前缀过滤</summary>
    /// <param name="builder">配置构建器</param>
    /// <param name="prefix">环境变量前缀</param>
    /// <param name="stripPrefix">是否去除前缀</param>
    /// <returns>配置构建器</returns>
    public static IConfigurationBuilder AddEnvironmentVariablesFiltered(this IConfigurationBuilder builder, string prefix, bool stripPrefix = true)
    {
        Throw.IfNull(builder, nameof(builder));

        if (!stripPrefix)
        {
            // The prefix stays in each key, so only the matching variables are added, with "__"
            // read as ":" as the environment variable source does.
            return builder.AddInMemoryCollection(Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
                .Where(e => ((string)e.Key).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(e => KeyValuePair.Create(((string)e.Key).Replace("__", ":"), (string?)e.Value)));
        }

        builder.AddEnvironmentVariables(options =>
        {
            options.Prefix = prefix;
        });

        return builder;
    }

    /// <summary>添加多环境配置文件</summary>
    /// <param name="builder">配置构建器</param>
    /// <param name="basePath">基础路径</param>
    /// <param name="environmentName">环境名称</param>
    /// <param name="optional">是否可选</param>
    /// <returns>配置构建器</returns>
    /// <remarks>
    /// 加载顺序：
    /// 1. appsettings.json
    /// 2. appsettings.{Environment}.json
    /// 3. Configuration/*.json
    /// 4. Configuration/{Environment}/*.json
    /// </remarks>
    public static IConfigurationBuilder AddMultiEnvironmentFiles(
        this IConfigurationBuilder builder,
        string basePath,
        string environmentName,
        bool optional = true)
    {
        Throw.IfNull(builder, nameof(builder));

        // 1. 基础配置文件
        var baseSettings = Path.Combine(basePath, "appsettings.json");
        // A missing optional file is skipped, so no source is registered for it. When optional is
        // false, the file is registered anyway, so a missing file fails at Build instead of being
        // ignored.
        if (File.Exists(baseSettings) || !optional)
        {
            builder.AddJsonFile(baseSettings, optional: optional, reloadOnChange: true);
        }

        // 2. 环境特定配置文件
        if (!string.IsNullOrEmpty(environmentName))
        {
            var envSettings = Path.Combine(basePath, $"appsettings.{environmentName}.json");
            if (File.Exists(envSettings) || !optional)
            {
                builder.AddJsonFile(envSettings, optional: optional, reloadOnChange: true);
            }
        }

        // 3. Configuration 目录下的配置文件
        var configDir = Path.Combine(basePath, "Configuration");
        // Later sources override earlier ones. Sorting by full path fixes the order, so with
        // a.json and b.json, keys in b.json win.
        if (Directory.Exists(configDir))
        {
            // 基础配置
            var baseConfigFiles = Directory.GetFiles(configDir, "*.json")
                .OrderBy(f => f);
            foreach (var file in baseConfigFiles)
            {
                // These paths come from Directory.GetFiles, so the files existed when they were
                // listed.
                builder.AddJsonFile(file, optional: optional, reloadOnChange: true);
            }

            // 环境特定配置
            if (!string.IsNullOrEmpty(environmentName))
            {
                // The environment subdirectory is loaded after the base Configuration files, so
                // its values override them.
                var envConfigDir = Path.Combine(configDir, environmentName);
                if (Directory.Exists(envConfigDir))
                {
                    var envConfigFiles = Directory.GetFiles(envConfigDir, "*.json")
                        .OrderBy(f => f);
                    foreach (var file in envConfigFiles)
                    {
                        builder.AddJsonFile(file, optional: optional, reloadOnChange: true);
                    }
                }
            }
        }

        return builder;
    }
}
