/*
 * Masks sensitive values in strings, objects, JSON text and dictionaries according to
 * DataMaskingOptions. The mask for each field name comes from FieldMaskTypes, and a full mask is
 * used when the name is not mapped. Every public entry point checks Enabled first and, when
 * masking is off, returns its input unchanged (for dictionaries, a shallow copy). Objects are
 * masked on a JSON round-trip copy through compiled getters and setters, and static caches shared
 * by all instances hold each type's maskable properties and accessors. JSON text is parsed and
 * rewritten node by node, and string values whose property name is in the sensitive set are
 * masked.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Json;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Security.DataMasking;

/// <summary>
/// 数据脱敏服务实现
/// </summary>
/// <remarks>初始化数据脱敏服务</remarks>
internal sealed class DataMasker(IOptions<DataMaskingOptions> options) : IDataMasker
{
    /// <summary>
    /// The options object is read once here and kept for the whole life of this instance.
    /// </summary>
    private readonly DataMaskingOptions _options = Ensure.NotNull(options?.Value);

    // 缓存 JsonSerializerOptions 避免每次创建新实例
    private static readonly JsonSerializerOptions CachedJsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false
    };

    // 缓存属性脱敏信息和属性访问器
    private static readonly ConcurrentDictionary<Type, PropertyMaskInfo[]> PropertyMaskCache = new();
    /// <summary>
    /// Both caches are static and keyed only by type. Each type's property list and accessors are
    /// therefore built once per process and reused by every DataMasker instance, whatever options
    /// that instance holds.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyAccessor>> AccessorCache = new();

    /// <inheritdoc />
    public string Mask(string value, MaskType maskType)
    {
        if (!_options.Enabled || string.IsNullOrEmpty(value))
            return value;

        return value.Mask(maskType, _options.MaskChar);
    }

    /// <inheritdoc />
    public T MaskObject<T>(T obj) where T : class
    {
        if (!_options.Enabled || obj is null)
            return obj;

        try
        {
            // A type with no readable, writable string property that is either marked with the
            // attribute or named in SensitiveFields is returned as the original object, with no
            // copy made.
            var propertyInfos = GetPropertyMaskInfos<T>();
            if (propertyInfos.Length == 0)
                return obj;

            var accessors = GetOrCreateAccessors<T>();
            // All masking is applied to a round-trip copy built as the static type T, so the
            // caller's instance keeps its values. Properties that exist only on a derived runtime
            // type do not reach the copy.
            var copy = CreateCopy(obj);

            foreach (var (property, maskType, prefixKeep, suffixKeep) in propertyInfos)
            {
                if (!accessors.TryGetValue(property.Name, out var accessor))
                    continue;

                var value = accessor.Getter(copy);
                if (string.IsNullOrEmpty(value))
                    continue;

                // A SensitiveData attribute always supplies its own MaskType. Only name-matched
                // properties fall back to FieldMaskTypes: a property named IdCard maps to
                // MaskType.IdCard, and one named Token maps to MaskType.Full.
                var type = maskType ?? GetMaskTypeForField(property.Name);
                string maskedValue;

                // Custom uses the attribute's PrefixKeep and SuffixKeep values instead of the
                // fixed 2 and 2 that the Mask extension applies.
                if (type == MaskType.Custom)
                {
                    maskedValue = value.MaskCustom(prefixKeep, suffixKeep, _options.MaskChar);
                }
                else
                {
                    maskedValue = value.Mask(type, _options.MaskChar);
                }

                accessor.Setter(copy, maskedValue);
            }

            return copy;
        }
        catch (JsonException ex)
        {
            // Only JsonException is caught. In that case a warning is logged and the original
            // object is returned unmasked.
            Log.Warning("[Security] 对象脱敏序列化失败: {Message}", ex.Message);
            return obj;
        }
    }

    /// <inheritdoc />
    public string MaskJson(string json, IEnumerable<string>? sensitiveFields = null)
    {
        if (!_options.Enabled || string.IsNullOrEmpty(json))
            return json;

        try
        {
            // Names supplied by the caller are compared case-insensitively. Without them the
            // configured SensitiveFields set is used, and property names are lowercased before the
            // lookup in either case.
            var fieldsSet = sensitiveFields?.ToHashSet(StringComparer.OrdinalIgnoreCase)
                          ?? _options.SensitiveFields;

            using var doc = JsonDocument.Parse(json);
            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false });

            // The output is compact whatever the input's indentation. For example, {"password":
            // "hunter2"} becomes {"password":"******"}, because "password" is not in
            // FieldMaskTypes and a full mask writes at most six characters.
            MaskJsonElement(doc.RootElement, writer, fieldsSet);
            // The writer buffers its output, so it must be flushed before the stream is read;
            // without the flush, the returned text could be cut short.
            writer.Flush();

            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch (JsonException ex)
        {
            Log.Warning("[Security] JSON 脱敏解析失败: {Message}", ex.Message);
            return json;
        }
    }

    /// <inheritdoc />
    public Dictionary<string, object> MaskDictionary(Dictionary<string, object>? dict)
    {
        // A null input gives an empty dictionary; when disabled an unmasked copy is returned,
        // as NullDataMasker does.
        if (dict is null)
            return [];

        if (!_options.Enabled)
            return new Dictionary<string, object>(dict);

        var result = new Dictionary<string, object>(dict.Count);

        foreach (var (key, value) in dict)
        {
            // Only string values under a sensitive key are masked. Every other value, including
            // nested dictionaries, is copied by reference without masking.
            if (IsSensitiveField(key) && value is string strValue)
            {
                var maskType = GetMaskTypeForField(key);
                result[key] = strValue.Mask(maskType, _options.MaskChar);
            }
            else
            {
                result[key] = value;
            }
        }

        return result;
    }

    /// <inheritdoc />
    public bool IsSensitiveField(string fieldName) =>
        _options.SensitiveFields.Contains(fieldName.ToLowerInvariant());

    #region Private Methods

    private static T CreateCopy<T>(T obj) where T : class
    {
        // The copy needs T to serialize and deserialize with System.Text.Json. A null naming
        // policy keeps the C# property names, so each value maps back to the same property.
        var json = JsonSerializer.Serialize(obj, CachedJsonOptions);
        return JsonSerializer.Deserialize<T>(json, CachedJsonOptions)!;
    }

    // 缓存属性脱敏信息
    private readonly record struct PropertyMaskInfo(
        PropertyInfo Property,
        MaskType? MaskType,
        int PrefixKeep,
        int SuffixKeep);

    // 属性脱敏信息缓存
    private PropertyMaskInfo[] GetPropertyMaskInfos<T>()
    {
        var type = typeof(T);
        // The factory calls the instance method IsSensitiveField. The cached list therefore
        // reflects the SensitiveFields of whichever instance first masks a given type.
        return PropertyMaskCache.GetOrAdd(type, t =>
        {
            var properties = t.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var infos = new List<PropertyMaskInfo>(properties.Length);

            foreach (var prop in properties)
            {
                // This filter matches the one in GetOrCreateAccessors, so every property listed
                // here also gets an accessor.
                if (!prop.CanRead || !prop.CanWrite || prop.PropertyType != typeof(string))
                    continue;

                var attr = prop.GetCustomAttribute<SensitiveDataAttribute>();
                if (attr is not null)
                {
                    infos.Add(new PropertyMaskInfo(prop, attr.MaskType, attr.PrefixKeep, attr.SuffixKeep));
                }
                else if (IsSensitiveField(prop.Name))
                {
                    // A name match without the attribute has no fixed mask type; the type is
                    // resolved later from FieldMaskTypes. If that type is Custom, two characters
                    // are kept at each end.
                    infos.Add(new PropertyMaskInfo(prop, null, 2, 2));
                }
            }

            return infos.ToArray();
        });
    }

    // 属性访问器（getter/setter）
    private sealed class PropertyAccessor(Func<object, string?> getter, Action<object, string?> setter)
    {
        public Func<object, string?> Getter { get; } = getter;
        public Action<object, string?> Setter { get; } = setter;
    }

    // 属性访问器缓存
    private static Dictionary<string, PropertyAccessor> GetOrCreateAccessors<T>()
    {
        var type = typeof(T);
        return AccessorCache.GetOrAdd(type, t =>
        {
            var properties = t.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var accessors = new Dictionary<string, PropertyAccessor>(properties.Length);

            foreach (var prop in properties)
            {
                if (!prop.CanRead || !prop.CanWrite || prop.PropertyType != typeof(string))
                    continue;

                var getter = CreateGetter(t, prop);
                var setter = CreateSetter(t, prop);
                accessors[prop.Name] = new PropertyAccessor(getter, setter);
            }

            return accessors;
        });
    }

    // 编译表达式创建 getter
    private static Func<object, string?> CreateGetter(Type type, PropertyInfo property)
    {
        var param = System.Linq.Expressions.Expression.Parameter(typeof(object), "obj");
        var cast = System.Linq.Expressions.Expression.Convert(param, type);
        var prop = System.Linq.Expressions.Expression.Property(cast, property);
        // The delegate casts its object argument to the declaring type before reading the
        // property. This lets one dictionary hold accessors for any type, and the compile cost is
        // paid once per type.
        return System.Linq.Expressions.Expression.Lambda<Func<object, string?>>(prop, param).Compile();
    }

    // 编译表达式创建 setter
    private static Action<object, string?> CreateSetter(Type type, PropertyInfo property)
    {
        var param = System.Linq.Expressions.Expression.Parameter(typeof(object), "obj");
        var value = System.Linq.Expressions.Expression.Parameter(typeof(string), "value");
        var cast = System.Linq.Expressions.Expression.Convert(param, type);
        var prop = System.Linq.Expressions.Expression.Property(cast, property);
        var assign = System.Linq.Expressions.Expression.Assign(prop, value);
        return System.Linq.Expressions.Expression.Lambda<Action<object, string?>>(assign, param, value).Compile();
    }

    private MaskType GetMaskTypeForField(string fieldName)
    {
        var normalizedField = fieldName.ToLowerInvariant();
        // The lookup uses the lowercased name against a dictionary with the default comparer, so
        // FieldMaskTypes keys must be lowercase to match. Unmapped names get MaskType.Full.
        return _options.FieldMaskTypes.TryGetValue(normalizedField, out var maskType)
            ? maskType
            : MaskType.Full;
    }

    private void MaskJsonElement(
        JsonElement element,
        Utf8JsonWriter writer,
        HashSet<string> sensitiveFields,
        string? propertyName = null)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var prop in element.EnumerateObject())
                {
                    writer.WritePropertyName(prop.Name);
                    MaskJsonElement(prop.Value, writer, sensitiveFields, prop.Name);
                }
                writer.WriteEndObject();
                break;

            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    MaskJsonElement(item, writer, sensitiveFields, propertyName);
                }
                writer.WriteEndArray();
                break;

            case JsonValueKind.String:
                // Strings inside arrays carry the array's property name, so an array under a
                // sensitive key is masked item by item.
                if (propertyName != null && IsSensitiveField(propertyName, sensitiveFields))
                {
                    var maskType = GetMaskTypeForField(propertyName);
                    writer.WriteStringValue(Mask(element.GetString() ?? string.Empty, maskType));
                }
                else
                {
                    writer.WriteStringValue(element.GetString());
                }
                break;

            case JsonValueKind.Number:
                // Integers are rewritten as Int64; other numbers keep their original text, so no
                // digits are lost to double precision.
                if (element.TryGetInt64(out var longValue))
                    writer.WriteNumberValue(longValue);
                else
                    writer.WriteRawValue(element.GetRawText());
                break;

            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;

            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;

            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;
        }
    }

    private bool IsSensitiveField(string fieldName, HashSet<string>? customFields = null)
    {
        // When no custom set is given, the options' SensitiveFields are used. The name is
        // lowercased, so "Password" matches the default entry "password".
        var fieldsSet = customFields ?? _options.SensitiveFields;
        var normalizedField = fieldName.ToLowerInvariant();
        return fieldsSet.Contains(normalizedField);
    }

    #endregion
}
