/*
 * Resolves error-code enum values to the messages and metadata declared with
 * ErrorCodeItemMetadataAttribute, reflecting once per type or value and caching the result. Typed
 * lookups go GetMessage to GetMessageInternal to GetMetadata, which caches the field's attribute
 * per (type, value) and falls back to the enum name. A separate string-keyed table holds messages
 * registered by hand or by scanning enums marked ErrorCodeType, keyed by the code's decimal
 * integer; only GetMessage(string) reads it. ClearCache empties all three stores.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace SyleZo.Core.Exceptions;

/// <summary>
/// 错误码消息注册表 - 泛型缓存实现
/// </summary>
/// <remarks>
/// <para>
/// 使用 Dictionary 缓存每个枚举类型的错误码消息映射，通过枚举类型和变量检索
/// 避免硬编码字典的维护成本
/// </para>
/// <para>
/// 支持两种注册方式：
/// <list type="bullet">
///   <item>扫描注册：通过 RegisterFromAssembly/RegisterFromAllAssemblies 注册</item>
///   <item>动态注册：通过 Register/RegisterFromEnum 注册</item>
/// </list>
/// </para>
/// <para>
/// 推荐使用 [ErrorCodeType] 特性自动注册：
/// <code>
/// [ErrorCodeType]
/// public enum UserErrorCode
/// {
///     [ErrorCodeItemMetadata("用户已存在")]
///     UserExists = 9001001
/// }
/// </code>
/// </para>
/// </remarks>
public static class ErrorCodeRegistry
{
    /// <summary>
    /// Per enum type, the value-to-message map built by GetAll; the cached dictionary itself is
    /// handed to every caller.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Dictionary<object, string>> _cache = new();
    /// <summary>
    /// Null results are cached too, so a value without the attribute is reflected only once; keys
    /// compare boxed values, so a boxed enum and its plain integer are different keys.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type, object), ErrorCodeItemMetadataAttribute?> _metadataCache = new();

    // 动态注册的错误码映射表
    private static readonly ConcurrentDictionary<string, string> _errorCodeMessages = new();
    /// <summary>
    /// Only the batch and assembly registrations take this lock; single Register and
    /// RegisterFromEnum write straight into the concurrent table.
    /// </summary>
    private static readonly object _registrationLock = new();

    /// <summary>
    /// 获取枚举值对应的错误消息（从枚举特性获取，未标记时返回枚举名称）
    /// </summary>
    public static string GetMessage<TEnum>(TEnum errorCode, params object?[] args) where TEnum : struct, Enum
    {
        var message = GetMessageInternal(errorCode);

        // Formatting happens only with arguments and a brace in the message: "Order {0} not found"
        // with args [42] gives "Order 42 not found".
        if (args.Length > 0 && message.Contains('{'))
        {
            try
            {
                return string.Format(message, args);
            }
            catch (FormatException)
            {
                // A mismatched template, such as {1} with one argument, returns the unformatted
                // message instead of throwing.
                return message;
            }
        }

        return message;
    }

    /// <summary>
    /// 根据枚举类型和值获取错误消息
    /// </summary>
    public static string GetMessage(Type enumType, object errorCode)
    {
        return GetMessageInternal(enumType, errorCode);
    }

    /// <summary>
    /// 根据错误码字符串获取错误消息（用于动态注册的错误码）
    /// </summary>
    public static string GetMessage(string errorCode)
    {
        // An unregistered code comes back unchanged as its own message.
        return _errorCodeMessages.TryGetValue(errorCode, out var message) ? message : errorCode;
    }

    /// <summary>
    /// 注册单个错误码消息（用于动态注册）
    /// </summary>
    public static void Register(string errorCode, string message)
    {
        _errorCodeMessages[errorCode] = message;
    }

    /// <summary>
    /// 批量注册错误码消息
    /// </summary>
    public static void Register(IDictionary<string, string> messages)
    {
        // Null or empty input is a no-op.
        if (messages is null || messages.Count == 0)
            return;

        lock (_registrationLock)
        {
            foreach (var (errorCode, message) in messages)
            {
                _errorCodeMessages[errorCode] = message;
            }
        }
    }

    /// <summary>
    /// 从枚举类型批量注册错误码（用于动态注册）
    /// </summary>
    public static void RegisterFromEnum<TEnum>() where TEnum : struct, Enum
    {
        var fields = typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static);
        foreach (var field in fields)
        {
            var metadataAttr = field.GetCustomAttribute<ErrorCodeItemMetadataAttribute>();
            if (metadataAttr is not null)
            {
                var enumValue = field.GetValue(null);
                if (enumValue is not null)
                {
                    // Keys are the decimal integer text, e.g. NotFound = 90004201 becomes
                    // "90004201"; equal values from different enums share a key and the last one
                    // registered wins.
                    var errorCode = Convert.ToInt32(enumValue);
                    _errorCodeMessages[errorCode.ToString()] = metadataAttr.ErrorMessage;
                }
            }
        }
    }

    /// <summary>
    /// 从程序集中自动注册所有带有 [ErrorCodeType] 特性的枚举（用于动态注册）
    /// </summary>
    /// <param name="assembly">要扫描的程序集</param>
    /// <returns>注册的类型数量</returns>
    public static int RegisterFromAssembly(Assembly assembly)
    {
        // A null assembly registers nothing and reports 0.
        if (assembly is null)
            return 0;

        lock (_registrationLock)
        {
            return RegisterFromAssemblyInternal(assembly);
        }
    }

    /// <summary>
    /// 从当前 AppDomain 中所有加载的程序集注册错误码（用于动态注册）
    /// </summary>
    public static int RegisterFromAllAssemblies()
    {
        var count = 0;
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();

        lock (_registrationLock)
        {
            foreach (var assembly in assemblies)
            {
                try
                {
                    // An assembly whose scan throws, for example because its types cannot be
                    // loaded, is skipped and adds nothing to the count.
                    count += RegisterFromAssemblyInternal(assembly);
                }
                catch
                {
                    // 忽略无法扫描的程序集
                }
            }
        }

        return count;
    }

    private static int RegisterFromAssemblyInternal(Assembly assembly)
    {
        var count = 0;

        // Only enums carrying ErrorCodeTypeAttribute are scanned; fields without item metadata are
        // skipped below.
        var enumTypes = assembly.GetTypes()
            .Where(t => t.IsEnum && t.GetCustomAttribute<ErrorCodeTypeAttribute>() is not null);

        foreach (var enumType in enumTypes)
        {
            var fields = enumType.GetFields(BindingFlags.Public | BindingFlags.Static);
            foreach (var field in fields)
            {
                var attr = field.GetCustomAttribute<ErrorCodeItemMetadataAttribute>();
                if (attr is null)
                    continue;

                var enumValue = field.GetValue(null);
                if (enumValue is null)
                    continue;

                // 使用实际的枚举值作为错误码
                var errorCode = Convert.ToInt32(enumValue);
                _errorCodeMessages[errorCode.ToString()] = attr.ErrorMessage;
            }

            // The count is per enum type, so an enum with no annotated fields still counts as one.
            count++;
        }

        return count;
    }

    /// <summary>
    /// 获取指定枚举类型的所有错误码映射
    /// </summary>
    public static Dictionary<object, string> GetAll<TEnum>() where TEnum : struct, Enum
    {
        // Built once per type; later calls return the same dictionary without re-reading
        // attributes.
        return _cache.GetOrAdd(typeof(TEnum), static type =>
        {
            var dict = new Dictionary<object, string>();
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.Static);
            foreach (var field in fields)
            {
                var attr = field.GetCustomAttribute<ErrorCodeItemMetadataAttribute>();
                if (attr is not null)
                {
                    var enumValue = field.GetValue(null);
                    if (enumValue is not null)
                    {
                        dict[enumValue] = attr.ErrorMessage;
                    }
                }
            }
            return dict;
        });
    }

    /// <summary>
    /// 获取指定枚举错误码的元数据
    /// </summary>
    public static ErrorCodeItemMetadataAttribute? GetMetadata<TEnum>(TEnum errorCode) where TEnum : struct, Enum
    {
        var cacheKey = (typeof(TEnum), (object)errorCode);
        return _metadataCache.GetOrAdd(cacheKey, static key =>
        {
            // A value with no named field, such as an undefined number, formats as digits, finds
            // no field and caches null.
            var field = key.Item1.GetField(((Enum)key.Item2).ToString(), BindingFlags.Public | BindingFlags.Static);
            return field?.GetCustomAttribute<ErrorCodeItemMetadataAttribute>();
        });
    }

    /// <summary>
    /// 检查类型是否标记了 ErrorCodeTypeAttribute
    /// </summary>
    public static bool IsErrorCodeType(Type type)
    {
        return type.GetCustomAttribute<ErrorCodeTypeAttribute>() is not null;
    }

    /// <summary>
    /// 清除所有缓存（用于测试或重载）
    /// </summary>
    public static void ClearCache()
    {
        // Dynamically registered messages are cleared as well, so registrations must be repeated
        // afterwards.
        _cache.Clear();
        _metadataCache.Clear();
        _errorCodeMessages.Clear();
    }

    private static string GetMessageInternal<TEnum>(TEnum errorCode) where TEnum : struct, Enum
    {
        // Without metadata the enum's name is used, e.g. an unannotated UserExists yields
        // "UserExists".
        return GetMetadata(errorCode)?.ErrorMessage ?? errorCode.ToString();
    }

    private static string GetMessageInternal(Type enumType, object errorCode)
    {
        var cacheKey = (enumType, errorCode);
        var metadata = _metadataCache.GetOrAdd(cacheKey, static key =>
        {
            // Enum.GetName accepts the enum value or its underlying integer; an undefined value
            // gives null, looked up as the empty name, which finds no field.
            var field = key.Item1.GetField(Enum.GetName(key.Item1, key.Item2) ?? string.Empty, BindingFlags.Public | BindingFlags.Static);
            return field?.GetCustomAttribute<ErrorCodeItemMetadataAttribute>();
        });

        // Falls back to the code's own text, and to Unknown only when that text is null.
        return metadata?.ErrorMessage ?? errorCode.ToString() ?? "Unknown";
    }
}
