using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Configuration;

/// <summary>
/// 配置验证上下文，包含验证配置时可能需要的额外信息。
/// </summary>
public class ConfigValidationContext
{
    /// <summary>
    /// 配置对象引用。
    /// </summary>
    public IConfiguration Configuration { get; }

    /// <summary>
    /// 初始化 <see cref="ConfigValidationContext"/> 的新实例。
    /// </summary>
    /// <param name="configuration">配置对象。</param>
    public ConfigValidationContext(IConfiguration configuration)
    {
        // Configuration is the only required member. The other members are optional and set with
        // init.
        Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    /// <summary>
    /// 服务提供者（用于解析依赖服务）。
    /// </summary>
    public IServiceProvider? ServiceProvider { get; init; }

    /// <summary>
    /// 应用环境名称（Development/Production 等）。
    /// </summary>
    public string? EnvironmentName { get; init; }

    /// <summary>
    /// 应用名称。
    /// </summary>
    public string? ApplicationName { get; init; }

    /// <summary>
    /// 当前验证阶段。
    /// </summary>
    public ConfigValidationPhase Phase { get; init; }

    /// <summary>
    /// 其他扩展属性（键值对字典）。
    /// </summary>
    public Dictionary<string, object?> Items { get; } = [];

    /// <summary>
    /// 获取或设置指定标识的扩展属性值。
    /// </summary>
    /// <param name="key">属性名。</param>
    public object? this[string key]
    {
        // A missing key returns null instead of throwing, so a stored null and an absent key
        // cannot be told apart.
        get => Items.TryGetValue(key, out var value) ? value : null;
        // Setting through the indexer overwrites any existing entry for the same key.
        set => Items[key] = value;
    }
}

/// <summary>
/// 配置验证结果模型。
/// </summary>
public class ConfigValidationResult
{
    /// <summary>
    /// 验证是否通过。
    /// </summary>
    public bool IsValid { get; private init; }

    /// <summary>
    /// 警告信息列表（不影响验证结果）。
    /// </summary>
    public IReadOnlyList<string> Warnings { get; private init; } = Array.Empty<string>();

    /// <summary>
    /// 错误信息列表（验证失败时）。
    /// </summary>
    public IReadOnlyList<string> Errors { get; private init; } = Array.Empty<string>();

    /// <summary>
    /// 验证器名称。
    /// </summary>
    public string? ValidatorName { get; private init; }

    /// <summary>
    /// 仅警告不中断的场景。
    /// </summary>
    public bool IsWarning { get; private init; }

    /// <summary>
    /// 创建验证成功结果。
    /// </summary>
    public static ConfigValidationResult Success() => new() { IsValid = true };

    /// <summary>
    /// 创建验证失败结果。
    /// </summary>
    public static ConfigValidationResult Fail(IEnumerable<string> errors, string? validatorName = null)
        => new() { IsValid = false, Errors = errors.ToList().AsReadOnly(), ValidatorName = validatorName };

    /// <summary>
    /// 创建验证失败结果（单个错误）。
    /// </summary>
    public static ConfigValidationResult Fail(string error, string? validatorName = null)
        => new() { IsValid = false, Errors = new[] { error }.AsReadOnly(), ValidatorName = validatorName };

    /// <summary>
    /// 创建带警告的成功结果。
    /// </summary>
    public static ConfigValidationResult Warning(IEnumerable<string> warnings, string? validatorName = null)
        => new() { IsValid = true, IsWarning = true, Warnings = warnings.ToList().AsReadOnly(), ValidatorName = validatorName };

    /// <summary>
    /// 创建带警告的成功结果（单个警告）。
    /// </summary>
    public static ConfigValidationResult Warning(string warning, string? validatorName = null)
        => new() { IsValid = true, IsWarning = true, Warnings = new[] { warning }.AsReadOnly(), ValidatorName = validatorName };
}
