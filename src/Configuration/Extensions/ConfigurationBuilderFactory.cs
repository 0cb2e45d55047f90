using Microsoft.Extensions.Configuration;

namespace SyleZo.Core.Configuration.Extensions;

/// <summary>配置构建器工厂 - 统一的配置构建方法</summary>
/// <remarks>提供标准化的配置构建流程，确保所有项目的配置构建方式一致</remarks>
public static class ConfigurationBuilderFactory
{
    /// <summary>创建默认配置构建器</summary>
    /// <param name="basePath">基础路径</param>
    /// <param name="environmentName">环境名称，如果为 null 则使用默认</param>
    /// <param name="args">命令行参数</param>
    /// <param name="environmentVariablePrefix">环境变量前缀</param>
    /// <returns>配置构建器</returns>
    /// <remarks>
    /// 配置加载顺序（后加载的覆盖先加载的）：
    /// 1. appsettings.json
    /// 2. appsettings.{Environment}.json
    /// 3. Configuration/*.json
    /// 4. Configuration/{Environment}/*.json
    /// 5. 环境变量（可选前缀）
    /// 6. 命令行参数
    /// 7. Docker/K8s Secrets (/run/secrets)
    /// </remarks>
    public static IConfigurationBuilder CreateDefaultBuilder(
        string basePath,
        string? environmentName = null,
        string[]? args = null,
        string? environmentVariablePrefix = null)
    {
        // A null environment falls back to "Production", so appsettings.Production.json and
        // Configuration/Production are the files looked up.
        var builder = new ConfigurationBuilder()
            .SetBasePath(basePath)
            .AddMultiEnvironmentFiles(basePath, environmentName ?? "Production");

        // 环境变量
        if (string.IsNullOrEmpty(environmentVariablePrefix))
        {
            builder.AddEnvironmentVariables();
        }
        else
        {
            builder.AddEnvironmentVariables(environmentVariablePrefix);
        }

        // 命令行参数
        if (args is { Length: > 0 })
        {
            // Command-line arguments are added after environment variables, so a value given on
            // the command line overrides the same key from the environment.
            builder.AddCommandLine(args);
        }

        // Docker/K8s Secrets
        builder.AddDockerSecrets();

        // Secrets are added last and override every earlier source. When /run/secrets is missing,
        // nothing is added for them.
        return builder;
    }

    /// <summary>创建最小化配置构建器（无 Secrets）- 用于迁移等场景</summary>
    /// <param name="basePath">基础路径</param>
    /// <param name="environmentVariablePrefix">环境变量前缀</param>
    /// <returns>配置构建器</returns>
    /// <remarks>
    /// 适用场景：
    /// - 数据库迁移（dotnet ef）
    /// - CLI 工具
    /// - 本地开发调试
    /// </remarks>
    public static IConfigurationBuilder CreateMinimalBuilder(
        string basePath,
        string? environmentVariablePrefix = null)
    {
        // The relative file name resolves against basePath set above. No environment files,
        // command-line arguments or secrets are loaded here.
        var builder = new ConfigurationBuilder()
            .SetBasePath(basePath)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);

        if (string.IsNullOrEmpty(environmentVariablePrefix))
        {
            builder.AddEnvironmentVariables();
        }
        else
        {
            builder.AddEnvironmentVariables(environmentVariablePrefix);
        }

        return builder;
    }
}
