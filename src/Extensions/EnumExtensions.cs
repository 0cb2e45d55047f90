/*
 * Reads Description and Theme attributes from enum members by reflection. The name-to-description
 * map and the entry list are each built once per enum type and kept in concurrent dictionaries, so
 * later calls skip reflection. GetTheme is not cached and reads the attribute on every call.
 * Building the entry list calls GetDescription for each value, which also fills the description
 * cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using SyleZo.Core.Attributes;

namespace SyleZo.Core.Extensions;

/// <summary>
/// 枚举扩展 — 统一提供 Description、Theme 与枚举列表能力
/// </summary>
public static class EnumExtensions
{
    private static readonly ConcurrentDictionary<Type, Dictionary<string, string>> _descCache = new();
    private static readonly ConcurrentDictionary<Type, List<EnumEntry>> _listCache = new();

    /// <summary>获取枚举成员的 Description</summary>
    public static string GetDescription(this Enum value)
    {
        var type = value.GetType();
        var name = value.ToString();
        // A name missing from the map falls back to the name itself, as with a combined flags
        // value whose ToString is "A, B".
        return _descCache.GetOrAdd(type, _ => BuildDescriptionCache(type))
            .TryGetValue(name, out var cached) ? cached : name;
    }

    /// <summary>获取枚举成员的 Theme 特性值</summary>
    public static string? GetTheme(this Enum value)
    {
        // A value with no matching field, such as an undefined number, finds no field and yields
        // null.
        var field = value.GetType().GetField(value.ToString());
        return field?.GetCustomAttribute<ThemeAttribute>()?.Value;
    }

    /// <summary>获取枚举名称 → Description 字典</summary>
    public static Dictionary<string, string> GetEnumDictionary(this Type enumType)
    {
        if (!enumType.IsEnum)
            throw new ArgumentException("Type must be an enum", nameof(enumType));

        // The caller receives the cached dictionary instance itself, not a copy.
        return _descCache.GetOrAdd(enumType, _ => BuildDescriptionCache(enumType));
    }

    /// <summary>获取枚举条目列表</summary>
    public static List<EnumEntry> GetEnumList(this Type enumType)
    {
        if (!enumType.IsEnum)
            throw new ArgumentException("Type must be an enum", nameof(enumType));

        return _listCache.GetOrAdd(enumType, _ => BuildListCache(enumType));
    }

    private static Dictionary<string, string> BuildDescriptionCache(Type enumType) =>
        Enum.GetNames(enumType).ToDictionary(
            name => name,
            name =>
            {
                var field = enumType.GetField(name);
                var desc = field?.GetCustomAttribute<DescriptionAttribute>()?.Description;
                // A member without a Description maps to its own name.
                return desc ?? name;
            });

    private static List<EnumEntry> BuildListCache(Type enumType) =>
        Enum.GetValues(enumType)
            .Cast<Enum>()
            .Select(e =>
            {
                // Value goes through Convert.ToInt32, so an underlying value outside the int range
                // throws OverflowException.
                var name = e.ToString();
                return new EnumEntry
                {
                    Name = name,
                    Value = Convert.ToInt32(e),
                    Description = e.GetDescription(),
                    Theme = e.GetTheme()
                };
            })
            .ToList();
}
