/*
 * Masks sensitive values in JSON-like text by scanning its characters rather than parsing it, so
 * text that is not valid JSON is still processed. When a quoted name in the field set is followed
 * by a colon, a string value is replaced by "***" and a numeric value by 0. Every other value kind
 * is copied through unchanged.
 */
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Security.DataMasking;

/// <summary>
/// 敏感数据掩码工具类
/// </summary>
/// <remarks>
/// 用于日志输出前对敏感字段进行掩码处理，防止日志中包含敏感信息。
/// 支持 JSON 格式的敏感字段掩码。
/// </remarks>
public static class SensitiveDataMasker
{
    /// <summary>
    /// 敏感字段列表（可根据需要扩展）
    /// </summary>
    private static readonly HashSet<string> DefaultSensitiveFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "pwd", "secret", "token", "apikey", "api_key",
        "authorization", "credential", "privatekey", "private_key",
        "accesstoken", "access_token", "refreshtoken", "refresh_token",
        "creditcard", "credit_card", "cvv", "ssn"
    };

    /// <summary>
    /// 掩码 JSON 中的敏感字段
    /// </summary>
    /// <param name="json">原始 JSON 字符串</param>
    /// <param name="sensitiveFields">敏感字段列表（为空时使用默认列表）</param>
    /// <returns>掩码后的 JSON 字符串</returns>
    public static string Mask(string json, HashSet<string>? sensitiveFields = null)
    {
        if (string.IsNullOrEmpty(json))
            return json;

        // The default set ignores case; a set supplied by the caller uses whatever comparer it was
        // built with.
        var fields = sensitiveFields ?? DefaultSensitiveFields;
        var sb = new System.Text.StringBuilder(json.Length);
        var i = 0;

        while (i < json.Length)
        {
            // 查找字段名（以引号开头）
            if (json[i] == '"')
            {
                // Every quote is tried as the start of a name, whether it opens or closes a
                // string, so keys are found without tracking position. A span counts as a key only
                // when a colon follows it.
                var strStart = i + 1;
                var strEnd = json.IndexOf('"', strStart);
                if (strEnd > strStart)
                {
                    var field = json.AsSpan(strStart, strEnd - strStart);
                    if (fields.Contains(field.ToString()))
                    {
                        // 字段名后须跟冒号
                        var colon = strEnd + 1;
                        // Spaces or tabs between the name and the colon are dropped from the
                        // output, while those after the colon are copied.
                        while (colon < json.Length && (json[colon] == ' ' || json[colon] == '\t'))
                            colon++;

                        if (colon < json.Length && json[colon] == ':')
                        {
                            // 敏感字段：输出字段名
                            sb.Append('"');
                            sb.Append(field);
                            sb.Append("\":");

                            // 跳过空格
                            i = colon + 1;
                            while (i < json.Length && (json[i] == ' ' || json[i] == '\t'))
                            {
                                sb.Append(json[i]);
                                i++;
                            }

                            // 掩码值
                            if (i < json.Length && json[i] == '"')
                            {
                                // The value ends at the next quote; if no closing quote is found,
                                // the rest of the text is consumed.
                                sb.Append("\"***\"");
                                var valueEnd = json.IndexOf('"', i + 1);
                                i = valueEnd < 0 ? json.Length : valueEnd + 1;
                            }
                            else if (i < json.Length && (char.IsDigit(json[i]) || json[i] == '-'))
                            {
                                // 数字类型：掩码为 0
                                sb.Append('0');
                                // For example, "cvv": -12.5e3 becomes "cvv": 0.
                                while (i < json.Length && (char.IsDigit(json[i]) || json[i] == '.' || json[i] == '-' || json[i] == 'e' || json[i] == 'E' || json[i] == '+'))
                                    i++;
                            }
                            continue;
                        }
                    }
                }
            }

            sb.Append(json[i]);
            i++;
        }

        return sb.ToString();
    }
}
