using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyleZo.Core.Serialization.Converters;

/// <summary>
/// DateTimeOffset 转换器
/// 支持带时区偏移的日期时间（保留时区信息）
/// 支持的格式：ISO 8601 (带时区偏移)、Unix 时间戳（秒或毫秒）
/// </summary>
public class JsonDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
{
    /// <summary>
    /// 读取并转换为 DateTimeOffset
    /// </summary>
    /// <param name="reader">JSON 读取器</param>
    /// <param name="typeToConvert">目标类型</param>
    /// <param name="options">序列化选项</param>
    /// <returns>转换后的 DateTimeOffset</returns>
    /// <exception cref="JsonException">解析失败时抛出</exception>
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // 处理 null 值
        if (reader.TokenType == JsonTokenType.Null)
        {
            // JSON null maps to MinValue, which Write turns back into null, so null round-trips.
            return DateTimeOffset.MinValue;
        }

        // 处理字符串格式
        if (reader.TokenType == JsonTokenType.String)
        {
            var str = reader.GetString();
            if (string.IsNullOrWhiteSpace(str))
            {
                return DateTimeOffset.MinValue;
            }

            // 使用 RoundtripKind 保留时区信息
            if (DateTimeOffset.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dtOffset))
            {
                return dtOffset;
            }

            // 尝试作为本地时间解析，保留本地时区
            if (DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            {
                // Uses the host zone's offset at that date, so daylight saving shifts the result
                // between hosts.
                return new DateTimeOffset(dt, TimeZoneInfo.Local.GetUtcOffset(dt));
            }

            throw new JsonException($"无法将 '{str}' 解析为有效的 DateTimeOffset。支持的格式：ISO 8601（如 2024-01-15T10:30:00+08:00）");
        }

        // 处理数值格式（Unix 时间戳）
        if (reader.TokenType == JsonTokenType.Number)
        {
            // GetInt64 throws FormatException for fractional or out-of-range numbers, which is not
            // turned into a JsonException here.
            var timestamp = reader.GetInt64();
            return ConvertTimestampToDateTimeOffset(timestamp);
        }

        throw new JsonException($"无法将 {reader.TokenType} 转换为 DateTimeOffset，期望字符串或数字类型。" +
                                $"当前位置：{reader.TokenStartIndex}");
    }

    /// <summary>
    /// 将 DateTimeOffset 写入 JSON
    /// </summary>
    /// <param name="writer">JSON 写入器</param>
    /// <param name="value">要写入的值</param>
    /// <param name="options">序列化选项</param>
    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
    {
        // 处理 null 值
        if (value == DateTimeOffset.MinValue)
        {
            writer.WriteNullValue();
            return;
        }

        // 输出 ISO 8601 格式（带时区偏移，保留时区信息）
        writer.WriteStringValue(value.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// 将时间戳转换为 DateTimeOffset（自动识别秒级或毫秒级）
    /// </summary>
    /// <param name="timestamp">时间戳</param>
    /// <returns>转换后的 DateTimeOffset</returns>
    internal static DateTimeOffset ConvertTimestampToDateTimeOffset(long timestamp)
    {
        // 判断是秒级还是毫秒级时间戳
        if (timestamp < 100000000000L)
        {
            return DateTimeOffset.FromUnixTimeSeconds(timestamp);
        }
        else
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(timestamp);
        }
    }
}
