/*
 * Builds readable reports and flattened dictionaries from an IConfiguration tree for
 * troubleshooting. GenerateSummary either walks every key through AppendConfigurationSection, or,
 * for each given options type, resolves a section name with ConfigurationHelper.GetSectionName and
 * prints that section through AppendOptionsSummary. ExportAsDictionary and GenerateDiffReport
 * share FlattenConfiguration, which turns nested sections into colon-joined paths. Values whose
 * full path SensitiveValueMasker flags are masked by the summary walkers and, unless the caller
 * passes false, by GetValue and ExportAsDictionary. GetLoadStatus reports only existence and child
 * counts, never values.
 */
using System.Text;
using Microsoft.Extensions.Configuration;

namespace SyleZo.Core.Configuration;

/// <summary>
/// 配置诊断工具
///
/// 用途:
/// - 诊断配置加载问题
/// - 导出完整的配置摘要
/// - 比较不同环境的配置差异
///
/// 安全:
/// - 输出的敏感字段均经 SensitiveValueMasker 遮盖
/// - 避免输出密钥、密码等敏感信息
///
/// 使用示例:
/// <code>
/// // 生成配置摘要报告
/// var summary = ConfigurationDiagnostics.GenerateSummary(
///     configuration,
///     typeof(DatabaseOptions),
///     typeof(JwtOptions),
///     typeof(RedisOptions)
/// );
/// Console.WriteLine(summary);
/// </code>
/// </summary>
public static class ConfigurationDiagnostics
{
    /// <summary>
    /// 生成配置摘要报告
    /// </summary>
    /// <param name="configuration">配置对象</param>
    /// <param name="optionsTypes">要显示摘要的选项类型数组</param>
    /// <returns>格式化的配置摘要字符串</returns>
    public static string GenerateSummary(IConfiguration? configuration, params Type[]? optionsTypes)
    {
        // A null configuration yields a message string instead of an exception, so the method can
        // be called from logging code without a guard.
        if (configuration == null)
            return "配置对象为 null";

        var sb = new StringBuilder();
        sb.AppendLine("=== 配置摘要 ===");
        sb.AppendLine($"生成时间: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
        sb.AppendLine();

        // With no types given, the whole tree is dumped; passing an empty array behaves the same
        // as passing null.
        if (optionsTypes == null || optionsTypes.Length == 0)
        {
            sb.AppendLine("未指定选项类型，显示所有配置：");
            // An empty prefix makes top-level keys print without a leading colon, for example
            // "Jwt:Issuer" rather than ":Jwt:Issuer".
            AppendConfigurationSection(sb, configuration, "");
        }
        else
        {
            foreach (var optionsType in optionsTypes)
            {
                AppendOptionsSummary(sb, configuration, optionsType);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// 为特定选项类型生成摘要（使用泛型）
    /// </summary>
    /// <typeparam name="TOptions">配置选项类型</typeparam>
    /// <param name="configuration">配置对象</param>
    /// <returns>格式化的配置摘要字符串</returns>
    public static string GenerateSummary<TOptions>(IConfiguration? configuration) where TOptions : class, IConfigurableOptions
    {
        return GenerateSummary(configuration, typeof(TOptions));
    }

    /// <summary>
    /// 检查特定选项是否已加载配置
    /// </summary>
    /// <param name="configuration">配置对象</param>
    /// <param name="optionsTypes">要检查的选项类型</param>
    /// <returns>配置加载状态字典</returns>
    public static Dictionary<string, ConfigurationLoadStatus> GetLoadStatus(IConfiguration? configuration, params Type[]? optionsTypes)
    {
        var result = new Dictionary<string, ConfigurationLoadStatus>();

        // Null input gives an empty dictionary, not an exception.
        if (configuration == null || optionsTypes == null)
            return result;

        foreach (var optionsType in optionsTypes)
        {
            var sectionName = ConfigurationHelper.GetSectionName(optionsType);
            var section = configuration.GetSection(sectionName);

            // IsLoaded uses Exists(), which is true when the section has a value or any children;
            // HasValue is true only when the section itself is a non-empty leaf value.
            var status = new ConfigurationLoadStatus
            {
                OptionsType = optionsType,
                SectionName = sectionName,
                SectionPath = section.Path,
                IsLoaded = section.Exists(),
                HasValue = !string.IsNullOrEmpty(section.Value),
                ChildCount = section.GetChildren().Count()
            };

            // Entries are keyed by the simple type name, so two types with the same Name in
            // different namespaces leave only the later one's status.
            result[optionsType.Name] = status;
        }

        return result;
    }

    /// <summary>
    /// 获取配置值（使用敏感信息遮盖）
    /// </summary>
    /// <param name="configuration">配置对象</param>
    /// <param name="key">配置键</param>
    /// <param name="maskSensitive">是否遮盖敏感值</param>
    /// <returns>配置值（可能被遮盖）</returns>
    public static string? GetValue(IConfiguration configuration, string key, bool maskSensitive = true)
    {
        // A missing key reads as null and is returned as null; nested keys use colon paths such as
        // "Redis:Password".
        var value = configuration[key];
        if (value == null)
            return null;

        // Here, as in the flatten helpers, the whole key path is tested for sensitivity.
        if (maskSensitive && SensitiveValueMasker.IsSensitiveField(key))
            return SensitiveValueMasker.MaskValue(value, 4);

        return value;
    }

    /// <summary>
    /// 导出配置为字典（用于日志或调试）
    /// </summary>
    /// <param name="configuration">配置对象</param>
    /// <param name="sectionPath">可选的配置节路径</param>
    /// <param name="maskSensitive">是否遮盖敏感值</param>
    /// <returns>扁平化的配置字典</returns>
    public static Dictionary<string, string?> ExportAsDictionary(IConfiguration? configuration,
        string? sectionPath = null,
        bool maskSensitive = true)
    {
        var result = new Dictionary<string, string?>();
        // Without a section path the root is flattened; otherwise keys come out relative to the
        // section, so "Db:Password" under section "Db" becomes "Password". A null result only
        // arises from a null configuration.
        var section = !string.IsNullOrEmpty(sectionPath)
            ? configuration?.GetSection(sectionPath)
            : configuration;

        if (section == null)
            return result;

        FlattenConfiguration(section, "", result, maskSensitive);
        return result;
    }

    /// <summary>
    /// 生成配置差异报告
    /// </summary>
    /// <param name="configuration1">配置对象1</param>
    /// <param name="configuration2">配置对象2</param>
    /// <returns>差异报告</returns>
    public static string GenerateDiffReport(IConfiguration configuration1, IConfiguration configuration2)
    {
        // Both sides are flattened with masking on, so sensitive values are compared and printed
        // in their masked form.
        var dict1 = ExportAsDictionary(configuration1);
        var dict2 = ExportAsDictionary(configuration2);

        var sb = new StringBuilder();
        sb.AppendLine("=== 配置差异报告 ===");
        sb.AppendLine();

        // 仅在配置1中存在
        var onlyIn1 = dict1.Keys.Except(dict2.Keys).OrderBy(k => k).ToList();
        // The dictionaries use the default string comparer, so keys differing only in case, such
        // as "Db:Host" and "db:host", are listed as present on one side only.
        if (onlyIn1.Count > 0)
        {
            sb.AppendLine($"仅在配置1中存在 ({onlyIn1.Count}):");
            foreach (var key in onlyIn1)
            {
                sb.AppendLine($"  + {key}");
            }
            sb.AppendLine();
        }

        // 仅在配置2中存在
        var onlyIn2 = dict2.Keys.Except(dict1.Keys).OrderBy(k => k).ToList();
        if (onlyIn2.Count > 0)
        {
            sb.AppendLine($"仅在配置2中存在 ({onlyIn2.Count}):");
            foreach (var key in onlyIn2)
            {
                sb.AppendLine($"  - {key}");
            }
            sb.AppendLine();
        }

        // 值不同的
        var differentValues = dict1.Keys.Intersect(dict2.Keys)
            .Where(k => dict1[k] != dict2[k])
            .OrderBy(k => k)
            .ToList();

        if (differentValues.Count > 0)
        {
            sb.AppendLine($"值不同 ({differentValues.Count}):");
            foreach (var key in differentValues)
            {
                var value1 = dict1[key];
                var value2 = dict2[key];
                sb.AppendLine($"  ~ {key}:");
                sb.AppendLine($"      配置1: {value1 ?? "(null)"}");
                sb.AppendLine($"      配置2: {value2 ?? "(null)"}");
            }
        }

        // The "identical" line appears only when all three lists are empty.
        if (onlyIn1.Count == 0 && onlyIn2.Count == 0 && differentValues.Count == 0)
        {
            sb.AppendLine("两个配置完全相同。");
        }

        return sb.ToString();
    }

    /// <summary>
    /// 追加特定选项的配置摘要
    /// </summary>
    private static void AppendOptionsSummary(StringBuilder sb, IConfiguration configuration, Type optionsType)
    {
        // Paths printed under each type are relative to its section, and masking is always on
        // here.
        var sectionName = ConfigurationHelper.GetSectionName(optionsType);
        var section = configuration.GetSection(sectionName);

        sb.AppendLine($"[{optionsType.Name}]");
        sb.AppendLine($"  配置节: {sectionName}");
        sb.AppendLine($"  状态: {(section.Exists() ? "已加载" : "未找到")}");

        // A section that exists only as a leaf value flattens to no entries, so its header and
        // status print but no values follow.
        if (section.Exists())
        {
            var dict = new Dictionary<string, string?>();
            FlattenConfiguration(section, "", dict, true);

            if (dict.Count > 0)
            {
                sb.AppendLine("  配置值:");
                foreach (var kvp in dict.OrderBy(v => v.Key))
                {
                    // An empty flattened key is printed as a root marker so the line is not blank
                    // before the colon.
                    var key = string.IsNullOrEmpty(kvp.Key) ? "(根)" : kvp.Key;
                    sb.AppendLine($"    {key}: {kvp.Value ?? "(null)"}");
                }
            }
        }

        sb.AppendLine();
    }

    /// <summary>
    /// 递归构建配置摘要
    /// </summary>
    private static void AppendConfigurationSection(StringBuilder sb, IConfiguration section, string prefix)
    {
        // Unlike FlattenConfiguration, this walk always masks and takes no flag to turn masking
        // off.
        foreach (var child in section.GetChildren())
        {
            var childPath = string.IsNullOrEmpty(prefix) ? child.Key : $"{prefix}:{child.Key}";

            // A node that has a value is treated as a leaf, and any children it also has are not
            // visited; an empty-string value still counts as a leaf.
            if (child.Value != null)
            {
                // 这是一个值节点
                var value = SensitiveValueMasker.IsSensitiveField(childPath) ?
                    SensitiveValueMasker.MaskValue(child.Value, 4) : child.Value;
                sb.AppendLine($"  {childPath}: {value}");
            }
            else
            {
                // 这是一个子节点，递归处理
                AppendConfigurationSection(sb, child, childPath);
            }
        }
    }

    /// <summary>
    /// 递归展开配置树（扁平化字典）
    ///
    /// 安全说明:
    /// - maskSensitive=true 时使用敏感自动遮盖
    /// - 避免超深递归（防止 stack overflow），超过 20 层时停止展开
    /// </summary>
    /// <param name="section">配置节</param>
    /// <param name="prefix">路径前缀</param>
    /// <param name="result">输出字典</param>
    /// <param name="maskSensitive">是否遮盖敏感值</param>
    /// <param name="depth">当前展开深度</param>
    private static void FlattenConfiguration(IConfiguration section, string prefix,
        Dictionary<string, string?> result,
        bool maskSensitive,
        int depth = 0)
    {
        // 递归深度上限
        if (depth > 20)
            return;

        // The root call is at depth 0 and depth d emits paths of d + 1 segments, so keys with more
        // than 21 segments are dropped without notice.
        foreach (var child in section.GetChildren())
        {
            var childPath = string.IsNullOrEmpty(prefix) ? child.Key : $"{prefix}:{child.Key}";

            if (child.Value != null)
            {
                // Sensitivity is decided by the full path, as in GetValue.
                var value = maskSensitive && SensitiveValueMasker.IsSensitiveField(childPath) ?
                    SensitiveValueMasker.MaskValue(child.Value, 4) : child.Value;
                result[childPath] = value;
            }
            else
            {
                // Recursion carries the accumulated path, so each leaf is stored under its full
                // colon-joined key relative to the starting section.
                FlattenConfiguration(child, childPath, result, maskSensitive, depth + 1);
            }
        }
    }
}

/// <summary>
/// 配置加载状态
/// </summary>
public class ConfigurationLoadStatus
{
    /// <summary>
    /// 选项类型
    /// </summary>
    public Type OptionsType { get; init; } = typeof(object);

    /// <summary>
    /// 配置节名称
    /// </summary>
    public string SectionName { get; init; } = string.Empty;

    /// <summary>
    /// 配置节路径
    /// </summary>
    public string SectionPath { get; init; } = string.Empty;

    /// <summary>
    /// 是否已加载配置
    /// </summary>
    public bool IsLoaded { get; init; }

    /// <summary>
    /// 是否有直接的配置值
    /// </summary>
    public bool HasValue { get; init; }

    /// <summary>
    /// 子节点数量
    /// </summary>
    public int ChildCount { get; init; }

    /// <summary>
    /// 获取状态描述
    /// </summary>
    public override string ToString()
    {
        // The path is shown only when it is non-empty and differs from the name; from the root,
        // GetSection("Jwt") has Path "Jwt" and prints just the name, but from a section "App" it
        // prints "Jwt (路径: App:Jwt)".
        var pathInfo = string.IsNullOrEmpty(SectionPath) || SectionPath == SectionName
            ? SectionName
            : $"{SectionName} (路径: {SectionPath})";
        return $"[{OptionsType.Name}] {pathInfo}: {(IsLoaded ? "已加载" : "未找到")}";
    }
}
