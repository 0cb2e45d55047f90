using System.ComponentModel.DataAnnotations;
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Mapping;

/// <summary>
/// 映射选项
/// 
/// <para>配置对象映射器的行为选项</para>
/// 
/// <para>配置键：Mapping</para>
/// 
/// <para>功能说明：</para>
/// <list type="bullet">
/// <item><description>配置映射器的默认映射策略和验证规则</description></item>
/// <item><description>控制null值的处理方式</description></item>
/// <item><description>支持性能监控和日志记录</description></item>
/// <item><description>配置预定义的类型映射关系</description></item>
/// </list>
/// 
/// <para>设计原则：</para>
/// <list type="bullet">
/// <item><description>生产环境友好的默认配置</description></item>
/// <item><description>支持配置覆盖和扩展</description></item>
/// <item><description>清晰的配置语义</description></item>
/// <item><description>编译时绑定源生成器支持</description></item>
/// </list>
/// 
/// <para>使用示例：</para>
/// <code>
/// "Mapping": {
///   "IgnoreNullValues": true,
///   "EnableDeepMapping": true,
///   "IgnoreReadOnlyProperties": true,
///   "MaxRecursionDepth": 10,
///   "ValidateMappings": true,
///   "EnableLogging": true,
///   "LogTryMapErrors": true,
///   "EnableMetrics": false,
///   "TypeMappings": [
///     {
///       "SourceType": "SyleZo.Books.Domain.User.AppUser",
///       "DestinationType": "SyleZo.Core.Identity.CurrentUserInfo"
///     }
///   ]
/// }
/// </code>
/// </summary>
public class MappingOptions : IConfigurableOptions<MappingOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "Mapping";

    /// <summary>
    /// 获取配置对应的验证器类型
    /// </summary>
    Type IConfigurableOptions<MappingOptions>.ValidatorType => typeof(MappingOptionsValidator);

    /// <summary>
    /// 是否忽略 null 值映射
    /// 
    /// <para>- true：源属性为 null 时不映射到目标属性（保留目标属性的原值）</para>
    /// <para>- false：源属性为 null 时会覆盖目标属性（目标属性设为 null）</para>
    /// </summary>
    public bool IgnoreNullValues { get; set; }

    /// <summary>
    /// 是否启用深度映射（递归映射嵌套对象）
    /// 
    /// <para>- true：自动递归映射嵌套对象属性</para>
    /// <para>- false：只映射当前层级的属性，不递归</para>
    /// </summary>
    public bool EnableDeepMapping { get; set; } = true;

    /// <summary>
    /// 是否忽略只读属性
    /// 
    /// <para>- true：忽略 [ReadOnly] 特性标记的属性</para>
    /// <para>- false：尝试映射所有属性（可能抛出异常）</para>
    /// </summary>
    public bool IgnoreReadOnlyProperties { get; set; } = true;

    /// <summary>
    /// 最大递归深度（防止循环引用导致栈溢出）
    /// 
    /// <para>默认 10，建议不超过 100</para>
    /// </summary>
    public int MaxRecursionDepth { get; set; } = 10;

    /// <summary>
    /// 类型映射注册表（通过配置文件注册的类型映射）
    /// 
    /// <para>用于注册常用的映射关系，应用启动时自动加载</para>
    /// <para>例如：用户实体 -> 当前用户信息</para>
    /// </summary>
    public List<MappingTypeRegistration> TypeMappings { get; set; } = new();

    /// <summary>
    /// 是否启用日志记录
    /// 
    /// <para>- true：记录映射操作的错误和警告日志</para>
    /// <para>- false：不记录日志（高性能场景）</para>
    /// </summary>
    public bool EnableLogging { get; set; }

    /// <summary>
    /// 是否记录 TryMap 方法的失败日志
    /// 
    /// <para>- true：记录 TryMap 失败的原因（包含源类型、目标类型、错误信息）</para>
    /// <para>- false：静默失败，不记录日志</para>
    /// 
    /// <para>注意：仅在 EnableLogging = true 时生效</para>
    /// <para>建议：生产环境禁用此选项以避免日志过多</para>
    /// </summary>
    public bool LogTryMapErrors { get; set; } = true;

    /// <summary>
    /// 是否启用映射性能监控
    /// 
    /// <para>- true：记录映射次数、平均耗时、失败率等性能指标</para>
    /// <para>- false：不记录性能指标</para>
    /// 
    /// <para>配置示例：</para>
    /// <code>
    /// "Mapping": {
    ///   "EnableMetrics": true
    /// }
    /// </code>
    /// </summary>
    public bool EnableMetrics { get; set; }

    /// <summary>
    /// 是否在启动时验证映射配置
    /// 
    /// <para>- true：启动时验证所有类型映射是否正确配置</para>
    /// <para>- false：不验证，首次映射时才检查</para>
    /// </summary>
    public bool ValidateMappings { get; set; }

    /// <summary>
    /// 需要验证的映射类型对列表
    /// 
    /// <para>类型对只能在代码中设置：配置文件无法把类型名绑定到 Type，写在配置节中的条目会被忽略。</para>
    /// <para>设置示例：</para>
    /// <code>
    /// services.AddSyleZoObjectMapper(o => o.MappingsToValidate.Add((typeof(AppUser), typeof(CurrentUserInfo))));
    /// </code>
    /// </summary>
    public List<(Type SourceType, Type DestinationType)> MappingsToValidate { get; set; } = new();
}

/// <summary>
/// 映射类型注册项（用于在配置文件中注册映射关系）
/// </summary>
public class MappingTypeRegistration
{
    /// <summary>
    /// 源类型完全限定名
    /// </summary>
    [Required(ErrorMessage = "源类型不能为空")]
    public string SourceType { get; set; } = string.Empty;

    /// <summary>
    /// 目标类型完全限定名
    /// </summary>
    [Required(ErrorMessage = "目标类型不能为空")]
    public string DestinationType { get; set; } = string.Empty;
}

/// <summary>
/// 映射选项验证器
/// </summary>
public class MappingOptionsValidator : OptionsValidator<MappingOptions>
{
    /// <summary>
    /// 验证映射选项配置的有效性
    /// </summary>
    protected override void ValidateCore(MappingOptions options, List<string> errors)
    {
        // 验证递归深度范围
        if (options.MaxRecursionDepth < 1)
        {
            // Below 1 is an error that stops startup; 0 and negative values are both rejected.
            errors.Add($"MaxRecursionDepth 必须大于 0，当前值: {options.MaxRecursionDepth}");
        }

        // Above 100 only logs a warning and does not add an error, so for example 150 still passes
        // validation.
        if (options.MaxRecursionDepth > 100)
        {
            // 递归深度过大时警告，但不阻止启动
            Logging.Log.Warning(
                "[MappingOptions] MaxRecursionDepth 不建议超过 100，当前值: {Value}，可能导致性能问题",
                options.MaxRecursionDepth);
        }

        // 验证类型映射（如果配置了）
        foreach (var mapping in options.TypeMappings)
        {
            // When SourceType is blank, DestinationType is not checked, so one entry reports at
            // most one emptiness error.
            if (string.IsNullOrWhiteSpace(mapping.SourceType))
            {
                errors.Add("TypeMappings 中的 SourceType 不能为空");
            }
            else if (string.IsNullOrWhiteSpace(mapping.DestinationType))
            {
                errors.Add("TypeMappings 中的 DestinationType 不能为空");
            }
            else
            {
                // 验证类型是否可以解析
                try
                {
                    // With throwOnError false, a name that cannot be found returns null and adds
                    // no error; only exceptions thrown while parsing or loading reach the catch.
                    _ = Type.GetType(mapping.SourceType, throwOnError: false);
                }
                catch (Exception ex)
                {
                    errors.Add($"无法加载源类型: {mapping.SourceType}，错误: {ex.Message}");
                }

                try
                {
                    _ = Type.GetType(mapping.DestinationType, throwOnError: false);
                }
                catch (Exception ex)
                {
                    errors.Add($"无法加载目标类型: {mapping.DestinationType}，错误: {ex.Message}");
                }
            }
        }
    }
}
