using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyleZo.Core.Serialization.Converters;

/// <summary>
/// DateTime 的 JSON 时间戳序列化和反序列化转换器
/// 支持将 DateTime 序列化为毫秒级 Unix 时间戳 (long)
/// </summary>
/// <remarks>
/// 使用方法：
/// <code>
/// // 全局配置（推荐）
/// builder.Services.ConfigureHttpJsonOptions(options =>
/// {
///     options.SerializerOptions.Converters.Add(new JsonTimestampConverter());
/// });
/// 
/// // 或在模型属性上单独指定
/// [JsonConverter(typeof(JsonTimestampConverter))]
/// public DateTime CreatedAt { get; set; }
/// </code>
/// </remarks>
public class JsonTimestampConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// JSON 反序列化：时间戳 -> DateTime
    /// </summary>
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return DateTime.MinValue;
        }

        // 支持数字类型（long 或 double）
        if (reader.TokenType == JsonTokenType.Number)
        {
            // Integers are tried before doubles so whole-number stamps keep the
            // seconds-versus-milliseconds threshold rule; fractional values go to the seconds-only
            // path.
            if (reader.TryGetInt64(out var timestamp))
            {
                return ConvertTimestampToDateTime(timestamp);
            }
            if (reader.TryGetDouble(out var doubleTimestamp))
            {
                return ConvertTimestampToDateTime(doubleTimestamp);
            }
        }

        // 也支持字符串格式的数字（向后兼容）
        if (reader.TokenType == JsonTokenType.String)
        {
            var str = reader.GetString();
            // Empty strings read as DateTime.MinValue, the same value a JSON null gives.
            if (string.IsNullOrWhiteSpace(str))
            {
                return DateTime.MinValue;
            }

            if (long.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var timestamp))
            {
                return ConvertTimestampToDateTime(timestamp);
            }

            // A numeric string with a fraction is always read as seconds, never as milliseconds.
            if (double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var doubleTimestamp))
            {
                return ConvertTimestampToDateTime(doubleTimestamp);
            }
        }

        // Also reached by a number that fits neither long nor double, or a string that is not
        // numeric.
        throw new JsonException($"无法将 {reader.TokenType} 转换为时间戳 DateTime，期望数字类型。" +
            $"当前位置：{reader.TokenStartIndex}");
    }

    /// <summary>
    /// JSON 序列化：DateTime -> 毫秒级 Unix 时间戳
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // MinValue is written as null, which Read maps back to MinValue, so the round trip holds.
        if (value == DateTime.MinValue)
        {
            writer.WriteNullValue();
            return;
        }

        // 转换为毫秒级 Unix 时间戳
        var timestamp = new DateTimeOffset(value).ToUnixTimeMilliseconds();
        writer.WriteNumberValue(timestamp);
    }

    /// <summary>
    /// 将 Unix 时间戳转换为本地 DateTime
    /// </summary>
    /// <param name="timestamp">时间戳（支持秒级和毫秒级，自动判断）</param>
    /// <returns>本地 DateTime</returns>
    /// <remarks>
    /// 判断规则：
    /// - timestamp < 100000000000 （1973年之前）：秒级 Unix 时间戳
    /// - timestamp >= 100000000000 （1973年之后）：毫秒级 Unix 时间戳
    /// </remarks>
    private static DateTime ConvertTimestampToDateTime(long timestamp)
    {
        return TimestampHelper.ToLocalDateTime(timestamp);
    }

    /// <summary>
    /// 将 Unix 时间戳（浮点型）转换为本地 DateTime
    /// </summary>
    private static DateTime ConvertTimestampToDateTime(double timestamp)
    {
        // double 类型的时间戳按秒级处理，小数部分换算为毫秒
        var seconds = (long)timestamp;
        // Example: 1.5 gives 1 second plus 500 ms; truncation drops anything below a millisecond.
        var milliseconds = (long)((timestamp - seconds) * 1000);
        
        var dateTimeOffset = DateTimeOffset.FromUnixTimeSeconds(seconds);
        dateTimeOffset = dateTimeOffset.AddMilliseconds(milliseconds);
        
        return dateTimeOffset.LocalDateTime;
    }
}

/// <summary>
/// 时间戳辅助类，确保所有代码路径使用相同的判断逻辑
/// </summary>
internal static class TimestampHelper
{
    /// <summary>
    /// 秒级 vs 毫秒级的分割阈值
    /// </summary>
    public const long MillisecondsThreshold = 100_000_000_000;

    /// <summary>
    /// 将 Unix 时间戳转换为本地 DateTime
    /// </summary>
    public static DateTime ToLocalDateTime(long timestamp)
    {
        // Example: 1700000000 is below 100000000000 and is read as seconds; 1700000000000 is read
        // as milliseconds. Seconds values from about the year 5138 onward would be misread as
        // milliseconds.
        if (timestamp < MillisecondsThreshold)
        {
            return DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;
        }
        else
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime;
        }
    }

    /// <summary>
    /// 将 Unix 时间戳转换为 DateTimeOffset
    /// </summary>
    public static DateTimeOffset ToDateTimeOffset(long timestamp)
    {
        if (timestamp < MillisecondsThreshold)
        {
            return DateTimeOffset.FromUnixTimeSeconds(timestamp);
        }
        else
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(timestamp);
        }
    }
}
