/*
 * Converts Guid to and from JSON strings. Writing uses one fixed format specifier (N by default);
 * reading accepts any form Guid.TryParse understands and falls back to a 32-character path. Null
 * tokens and blank strings read as Guid.Empty instead of failing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyleZo.Core.Serialization.Converters;

/// <summary>
/// Guid 的 JSON 序列化和反序列化转换器
/// 支持输出不带'-'的GUID
/// </summary>
public class JsonGuidConverter : JsonConverter<Guid>
{
    /// <summary>
    /// Always one of "N", "D", "B" or "P", in upper case.
    /// </summary>
    private readonly string _format;

    /// <summary>
    /// 初始化默认使用 Guid.ToString("N") 格式化（32位无连字符）的 Guid 转换器
    /// </summary>
    public JsonGuidConverter() : this("N")
    {
    }

    /// <summary>
    /// 创建指定 GUID 格式的转换器
    /// </summary>
    /// <param name="format">
    /// GUID 格式说明符：
    /// - "N": 32位无连字符
    /// - "D": 带连字符 (xxxxxxxx-xxxx-...)
    /// - "B": 带花括号
    /// - "P": 带圆括号
    /// 默认为 "N"
    /// </param>
    public JsonGuidConverter(string format)
    {
        // 验证格式说明符
        var formatUpper = format?.ToUpperInvariant() ?? "N";
        // The check runs after upper-casing, so "d" is accepted and stored as "D". Other
        // specifiers that Guid.ToString supports, such as "X", are rejected.
        if (formatUpper != "N" && formatUpper != "D" && 
            formatUpper != "B" && formatUpper != "P")
        {
            throw new ArgumentException($"无效的 GUID 格式 '{format}'，有效值为：N、D、B、P");
        }
        
        _format = formatUpper;
    }
    /// <summary>
    /// JSON反序列化
    /// </summary>
    public override Guid Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            // A JSON null reads as Guid.Empty rather than throwing.
            return Guid.Empty;
        }

        // Numbers, booleans, objects and arrays are rejected; only string tokens are parsed.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException($"无法将 {reader.TokenType} 转换为 Guid，期望字符串类型。" +
                $"当前位置：{reader.TokenStartIndex}，行号：{reader.CurrentDepth}");
        }

        var guidString = reader.GetString();
        if (string.IsNullOrWhiteSpace(guidString))
        {
            // Empty or whitespace-only strings also read as Guid.Empty.
            return Guid.Empty;
        }

        // 支持带连字符和不带连字符的GUID格式
        if (Guid.TryParse(guidString, out var result))
        {
            return result;
        }

        // 尝试按无连字符格式解析（32位连续字符）
        if (guidString.Length == 32 && Guid.TryParse(FormatGuidString(guidString), out result))
        {
            // The reformatted text goes back through Guid.TryParse, so a malformed result is
            // rejected rather than returned.
            return result;
        }

        throw new JsonException($"无法将 '{guidString}' 解析为有效的 Guid。" +
            $"支持的格式：N（32位无连字符）、D（带连字符）、B（带花括号）、P（带圆括号）");
    }

    /// <summary>
    /// JSON序列化
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options)
    {
        // For example, "N" writes 32 hex digits with no hyphens, and "D" writes the 36-character
        // hyphenated form.
        writer.WriteStringValue(value.ToString(_format));
    }

    private static string FormatGuidString(string value)
    {
        // 32个连续字符转换为标准GUID格式
        return string.Create(36, value, (span, source) =>
        {
            source.AsSpan().CopyTo(span);
            // 插入连字符
            span[8] = '-';
            span[13] = '-';
            span[18] = '-';
            span[23] = '-';
        });
    }
}
