using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyleZo.Core.Serialization;

/// <summary>
/// JSON 扩展方法
/// </summary>
public static class JsonExtensions
{
    #region 对象序列化扩展

    /// <summary>
    /// 将对象序列化为 JSON 字符串（扩展方法）
    /// </summary>
    /// <typeparam name="T">对象类型</typeparam>
    /// <param name="obj">要序列化的对象</param>
    /// <param name="options">序列化选项</param>
    /// <returns>JSON 字符串</returns>
    /// <example>
    /// <code>
    /// var json = user.ToJson();
    /// var json = order.ToJson(new JsonSerializerOptions { WriteIndented = true });
    /// </code>
    /// </example>
    public static string ToJson<T>(this T obj, JsonSerializerOptions? options = null)
    {
        return JSON.Serialize(obj, options);
    }

    /// <summary>
    /// 将对象序列化为格式化的 JSON 字符串
    /// </summary>
    /// <typeparam name="T">对象类型</typeparam>
    /// <param name="obj">要序列化的对象</param>
    /// <returns>格式化的 JSON 字符串</returns>
    public static string ToJsonIndented<T>(this T obj)
    {
        return JSON.SerializeIndented(obj);
    }

    /// <summary>
    /// 将对象序列化为 JsonElement
    /// </summary>
    /// <typeparam name="T">对象类型</typeparam>
    /// <param name="obj">要序列化的对象</param>
    /// <param name="options">序列化选项</param>
    /// <returns>JsonElement</returns>
    public static JsonElement ToJsonElement<T>(this T obj, JsonSerializerOptions? options = null)
    {
        var json = JSON.Serialize(obj, options);
        using var jsonDoc = JsonDocument.Parse(json);
        // Clone copies the root out of the pooled document, so the returned element stays readable
        // after the using block disposes jsonDoc.
        return jsonDoc.RootElement.Clone();
    }

    /// <summary>
    /// 将对象序列化为 JsonDocument
    /// </summary>
    /// <typeparam name="T">对象类型</typeparam>
    /// <param name="obj">要序列化的对象</param>
    /// <param name="options">序列化选项</param>
    /// <returns>JsonDocument</returns>
    public static JsonDocument ToJsonDocument<T>(this T obj, JsonSerializerOptions? options = null)
    {
        var json = JSON.Serialize(obj, options);
        // The caller owns this document and must dispose it; it rents pooled buffers that are only
        // returned on Dispose.
        return JsonDocument.Parse(json);
    }

    #endregion

    #region 字符串反序列化扩展

    /// <summary>
    /// 将 JSON 字符串反序列化为对象（扩展方法）
    /// </summary>
    /// <typeparam name="T">目标类型</typeparam>
    /// <param name="json">JSON 字符串</param>
    /// <param name="options">序列化选项</param>
    /// <returns>反序列化后的对象</returns>
    /// <example>
    /// <code>
    /// var user = jsonString.FromJson&lt;User&gt;();
    /// var order = jsonString.FromJson&lt;Order&gt;(options);
    /// </code>
    /// </example>
    public static T? FromJson<T>(this string json, JsonSerializerOptions? options = null)
    {
        return JSON.Deserialize<T>(json, options);
    }

    /// <summary>
    /// 将 JSON 字符串安全地反序列化为对象，失败时返回默认值
    /// </summary>
    /// <typeparam name="T">目标类型</typeparam>
    /// <param name="json">JSON 字符串</param>
    /// <param name="defaultValue">失败时返回的默认值</param>
    /// <returns>反序列化后的对象，失败返回默认值</returns>
    public static T? SafeFromJson<T>(this string json, T? defaultValue = default)
    {
        return JSON.SafeDeserialize(json, defaultValue);
    }

    /// <summary>
    /// 尝试将 JSON 字符串反序列化为对象
    /// </summary>
    /// <typeparam name="T">目标类型</typeparam>
    /// <param name="json">JSON 字符串</param>
    /// <param name="result">反序列化结果</param>
    /// <returns>是否成功</returns>
    public static bool TryFromJson<T>(this string json, out T? result)
    {
        return JSON.TryParse(json, out result);
    }

    /// <summary>
    /// 检查字符串是否为有效的 JSON
    /// </summary>
    /// <param name="json">JSON 字符串</param>
    /// <param name="requireStandard">是否要求严格 JSON 格式（不允许尾随逗号、注释等）。默认 false（支持 JSONC）</param>
    /// <returns>是否为有效的 JSON</returns>
    public static bool IsValidJson(this string json, bool requireStandard = false)
    {
        return JSON.IsValid(json, requireStandard);
    }

    /// <summary>
    /// 将 JSON 字符串解析为 JsonNode
    /// </summary>
    /// <param name="json">JSON 字符串</param>
    /// <returns>JsonNode 对象，如果输入为空或解析失败返回 null</returns>
    public static JsonNode? ToJsonNode(this string json)
    {
        // Blank or whitespace input returns null here, before JSON.Parse is ever reached.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        return JSON.Parse(json);
    }

    #endregion

    #region JsonElement 扩展

    /// <summary>
    /// 将 JsonElement 反序列化为对象
    /// </summary>
    /// <typeparam name="T">目标类型</typeparam>
    /// <param name="element">JsonElement</param>
    /// <param name="options">序列化选项</param>
    /// <returns>反序列化后的对象</returns>
    public static T? As<T>(this JsonElement element, JsonSerializerOptions? options = null)
    {
        // Unlike the property getters below, this does not catch JsonException, so a type mismatch
        // propagates to the caller.
        return JsonSerializer.Deserialize<T>(element, options);
    }

    /// <summary>
    /// 从 JsonElement 的指定属性获取值
    /// </summary>
    /// <typeparam name="T">目标类型</typeparam>
    /// <param name="element">JsonElement</param>
    /// <param name="propertyName">属性名</param>
    /// <param name="options">序列化选项</param>
    /// <returns>属性值，不存在则返回 default</returns>
    public static T? GetProperty<T>(this JsonElement element, string propertyName, JsonSerializerOptions? options = null)
    {
        // TryGetProperty on a non-object element throws InvalidOperationException, so arrays,
        // strings and other kinds are turned away first.
        if (element.ValueKind != JsonValueKind.Object)
            return default;

        if (element.TryGetProperty(propertyName, out var prop))
        {
            try
            {
                // Only JsonException is swallowed; a present property whose value cannot map to T
                // yields default, the same as a missing one.
                return JsonSerializer.Deserialize<T>(prop, options);
            }
            catch (JsonException)
            {
                return default;
            }
        }

        return default;
    }

    /// <summary>
    /// 尝试从 JsonElement 的指定属性获取值
    /// </summary>
    /// <typeparam name="T">目标类型</typeparam>
    /// <param name="element">JsonElement</param>
    /// <param name="propertyName">属性名</param>
    /// <param name="value">属性值</param>
    /// <param name="options">序列化选项</param>
    /// <returns>是否成功获取</returns>
    public static bool TryGetProperty<T>(this JsonElement element, string propertyName, out T? value, JsonSerializerOptions? options = null)
    {
        value = default;

        if (element.ValueKind != JsonValueKind.Object)
            return false;

        if (element.TryGetProperty(propertyName, out var prop))
        {
            try
            {
                // A JSON null value deserializes to default and still returns true, so true means
                // the property was found and parsed, not that it is non-null.
                value = JsonSerializer.Deserialize<T>(prop, options);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// 从 JsonElement 的指定属性获取字符串值
    /// </summary>
    /// <param name="element">JsonElement</param>
    /// <param name="propertyName">属性名</param>
    /// <returns>字符串值，不存在或类型不匹配则返回 null</returns>
    public static string? GetStringProperty(this JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return null;

        if (element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String)
            return prop.GetString();

        return null;
    }

    /// <summary>
    /// 从 JsonElement 的指定属性获取整数值
    /// </summary>
    /// <param name="element">JsonElement</param>
    /// <param name="propertyName">属性名</param>
    /// <param name="defaultValue">默认值</param>
    /// <returns>整数值，不存在或类型不匹配则返回默认值</returns>
    public static int GetIntProperty(this JsonElement element, string propertyName, int defaultValue = 0)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return defaultValue;

        // GetInt32 throws FormatException for numbers with fractions or outside the Int32 range,
        // for example 3.5 or 3000000000; only the kind is checked first.
        if (element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Number)
            return prop.GetInt32();

        return defaultValue;
    }

    /// <summary>
    /// 从 JsonElement 的指定属性获取长整数值
    /// </summary>
    /// <param name="element">JsonElement</param>
    /// <param name="propertyName">属性名</param>
    /// <param name="defaultValue">默认值</param>
    /// <returns>长整数值，不存在或类型不匹配则返回默认值</returns>
    public static long GetLongProperty(this JsonElement element, string propertyName, long defaultValue = 0)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return defaultValue;

        // GetInt64 throws for fractional numbers such as 1.5, as the kind check does not rule them
        // out.
        if (element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Number)
            return prop.GetInt64();

        return defaultValue;
    }

    /// <summary>
    /// 从 JsonElement 的指定属性获取双精度值
    /// </summary>
    /// <param name="element">JsonElement</param>
    /// <param name="propertyName">属性名</param>
    /// <param name="defaultValue">默认值</param>
    /// <returns>双精度值，不存在或类型不匹配则返回默认值</returns>
    public static double GetDoubleProperty(this JsonElement element, string propertyName, double defaultValue = 0)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return defaultValue;

        if (element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Number)
            return prop.GetDouble();

        return defaultValue;
    }

    /// <summary>
    /// 从 JsonElement 的指定属性获取布尔值
    /// </summary>
    /// <param name="element">JsonElement</param>
    /// <param name="propertyName">属性名</param>
    /// <param name="defaultValue">默认值</param>
    /// <returns>布尔值，不存在或类型不匹配则返回默认值</returns>
    public static bool GetBoolProperty(this JsonElement element, string propertyName, bool defaultValue = false)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return defaultValue;

        if (element.TryGetProperty(propertyName, out var prop))
        {
            // Only the literals true and false count; the strings "true" and "1" fall back to
            // defaultValue.
            if (prop.ValueKind == JsonValueKind.True || prop.ValueKind == JsonValueKind.False)
                return prop.GetBoolean();
        }

        return defaultValue;
    }

    /// <summary>
    /// 从 JsonElement 的指定属性获取 Guid 值
    /// </summary>
    /// <param name="element">JsonElement</param>
    /// <param name="propertyName">属性名</param>
    /// <param name="defaultValue">默认值</param>
    /// <returns>Guid 值，不存在或解析失败则返回默认值</returns>
    public static Guid GetGuidProperty(this JsonElement element, string propertyName, Guid defaultValue = default)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return defaultValue;

        if (element.TryGetProperty(propertyName, out var prop) &&
            prop.ValueKind == JsonValueKind.String &&
            Guid.TryParse(prop.GetString(), out var guidValue))
        {
            return guidValue;
        }

        return defaultValue;
    }

    /// <summary>
    /// 从 JsonElement 的指定属性获取 DateTime 值
    /// </summary>
    /// <param name="element">JsonElement</param>
    /// <param name="propertyName">属性名</param>
    /// <param name="defaultValue">默认值</param>
    /// <returns>DateTime 值，不存在或解析失败则返回默认值</returns>
    public static DateTime GetDateTimeProperty(this JsonElement element, string propertyName, DateTime defaultValue = default)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return defaultValue;

        if (element.TryGetProperty(propertyName, out var prop))
        {
            if (prop.ValueKind == JsonValueKind.String)
            {
                // Parsing uses the current culture, so the same string can give different dates on
                // differently configured hosts.
                if (DateTime.TryParse(prop.GetString(), out var dtValue))
                    return dtValue;
            }
            else if (prop.ValueKind == JsonValueKind.Number)
            {
                // GetInt64 throws for fractional timestamps such as 1700000000.5.
                var timestamp = prop.GetInt64();
                // Values up to 100000000000 are read as seconds, anything larger as milliseconds;
                // 1700000000 is seconds and 1700000000000 is milliseconds. This uses <= while
                // JsonDateTimeOffsetConverter uses <, so exactly 100000000000 is read differently
                // by the two.
                if (timestamp <= 100000000000) // 秒级
                {
                    // LocalDateTime converts to the host time zone, so the result depends on the
                    // server's zone setting.
                    return DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;
                }
                else // 毫秒级
                {
                    return DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime;
                }
            }
        }

        return defaultValue;
    }

    #endregion

    #region JSON 合并操作扩展

    /// <summary>
    /// 合并两个 JSON 字符串（Merge Patch 语义）
    /// </summary>
    /// <param name="baseJson">基础 JSON</param>
    /// <param name="overrideJson">覆盖 JSON</param>
    /// <returns>合并后的 JSON 字符串</returns>
    public static string MergeWith(this string baseJson, string overrideJson)
    {
        return JSON.Merge(baseJson, overrideJson);
    }

    #endregion

    #region JsonNode 扩展

    /// <summary>
    /// 从 JsonNode 获取指定类型的值
    /// </summary>
    /// <typeparam name="T">目标类型</typeparam>
    /// <param name="node">JsonNode</param>
    /// <param name="defaultValue">默认值</param>
    /// <returns>转换后的值，失败返回默认值</returns>
    public static T? GetValue<T>(this JsonNode? node, T? defaultValue = default)
    {
        if (node == null)
            return defaultValue;

        try
        {
            // JsonValue.GetValue throws InvalidOperationException when the stored value cannot
            // convert to T, and JsonObject or JsonArray throw it for any value request; both fall
            // through to a serializer round trip.
            return node.GetValue<T>();
        }
        catch (InvalidOperationException)
        {
            // JsonValue 的字符串值类型可能无法直接转换为目标类型，尝试通过反序列化转换
            try
            {
                // The round trip goes through JSON with the registered options, so for example a
                // string "5" can become an int when AllowReadingFromString is on.
                return JSON.Deserialize<T>(node.ToJsonString());
            }
            catch (JsonException)
            {
                return defaultValue;
            }
        }
        catch (FormatException)
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// 尝试从 JsonNode 获取指定类型的值
    /// </summary>
    /// <typeparam name="T">目标类型</typeparam>
    /// <param name="node">JsonNode</param>
    /// <param name="value">转换后的值</param>
    /// <returns>是否成功</returns>
    public static bool TryGetValue<T>(this JsonNode? node, out T? value)
    {
        value = default;

        if (node == null)
            return false;

        try
        {
            // Same two-step conversion as GetValue: direct conversion first, then a serializer
            // round trip on InvalidOperationException.
            value = node.GetValue<T>();
            return true;
        }
        catch (InvalidOperationException)
        {
            // JsonValue 的字符串值可能无法直接转换为目标类型，尝试通过反序列化转换
            try
            {
                var jsonString = node.ToJsonString();
                value = JSON.Deserialize<T>(jsonString);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// 安全地获取或创建 JsonObject 的属性
    /// </summary>
    /// <param name="obj">JsonObject</param>
    /// <param name="key">属性名</param>
    /// <param name="factory">当属性不存在时创建的工厂方法</param>
    /// <returns>属性值</returns>
    public static JsonNode? GetOrAdd(this JsonObject obj, string key, Func<JsonNode?> factory)
    {
        ArgumentNullException.ThrowIfNull(obj);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(factory);

        // An existing key whose value is JSON null is returned as null, and the factory is not
        // called.
        if (obj.TryGetPropertyValue(key, out var existingNode))
        {
            return existingNode;
        }

        var newNode = factory();
        // Adding a node that already has another parent throws InvalidOperationException, so the
        // factory must return a detached node.
        obj[key] = newNode;
        return newNode;
    }

    /// <summary>
    /// 安全获取属性，避免异常
    /// </summary>
    /// <param name="obj">JsonObject</param>
    /// <param name="key">属性名</param>
    /// <returns>属性值，不存在则返回 null</returns>
    public static JsonNode? GetPropertyOrNull(this JsonObject obj, string key)
    {
        ArgumentNullException.ThrowIfNull(obj);

        // A missing key and a key holding JSON null both give null here; use HasProperty to tell
        // them apart.
        return obj.TryGetPropertyValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// 检查属性是否存在
    /// </summary>
    /// <param name="obj">JsonObject</param>
    /// <param name="key">属性名</param>
    /// <returns>是否存在</returns>
    public static bool HasProperty(this JsonObject obj, string key)
    {
        ArgumentNullException.ThrowIfNull(obj);

        return obj.ContainsKey(key);
    }

    /// <summary>
    /// 深拷贝 JSON 对象
    /// </summary>
    /// <typeparam name="T">对象类型</typeparam>
    /// <param name="obj">要拷贝的对象</param>
    /// <returns>深拷贝后的对象</returns>
    /// <example>
    /// <code>
    /// var original = new User { Name = "John" };
    /// var clone = original.DeepClone();
    /// </code>
    /// </example>
    public static T? DeepClone<T>(this T obj)
    {
        return JSON.DeepClone(obj);
    }

    /// <summary>
    /// 将 JsonElement 转换为 JsonNode
    /// </summary>
    /// <param name="element">JsonElement</param>
    /// <returns>JsonNode</returns>
    public static JsonNode? ToJsonNode(this JsonElement element)
    {
        // Reparsing the raw text yields a new mutable tree that is independent of the element's
        // document.
        return JsonNode.Parse(element.GetRawText());
    }

    /// <summary>
    /// 通过路径导航获取值（支持点号路径，如 "a.b.c"）
    /// </summary>
    /// <typeparam name="T">目标类型</typeparam>
    /// <param name="node">JsonNode</param>
    /// <param name="path">属性路径，用点号分隔（如 "User.Name"）</param>
    /// <param name="defaultValue">默认值</param>
    /// <returns>转换后的值，路径不存在则返回默认值</returns>
    /// <example>
    /// <code>
    /// var jsonNode = JSON.Parse(jsonString);
    /// var userName = jsonNode.GetPathValue&lt;string&gt;("User.Name");
    /// var city = jsonNode.GetPathValue&lt;string&gt;("User.Address.City");
    /// </code>
    /// </example>
    public static T? GetPathValue<T>(this JsonNode? node, string path, T? defaultValue = default)
    {
        var target = GetNodeByPath(node, path);
        if (target == null)
            return defaultValue;

        return target.GetValue<T>(defaultValue);
    }

    /// <summary>
    /// 通过路径导航获取 JsonNode（支持点号路径，如 "a.b.c"）
    /// </summary>
    /// <param name="node">JsonNode</param>
    /// <param name="path">属性路径，用点号分隔</param>
    /// <returns>目标 JsonNode，不存在则返回 null</returns>
    /// <example>
    /// <code>
    /// var jsonNode = JSON.Parse(jsonString);
    /// var userNode = jsonNode.GetNodeByPath("User");
    /// var firstOrderName = jsonNode.GetNodeByPath("Orders.0.ProductName");
    /// </code>
    /// </example>
    public static JsonNode? GetNodeByPath(this JsonNode? node, string path)
    {
        // A null or empty path returns the node itself, so "" addresses the root.
        if (node == null || string.IsNullOrEmpty(path))
            return node;

        // Property names that contain a dot cannot be reached, because every dot is treated as a
        // separator.
        var parts = path.Split('.');

        var current = node;
        foreach (var part in parts)
        {
            if (current == null)
                return null;

            // 对象按属性名查找，数组按数字索引查找（如 "Orders.0"）
            if (current is JsonObject obj)
            {
                // A key that exists with a JSON null value gives null here, and the next step then
                // returns null.
                current = obj.TryGetPropertyValue(part, out var value) ? value : null;
            }
            else if (current is JsonArray arr && int.TryParse(part, out var index))
            {
                // Negative or out-of-range indices give null instead of throwing; "Orders.0"
                // returns the first element.
                current = index >= 0 && index < arr.Count ? arr[index] : null;
            }
            else
            {
                return null;
            }
        }

        return current;
    }

    /// <summary>
    /// 检查路径是否存在
    /// </summary>
    /// <param name="node">JsonNode</param>
    /// <param name="path">属性路径</param>
    /// <returns>路径是否存在</returns>
    public static bool HasPath(this JsonNode? node, string path)
    {
        // A path that exists but holds JSON null reports false, because the node found is null.
        return node.GetNodeByPath(path) != null;
    }

    /// <summary>
    /// 设置路径值（自动创建中间节点）
    /// </summary>
    /// <param name="node">JsonNode</param>
    /// <param name="path">属性路径</param>
    /// <param name="value">要设置的值</param>
    /// <returns>是否设置成功</returns>
    /// <example>
    /// <code>
    /// var jsonNode = JSON.Parse("{}");
    /// jsonNode.SetPathValue("User.Name", JSON.Parse("\"张三\""));
    /// jsonNode.SetPathValue("User.Age", JSON.Parse("30"));
    /// </code>
    /// </example>
    public static bool SetPathValue(this JsonNode? node, string path, JsonNode? value)
    {
        if (node == null || string.IsNullOrEmpty(path))
            return false;

        var parts = path.Split('.');
        // Split always returns at least one element, so this branch never runs once path is
        // non-empty.
        if (parts.Length == 0)
            return false;

        var current = node;
        for (int i = 0; i < parts.Length - 1; i++)
        {
            var part = parts[i];

            if (current is JsonObject obj)
            {
                // An existing key holding JSON null makes current null, and the loop then returns
                // false at the next type check.
                if (obj.TryGetPropertyValue(part, out var nextNode))
                {
                    current = nextNode;
                }
                else
                {
                    // 创建中间节点
                    var newObj = new JsonObject();
                    // Missing segments become new objects, so "User.Name" on {} creates
                    // {"User":{"Name":...}}; arrays are never created or indexed.
                    obj[part] = newObj;
                    current = newObj;
                }
            }
            else
            {
                // Intermediate nodes already created stay in the tree even when a later segment
                // fails.
                return false; // 中间不是对象，无法继续
            }
        }

        // 设置最终属性
        if (current is JsonObject finalObj)
        {
            // The final segment always sets or replaces a property; a value that already has a
            // parent throws InvalidOperationException.
            finalObj[parts[^1]] = value;
            return true;
        }

        return false;
    }

    #endregion
}
