using SyleZo.Core.Configuration;
using SyleZo.Core.Serialization.Converters;
using Microsoft.Extensions.Configuration;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyleZo.Core.Serialization;

/// <summary>
/// JSON 序列化配置
/// </summary>
/// <remarks>
/// 配置项可通过 appsettings.json 的 "JsonSerialization" 节配置：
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
/// </remarks>
public class JsonSerializerSettings : IConfigurableOptions<JsonSerializerSettings>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "JsonSerialization";

    /// <summary>
    /// 输出时格式化（缩进）
    /// </summary>
    /// <remarks>
    /// 注意：生产环境建议设为 false 以减少数据传输
    /// </remarks>
    public bool WriteIndented { get; set; } = false;

    /// <summary>
    /// 属性命名策略
    /// </summary>
    /// <remarks>
    /// 支持：CamelCase（驼峰命名）、PascalCase（保持原名）
    /// </remarks>
    public JsonNamingPolicyType PropertyNamingPolicy { get; set; } = JsonNamingPolicyType.CamelCase;

    /// <summary>
    /// 输出时忽略 null 值
    /// </summary>
    public bool IgnoreNullValues { get; set; } = true;

    /// <summary>
    /// Guid 序列化格式
    /// </summary>
    /// <remarks>
    /// 支持：
    /// - "N"（无连字符）：32 位 hex
    /// - "D"（标准格式）：36 字符带连字符
    /// - "B"（花括号）：{36 字符}
    /// - "P"（圆括号）：(36 字符)
    /// </remarks>
    public string GuidFormat { get; set; } = "N";

    /// <summary>
    /// 枚举命名策略
    /// </summary>
    public JsonNamingPolicyType EnumNamingPolicy { get; set; } = JsonNamingPolicyType.CamelCase;

    /// <summary>
    /// 允许将字符串反序列化为数字
    /// </summary>
    public bool AllowReadingFromString { get; set; } = true;

    /// <summary>
    /// 忽略只读字段
    /// </summary>
    public bool IgnoreReadOnlyFields { get; set; } = true;

    /// <summary>
    /// 忽略只读属性
    /// </summary>
    public bool IgnoreReadOnlyProperties { get; set; } = false;

    /// <summary>
    /// 属性名大小写不敏感
    /// </summary>
    public bool PropertyNameCaseInsensitive { get; set; } = true;

    /// <summary>
    /// 是否包含字段（非属性）
    /// </summary>
    public bool IncludeFields { get; set; } = false;

    /// <summary>
    /// 配置后处理钩子
    /// </summary>
    /// <param name="options">配置实例</param>
    /// <param name="configuration">配置源</param>
    public void PostConfigure(JsonSerializerSettings options, IConfiguration configuration)
    {
    }

    /// <summary>
    /// 转换为 .NET 的 JsonSerializerOptions
    /// </summary>
    /// <returns>配置好的 JsonSerializerOptions</returns>
    public JsonSerializerOptions ToJsonSerializerOptions()
    {
        // The converters are added after construction; the options instance stays mutable until
        // its first serialize call, which locks it.
        var options = new JsonSerializerOptions
        {
            // 属性命名策略
            PropertyNamingPolicy = PropertyNamingPolicy == JsonNamingPolicyType.CamelCase
                ? JsonNamingPolicy.CamelCase
                : null,

            // 输出格式
            WriteIndented = WriteIndented,

            // 空值处理
            DefaultIgnoreCondition = IgnoreNullValues
                ? JsonIgnoreCondition.WhenWritingNull
                : JsonIgnoreCondition.Never,

            // 数字处理
            NumberHandling = AllowReadingFromString
                ? JsonNumberHandling.AllowReadingFromString
                : JsonNumberHandling.Strict,

            // 大小写不敏感
            PropertyNameCaseInsensitive = PropertyNameCaseInsensitive,

            // 只读成员处理
            IgnoreReadOnlyProperties = IgnoreReadOnlyProperties,
            IgnoreReadOnlyFields = IgnoreReadOnlyFields,

            // 是否包含字段（非属性）
            IncludeFields = IncludeFields,

            // 禁用 HTML 转义（提升性能）
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        // 枚举命名策略
        var enumNamingPolicy = EnumNamingPolicy == JsonNamingPolicyType.CamelCase
            ? JsonNamingPolicy.CamelCase
            : null;

        // 添加自定义转换器
        options.Converters.Add(new JsonStringEnumConverter(enumNamingPolicy, allowIntegerValues: true));
        // GuidFormat is handed to the converter as given; the validator accepts any letter case
        // because it upper-cases before comparing.
        options.Converters.Add(new JsonGuidConverter(GuidFormat));
        // Adding both date converters replaces the default ISO handling for DateTime and
        // DateTimeOffset wherever these options are used.
        options.Converters.Add(new JsonDateTimeConverter());
        options.Converters.Add(new JsonDateTimeOffsetConverter());

        return options;
    }

    /// <summary>
    /// 获取验证器类型
    /// </summary>
    Type? IConfigurableOptions<JsonSerializerSettings>.ValidatorType => typeof(JsonSerializerSettingsValidator);
}

/// <summary>
/// JSON 序列化配置验证器
/// </summary>
public class JsonSerializerSettingsValidator : OptionsValidator<JsonSerializerSettings>
{
    /// <summary>
    /// These are the four Guid.ToString format letters that the validator allows.
    /// </summary>
    private static readonly string[] ValidGuidFormats = ["N", "D", "B", "P"];

    /// <summary>
    /// 验证配置项
    /// </summary>
    protected override void ValidateCore(JsonSerializerSettings options, List<string> errors)
    {
        // 验证 GuidFormat
        var guidFormat = options.GuidFormat?.ToUpperInvariant();
        // A null GuidFormat yields a null guidFormat, which is not in the list, so it is reported
        // as an error.
        if (!ValidGuidFormats.Contains(guidFormat))
        {
            errors.Add($"GuidFormat 必须是 N、D、B 或 P，当前值: {options.GuidFormat ?? "(null)"}");
        }

        // 验证 PropertyNamingPolicy 和 EnumNamingPolicy
        if (!Enum.IsDefined(typeof(JsonNamingPolicyType), options.PropertyNamingPolicy))
        {
            // A cast integer with no matching enum member, such as (JsonNamingPolicyType)99, is
            // caught here.
            errors.Add($"PropertyNamingPolicy 必须是有效的枚举值，当前值: {options.PropertyNamingPolicy}");
        }

        if (!Enum.IsDefined(typeof(JsonNamingPolicyType), options.EnumNamingPolicy))
        {
            errors.Add($"EnumNamingPolicy 必须是有效的枚举值，当前值: {options.EnumNamingPolicy}");
        }
    }
}
