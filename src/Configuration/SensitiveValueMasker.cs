using System.Text.RegularExpressions;

namespace SyleZo.Core.Configuration;

/// <summary>
/// 敏感值遮蔽工具，用于在日志和导出时保护敏感配置信息（如密码、密钥、Token 等）。
/// </summary>
public static class SensitiveValueMasker
{
    /// <summary>
    /// 常见敏感字段名称模式（不区分大小写）。
    /// </summary>
    /// <remarks>
    /// 此列表为默认模式，建议通过 <see cref="GetCurrentSensitivePatterns"/> 获取当前完整的敏感模式列表
    /// （包含运行时通过 <see cref="AddSensitivePatterns"/> 添加的所有模式）。
    /// </remarks>
    public static readonly string[] SensitivePatterns =
    [
        // 标准敏感字段
        "Password", "Pwd", "Secret", "SecretKey", "SecretToken",
        "ApiKey", "ApiSecret", "AccessToken", "RefreshToken", "AuthToken", "Token",
        "PrivateKey", "Credential", "AuthKey", "EncryptionKey",
        // 连接字符串
        "ConnectionString", "Connectionstring", "ConnString",
        // 常见的 JWT/OAuth 字段
        "JwtSecret", "JwtKey", "SigningKey",
        // 常见的云服务敏感字段
        "AccessKey", "SecretAccessKey", "AccessSecret",
        "ClientId", "ClientSecret",
        // 常见的第三方服务敏感字段
        "SmtpPassword", "MailPassword", "DbPassword", "DatabasePassword", "RedisPassword", "CachePassword"
    ];

    /// <summary>
    /// 敏感字段模式 HashSet（用于 O(1) 查询）。
    /// </summary>
    private static readonly HashSet<string> _sensitivePatterns = new(
        SensitivePatterns,
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 敏感字段匹配模式的编译正则表达式锁对象。
    /// </summary>
    private static readonly object _regexLock = new();

    /// <summary>
    /// 缓存的敏感字段匹配正则表达式（线程安全）。
    /// </summary>
    private static volatile Regex? _cachedSensitivePatternRegex;

    /// <summary>
    /// 公共敏感字段匹配正则表达式（延迟编译，仅在首次使用时创建）。
    /// </summary>
    private static Regex SensitivePatternRegex
    {
        get
        {
            // The regex is read lock-free through the volatile field, and the lock is taken only
            // while it is built.
            if (_cachedSensitivePatternRegex is not null)
            {
                return _cachedSensitivePatternRegex;
            }

            lock (_regexLock)
            {
                // Second check under the lock. Another thread may have built the regex already.
                if (_cachedSensitivePatternRegex is not null)
                {
                    return _cachedSensitivePatternRegex;
                }

                // 在锁内调用 BuildSensitivePattern，确保读取最新的 HashSet 并按长度降序排列
                _cachedSensitivePatternRegex = new Regex(
                    BuildSensitivePattern(),
                    RegexOptions.IgnoreCase | RegexOptions.Compiled);

                return _cachedSensitivePatternRegex;
            }
        }
    }

    /// <summary>
    /// 构建敏感字段匹配模式。
    /// </summary>
    private static string BuildSensitivePattern()
    {
        // 在锁内捕获快照，避免枚举时修改导致异常或不一致
        string[] patterns;
        // This lock is re-entrant from the getter and from AddSensitivePatterns, because Monitor
        // locks can be taken again on the same thread.
        lock (_regexLock)
        {
            patterns = _sensitivePatterns.ToArray();
        }

        // 按模式长度降序排列，确保交替匹配时优先尝试更长的模式
        return string.Join("|", patterns.Select(p => Regex.Escape(p)).OrderByDescending(p => p.Length));
    }

    /// <summary>
    /// 判断字段名是否可能包含敏感信息。
    /// </summary>
    /// <param name="fieldName">字段名称。</param>
    /// <returns>如果字段名匹配敏感模式则返回 true。</returns>
    public static bool IsSensitiveField(string? fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return false;
        }

        // This is a substring match that ignores case, not an exact name check.
        return SensitivePatternRegex.IsMatch(fieldName);
    }

    /// <summary>
    /// 遮蔽单个字段值。
    /// </summary>
    /// <param name="value">原始值。</param>
    /// <param name="visibleChars">保留可见字符数（默认 4）。</param>
    /// <returns>遮蔽后的值。</returns>
    public static string MaskValue(string? value, int visibleChars = 4)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Values of length visibleChars or less, and any non-positive visibleChars, become exactly
        // "****". No characters are revealed for them.
        if (visibleChars <= 0 || value.Length <= visibleChars)
        {
            // 防止 visibleChars 为负数导致的 Substring 异常
            return "****";
        }

        const string asterisk = "*";
        // At most 8 asterisks are used, so the masked length does not expose the real length. For
        // example, a 20-character value with 4 visible characters gives the first 4 characters
        // plus "********".
        var maxAsteriskLength = Math.Min(value.Length - visibleChars, 8);
        var asteriskCount = maxAsteriskLength;
        var asteriskRun = string.Concat(Enumerable.Repeat(asterisk, asteriskCount));
        return string.Concat(value.AsSpan(0, visibleChars), asteriskRun);
    }

    /// <summary>
    /// 遮蔽配置字典中的敏感值。
    /// </summary>
    /// <param name="values">原始配置字典。</param>
    /// <param name="visibleChars">保留可见字符数。</param>
    /// <returns>遮蔽后的字典（新实例）。</returns>
    public static Dictionary<string, string?> MaskSensitiveValues(IDictionary<string, string?>? values, int visibleChars = 4)
    {
        if (values is null)
        {
            // A null dictionary yields a new empty one, never null.
            return [];
        }

        var result = new Dictionary<string, string?>();
        foreach (var kvp in values)
        {
            // Empty sensitive values are copied as they are, not masked.
            if (IsSensitiveField(kvp.Key) && !string.IsNullOrEmpty(kvp.Value))
            {
                result[kvp.Key] = MaskValue(kvp.Value, visibleChars);
            }
            else
            {
                result[kvp.Key] = kvp.Value;
            }
        }
        return result;
    }

    /// <summary>
    /// 遮蔽嵌套配置字典中的敏感值（递归版本，支持 Dictionary 和 <see cref="IDictionary{TKey, TValue}"/> 混合嵌套）。
    /// </summary>
    /// <param name="values">原始配置字典。</param>
    /// <param name="visibleChars">保留可见字符数。</param>
    /// <returns>遮蔽后的嵌套字典（新实例）。</returns>
    public static Dictionary<string, object?> MaskNestedSensitiveValues(IDictionary<string, object?>? values, int visibleChars = 4)
    {
        if (values is null)
        {
            return [];
        }

        var result = new Dictionary<string, object?>();
        foreach (var kvp in values)
        {
            // Nested dictionaries are masked recursively. When the parent key is sensitive, every
            // string value beneath it is masked.
            if (kvp.Value is IDictionary<string, object?> nestedObj)
            {
                result[kvp.Key] = IsSensitiveField(kvp.Key)
                    ? MaskAllNestedValues(nestedObj, visibleChars)
                    : MaskNestedSensitiveValues(nestedObj, visibleChars);
            }
            else if (kvp.Value is IDictionary<string, string?> nestedStr)
            {
                result[kvp.Key] = IsSensitiveField(kvp.Key)
                    ? MaskAllNestedValues(nestedStr, visibleChars)
                    : MaskSensitiveValues(nestedStr, visibleChars);
            }
            else
            {
                // Only string values are masked. Sensitive keys that hold numbers or other objects
                // pass through unchanged.
                if (IsSensitiveField(kvp.Key) && kvp.Value is string strVal)
                {
                    result[kvp.Key] = MaskValue(strVal, visibleChars);
                }
                else
                {
                    result[kvp.Key] = kvp.Value;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// 遮蔽嵌套字典中的全部字符串值（用于敏感父键下的子项）。
    /// </summary>
    private static object? MaskAllNestedValues(object? value, int visibleChars) => value switch
    {
        IDictionary<string, object?> nested => nested.ToDictionary(p => p.Key, p => MaskAllNestedValues(p.Value, visibleChars)),
        IDictionary<string, string?> nestedStr => nestedStr.ToDictionary(p => p.Key, p => string.IsNullOrEmpty(p.Value) ? p.Value : MaskValue(p.Value, visibleChars)),
        string s => MaskValue(s, visibleChars),
        _ => value
    };

    /// <summary>
    /// 遮蔽连接字符串中的敏感值（密码部分）。
    /// </summary>
    /// <param name="connectionString">原始连接字符串。</param>
    /// <param name="visibleChars">保留可见字符数。</param>
    /// <returns>遮蔽后的连接字符串。</returns>
    public static string MaskConnectionString(string? connectionString, int visibleChars = 4)
    {
        if (string.IsNullOrEmpty(connectionString))
        {
            return string.Empty;
        }

        // A URI form (amqp://user:password@host) carries its password in the user info
        connectionString = Regex.Replace(connectionString, "(?<=://[^:/@]*:)[^@/]+(?=@)", m => MaskValue(m.Value, visibleChars));

        // 常见的连接字符串敏感参数名
        string[] sensitiveKeys = ["Password", "Pwd", "Pass"];
        // 使用配对引号感知的分号分割，避免将引号包裹的值内部分号当作分隔符
        var segments = SplitConnectionString(connectionString);
        var parts = new List<string>();

        foreach (var segment in segments)
        {
            var part = segment.Trim();
            if (string.IsNullOrEmpty(part))
            {
                continue;
            }

            var equalIndex = part.IndexOf('=');
            // A segment with no '=', or one starting with '=', is kept unchanged.
            if (equalIndex > 0)
            {
                var key = part[..equalIndex].Trim();
                // Only the first '=' splits key from value, so values may contain '='.
                var valueRaw = part[(equalIndex + 1)..];

                // 处理带引号包裹的连接字符串值：保留引号以在重新组装时恢复
                if (valueRaw.Length >= 2 && (valueRaw.StartsWith('"') && valueRaw.EndsWith('"') || valueRaw.StartsWith('\'') && valueRaw.EndsWith('\'')))
                {
                    var quote = valueRaw[0];
                    var unquoted = valueRaw[1..^1];
                    // The quotes are removed before masking, so they do not count toward the
                    // visible characters, and they are put back afterwards.
                    if (sensitiveKeys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)))
                    {
                        unquoted = MaskValue(unquoted, visibleChars);
                    }

                    parts.Add($"{key}={quote}{unquoted}{quote}");
                }
                else
                {
                    // 未加引号的值，直接 Trim 后处理
                    var value = valueRaw.Trim();
                    if (sensitiveKeys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)))
                    {
                        value = MaskValue(value, visibleChars);
                    }

                    parts.Add($"{key}={value}");
                }
            }
            else
            {
                parts.Add(part);
            }
        }

        // The output is re-joined with "; ". Spacing and empty segments may differ from the input.
        return string.Join("; ", parts);
    }

    /// <summary>
    /// 按分号分割连接字符串，但忽略包裹在引号（' 或 "）内的分号。
    /// </summary>
    private static List<string> SplitConnectionString(string connectionString)
    {
        var result = new List<string>();
        var current = 0;
        var inQuote = false;
        var quoteChar = '\0';

        for (var i = 0; i < connectionString.Length; i++)
        {
            var ch = connectionString[i];

            switch (inQuote)
            {
                // A quote opens a quoted run only when no run is open. A different quote character
                // inside the run has no effect.
                case false when ch is '"' or '\'':
                    inQuote = true;
                    quoteChar = ch;
                    continue;
                case true when ch == quoteChar:
                    inQuote = false;
                    quoteChar = '\0';
                    continue;
                // Only semicolons outside quotes split segments. An unterminated quote keeps
                // everything after it in one segment.
                case false when ch == ';':
                    // 保留作用域内的段落（仅当有内容时）
                    if (i > current)
                    {
                        result.Add(connectionString[current..i]);
                    }

                    // 索引 +1，以便跳过当前的分号分隔符
                    current = i + 1;
                    break;
            }
        }

        // 追加最后一部分（如果不等于结尾）
        if (current < connectionString.Length)
        {
            result.Add(connectionString[current..]);
        }

        return result;
    }

    /// <summary>
    /// 添加自定义敏感字段模式（线程安全）。
    /// </summary>
    /// <param name="patterns">字段名匹配模式。</param>
    public static void AddSensitivePatterns(params string[] patterns)
    {
        // A null or empty array is ignored, and the regex is not rebuilt.
        if (patterns is not { Length: > 0 })
        {
            return;
        }

        lock (_regexLock)
        {
            foreach (var pattern in patterns)
            {
                if (!string.IsNullOrWhiteSpace(pattern))
                {
                    // Blank patterns are skipped. Duplicates of existing patterns are absorbed,
                    // with case ignored.
                    _sensitivePatterns.Add(pattern);
                }
            }

            // 重新生成正则（清除缓存）
            _cachedSensitivePatternRegex = new Regex(
                BuildSensitivePattern(),
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }
    }

    /// <summary>
    /// 重置为默认敏感字段模式。
    /// </summary>
    public static void ResetSensitivePatterns()
    {
        lock (_regexLock)
        {
            // The pattern set is restored to the static default list, and every pattern added at
            // runtime is dropped.
            _sensitivePatterns.Clear();
            foreach (var p in SensitivePatterns)
            {
                _sensitivePatterns.Add(p);
            }

            // 重新生成正则（清除缓存）
            _cachedSensitivePatternRegex = new Regex(
                BuildSensitivePattern(),
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }
    }

    /// <summary>
    /// 获取当前所有敏感字段模式（返回快照）。
    /// </summary>
    /// <returns>敏感字段模式的只读列表。</returns>
    public static IReadOnlyCollection<string> GetCurrentSensitivePatterns()
    {
        lock (_regexLock)
        {
            // A copy is returned, so callers cannot change the live set through it.
            return [.. _sensitivePatterns];
        }
    }
}
