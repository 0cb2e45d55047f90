using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Numerics;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Configuration;

/// <summary>
/// 配置值转换器，负责将字符串配置值转换为目标类型。
/// </summary>
public static class ConfigurationValueConverter
{
    /// <summary>
    /// 将字符串值转换为指定类型，支持基础类型、可空类型、数组、列表、字典、枚举、Uri 等。
    /// </summary>
    /// <param name="value">要转换的字符串值。</param>
    /// <param name="targetType">目标类型。</param>
    /// <returns>转换后的对象。</returns>
    /// <exception cref="InvalidOperationException">当类型不受支持且无法转换时抛出。</exception>
    /// <exception cref="FormatException">当值无法转换为目标类型时抛出。</exception>
    /// <exception cref="InvalidCastException">当值无法转换为目标类型时抛出。</exception>
    public static object? ConvertValue(string? value, Type targetType)
    {
        // A null or empty value never reaches parsing. Nullable types and reference types get
        // null, and other value types get their zero default.
        Throw.IfNull(targetType, nameof(targetType));

        var underlyingType = Nullable.GetUnderlyingType(targetType);

        if (string.IsNullOrEmpty(value))
        {
            // For example, "" converts to 0 for int, to null for int?, and to null for string.
            return underlyingType is not null
                ? null
                : targetType.IsValueType
                    ? Activator.CreateInstance(targetType)
                    : null;
        }

        // Nullable<T> is parsed as T. The boxed result then unboxes into T? correctly.
        var convertType = underlyingType ?? targetType;

        if (convertType == typeof(string))
        {
            return value;
        }

        if (convertType == typeof(bool))
        {
            // bool.Parse accepts only "true" or "false", in any letter case. "1" and "yes" throw
            // FormatException.
            return bool.Parse(value);
        }

        if (convertType.IsValueType)
        {
            // Numbers are parsed with the invariant culture. "1.5" is read the same on every
            // machine, and "1,5" fails for double.
            return convertType == typeof(int) ? int.Parse(value, CultureInfo.InvariantCulture)
                : convertType == typeof(long) ? long.Parse(value, CultureInfo.InvariantCulture)
                : convertType == typeof(short) ? short.Parse(value, CultureInfo.InvariantCulture)
                : convertType == typeof(byte) ? byte.Parse(value, CultureInfo.InvariantCulture)
                : convertType == typeof(sbyte) ? sbyte.Parse(value, CultureInfo.InvariantCulture)
                : convertType == typeof(ushort) ? ushort.Parse(value, CultureInfo.InvariantCulture)
                : convertType == typeof(uint) ? uint.Parse(value, CultureInfo.InvariantCulture)
                : convertType == typeof(ulong) ? ulong.Parse(value, CultureInfo.InvariantCulture)
                : convertType == typeof(double) ? double.Parse(value, CultureInfo.InvariantCulture)
                : convertType == typeof(float) ? float.Parse(value, CultureInfo.InvariantCulture)
                : convertType == typeof(decimal) ? decimal.Parse(value, CultureInfo.InvariantCulture)
                : convertType == typeof(BigInteger) ? BigInteger.Parse(value, CultureInfo.InvariantCulture)
                : convertType == typeof(Int128) ? Int128.Parse(value, CultureInfo.InvariantCulture)
                : convertType == typeof(UInt128) ? UInt128.Parse(value, CultureInfo.InvariantCulture)
                : convertType == typeof(Half) ? Half.Parse(value, CultureInfo.InvariantCulture)
                : ContinueWithOtherTypes(value, convertType);
        }

        // Reference types skip the numeric chain entirely.
        return ContinueWithOtherTypes(value, convertType);
    }

    /// <summary>
    /// 继续处理其他类型的转换。
    /// </summary>
    /// <param name="value">要转换的字符串值。</param>
    /// <param name="targetType">目标类型。</param>
    /// <returns>转换后的对象。</returns>
    private static object? ContinueWithOtherTypes(string value, Type targetType)
    {
        if (targetType == typeof(DateTime))
        {
            // The round-trip "o" format is tried first so that the Kind and offset are kept. Any
            // other text falls back to an invariant-culture parse.
            return DateTime.TryParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dto)
                ? dto
                : DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        if (targetType == typeof(DateTimeOffset))
        {
            return DateTimeOffset.TryParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dto)
                ? dto
                : DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);
        }

        if (targetType == typeof(TimeSpan))
        {
            return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
        }

        if (targetType == typeof(DateOnly))
        {
            return DateOnly.Parse(value, CultureInfo.InvariantCulture);
        }

        if (targetType == typeof(TimeOnly))
        {
            return TimeOnly.Parse(value, CultureInfo.InvariantCulture);
        }

        if (targetType == typeof(Guid))
        {
            return Guid.Parse(value);
        }

        if (targetType.IsEnum)
        {
            // Enum names are matched ignoring case. Numeric strings are accepted too, even when
            // they match no defined member.
            return Enum.Parse(targetType, value, true);
        }

        if (targetType.IsArray)
        {
            return ConvertToArray(value, targetType);
        }

        // Concrete collection types are checked before the interface check, because
        // IsEnumerableType only accepts interface definitions.
        if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(List<>))
        {
            return ConvertToList(value, targetType);
        }

        if (targetType.IsGenericType)
        {
            if (targetType.GetGenericTypeDefinition() == typeof(HashSet<>) ||
                targetType.GetGenericTypeDefinition() == typeof(SortedSet<>))
            {
                return ConvertToSet(value, targetType);
            }
        }

        // Only generic collection interfaces reach this point. Dictionaries and other generic
        // types fall through to TypeConverter.
        if (IsEnumerableType(targetType))
        {
            return ConvertToEnumerable(value, targetType);
        }

        if (targetType == typeof(Uri))
        {
            return new Uri(value);
        }

        // 处理具有 TypeConverter 的自定义类型
        var converter = TypeDescriptor.GetConverter(targetType);
        // This is the last general route. Convert.ChangeType throws InvalidCastException for types
        // it cannot handle.
        if (converter is not null && converter.CanConvertFrom(typeof(string)))
        {
            return converter.ConvertFromString(value);
        }

        // 尝试使用 Convert.ChangeType
        return Convert.ChangeType(value, targetType, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 转换为数组类型。
    /// </summary>
    /// <param name="value">要转换的字符串值。</param>
    /// <param name="arrayType">数组类型。</param>
    /// <returns>转换后的数组。</returns>
    private static Array ConvertToArray(string value, Type arrayType)
    {
        var elementType = arrayType.GetElementType()!;
        // Every collection form splits on commas, trims each item and drops empty items. For
        // example, "a, ,b" gives ["a","b"]. Items can never contain commas.
        var values = SplitValues(value);
        var array = Array.CreateInstance(elementType, values.Length);

        for (var i = 0; i < values.Length; i++)
        {
            // Each element is converted recursively, so an array of nullable or enum elements
            // works.
            array.SetValue(ConvertValue(values[i], elementType), i);
        }

        return array;
    }

    /// <summary>
    /// 转换为列表类型。
    /// </summary>
    /// <param name="value">要转换的字符串值。</param>
    /// <param name="listType">列表类型。</param>
    /// <returns>转换后的列表。</returns>
    private static object ConvertToList(string value, Type listType)
    {
        var elementType = listType.GetGenericArguments()[0];
        var values = SplitValues(value);
        var list = (IList)Activator.CreateInstance(listType)!;

        foreach (var itemValue in values)
        {
            list.Add(ConvertValue(itemValue, elementType));
        }

        return list;
    }

    /// <summary>
    /// 转换为集合类型。
    /// </summary>
    /// <param name="value">要转换的字符串值。</param>
    /// <param name="setType">集合类型。</param>
    /// <returns>转换后的集合。</returns>
    private static object ConvertToSet(string value, Type setType)
    {
        var elementType = setType.GetGenericArguments()[0];
        var values = SplitValues(value);
        var set = Activator.CreateInstance(setType)!;
        // The Add method is looked up with the exact element type. That method exists on
        // HashSet<T> and SortedSet<T>.
        var addMethod = setType.GetMethod("Add", [elementType]);

        foreach (var itemValue in values)
        {
            var convertedValue = ConvertValue(itemValue, elementType);
            // Duplicates are dropped silently by the set's Add, which returns false for them.
            addMethod!.Invoke(set, [convertedValue]);
        }

        return set;
    }

    /// <summary>
    /// 转换为可枚举类型（IEnumerable&lt;T&gt;）。
    /// </summary>
    /// <param name="value">要转换的字符串值。</param>
    /// <param name="enumerableType">可枚举类型。</param>
    /// <returns>转换后的可枚举类型。</returns>
    private static object ConvertToEnumerable(string value, Type enumerableType)
    {
        // 获取泛型参数类型
        var elementType = GetEnumerableElementType(enumerableType)
                          ?? throw new NotSupportedException(
                              $"无法确定集合类型 {enumerableType.Name} 的元素类型。");

        var values = SplitValues(value);

        // 创建一个临时的 List<T> 作为中间容器
        var listType = typeof(List<>).MakeGenericType(elementType);
        var list = (IList)Activator.CreateInstance(listType)!;

        // 转换并填充列表
        foreach (var itemValue in values)
        {
            list.Add(ConvertValue(itemValue, elementType));
        }

        // 如果 List<T> 可以被赋值给目标类型（如 Array、IEnumerable<T>、
        // ICollection<T>、IList<T>、IReadOnlyList<T> 等），直接返回
        if (enumerableType.IsAssignableFrom(listType))
        {
            return list;
        }

        // 尝试查找接受 IEnumerable<T>、ICollection<T> 或 IList<T> 的构造函数
        var constructor = enumerableType.GetConstructor([listType]);
        if (constructor is not null)
        {
            return constructor.Invoke([list]);
        }

        // 最后回退方案：查找并调用 Add 方法（适用于可变集合）
        try
        {
            var instance = Activator.CreateInstance(enumerableType)!;
            var addMethod = enumerableType.GetMethod("Add");
            if (addMethod is not null)
            {
                foreach (var item in list)
                {
                    addMethod.Invoke(instance, [item]);
                }

                return instance;
            }
        }
        catch
        {
            // 忽略错误，继续后续处理
        }

        throw new NotSupportedException(
            $"无法将配置值转换为类型 {enumerableType.Name}。请确保该类型具有接受 IEnumerable<{elementType.Name}> 的构造函数或公共的 Add 方法。");
    }

    /// <summary>
    /// 判断类型是否为可转换的可枚举类型。
    /// </summary>
    /// <param name="type">要检查的类型。</param>
    /// <returns>如果类型可以从配置值中转换（例如 IEnumerable&lt;T&gt;），则返回 true，否则返回 false。</returns>
    private static bool IsEnumerableType(Type type)
    {
        if (!type.IsGenericType)
        {
            return false;
        }

        var genericTypeDef = type.GetGenericTypeDefinition();
        return genericTypeDef == typeof(IEnumerable<>)
               || genericTypeDef == typeof(ICollection<>)
               || genericTypeDef == typeof(IList<>)
               || genericTypeDef == typeof(IReadOnlyCollection<>)
               || genericTypeDef == typeof(IReadOnlyList<>);
    }

    /// <summary>
    /// 获取可枚举类型的元素类型。
    /// </summary>
    /// <param name="enumerableType">可枚举类型。</param>
    /// <returns>元素类型，如果不是泛型可枚举类型则返回 null。</returns>
    private static Type? GetEnumerableElementType(Type enumerableType)
    {
        if (enumerableType.IsGenericType)
        {
            return enumerableType.GetGenericArguments()[0];
        }

        return null;
    }

    /// <summary>
    /// 拆分值字符串为数组。
    /// </summary>
    /// <param name="value">要拆分的值。</param>
    /// <returns>拆分后的字符串数组。</returns>
    private static string[] SplitValues(string value)
    {
        // An all-comma or whitespace-only value gives an empty collection, not an error.
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// 泛型版本的值转换，避免装箱拆箱。
    /// </summary>
    /// <typeparam name="T">目标类型。</typeparam>
    /// <param name="value">要转换的字符串值。</param>
    /// <returns>转换后的值。</returns>
    public static T? ConvertValue<T>(string? value)
    {
        var result = ConvertValue(value, typeof(T));
        // A null result becomes default(T). The cast throws InvalidCastException if the runtime
        // type does not match T.
        return result is not null ? (T)result : default;
    }

    /// <summary>
    /// 尝试转换值，不会抛出异常。
    /// </summary>
    /// <typeparam name="T">目标类型。</typeparam>
    /// <param name="value">要转换的字符串值。</param>
    /// <param name="result">转换后的值。</param>
    /// <returns>转换是否成功。</returns>
    public static bool TryConvertValue<T>(string? value, out T? result)
        => TryConvertValue(value, out result, out _);

    /// <summary>
    /// 尝试转换值，不会抛出异常，并返回可选的错误信息。
    /// </summary>
    /// <typeparam name="T">目标类型。</typeparam>
    /// <param name="value">要转换的字符串值。</param>
    /// <param name="result">转换后的值。</param>
    /// <param name="errorMessage">转换失败时的错误信息。</param>
    /// <returns>转换是否成功。</returns>
    public static bool TryConvertValue<T>(string? value, out T? result, out string? errorMessage)
    {
        try
        {
            result = ConvertValue<T>(value);
            errorMessage = null;
            return true;
        }
        catch (Exception ex)
        {
            result = default;
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 尝试转换值为指定类型，不会抛出异常。
    /// </summary>
    /// <param name="value">要转换的字符串值。</param>
    /// <param name="targetType">目标类型。</param>
    /// <param name="result">转换后的值。</param>
    /// <returns>转换是否成功。</returns>
    public static bool TryConvertValue(string? value, Type targetType, out object? result)
        => TryConvertValue(value, targetType, out result, out _);

    /// <summary>
    /// 尝试转换值为指定类型，不会抛出异常，并返回可选的错误信息。
    /// </summary>
    /// <param name="value">要转换的字符串值。</param>
    /// <param name="targetType">目标类型。</param>
    /// <param name="result">转换后的值。</param>
    /// <param name="errorMessage">转换失败时的错误信息。</param>
    /// <returns>转换是否成功。</returns>
    public static bool TryConvertValue(string? value, Type targetType, out object? result, out string? errorMessage)
    {
        try
        {
            result = ConvertValue(value, targetType);
            errorMessage = null;
            return true;
        }
        catch (Exception ex)
        {
            result = null;
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 获取类型的默认值。
    /// </summary>
    /// <typeparam name="T">类型。</typeparam>
    /// <returns>默认值。</returns>
    public static T? GetDefaultValue<T>()
    {
        var type = typeof(T);
        // A nullable T gives null, not a boxed zero.
        if (Nullable.GetUnderlyingType(type) is not null)
        {
            return default;
        }

        if (type.IsValueType)
        {
            return Activator.CreateInstance<T>();
        }

        return default;
    }
}
