using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyleZo.Core.Serialization.Converters;

/// <summary>
/// DateTime 转换器
/// 支持的格式：ISO 8601（写出时保留 Kind：UTC 带 Z，本地时间带偏移）、Unix 时间戳（秒或毫秒，按 UTC）
/// </summary>
public class JsonDateTimeConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// 读取并转换为 DateTime
    /// </summary>
    /// <exception cref="JsonException">解析失败时抛出</exception>
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // JSON null maps to MinValue, which Write turns back into null
        if (reader.TokenType == JsonTokenType.Null)
        {
            return DateTime.MinValue;
        }

        if (reader.TokenType == JsonTokenType.String)
        {
            var str = reader.GetString();
            if (string.IsNullOrWhiteSpace(str))
            {
                return DateTime.MinValue;
            }

            if (DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
            {
                return dt;
            }

            throw new JsonException($"无法将 '{str}' 解析为有效的 DateTime。支持的格式：ISO 8601（如 2024-01-15T10:30:00）");
        }

        if (reader.TokenType == JsonTokenType.Number)
        {
            // Seconds or milliseconds, told apart as JsonDateTimeOffsetConverter does
            return JsonDateTimeOffsetConverter.ConvertTimestampToDateTimeOffset(reader.GetInt64()).UtcDateTime;
        }

        throw new JsonException($"无法将 {reader.TokenType} 转换为 DateTime，期望字符串或数字类型。" +
                                $"当前位置：{reader.TokenStartIndex}");
    }

    /// <summary>
    /// 将 DateTime 写入 JSON
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        if (value == DateTime.MinValue)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStringValue(value.ToString("yyyy-MM-ddTHH:mm:ss.fffK", CultureInfo.InvariantCulture));
    }
}
