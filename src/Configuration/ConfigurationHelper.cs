using System.Reflection;
using SyleZo.Core.Configuration.Attributes;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Configuration;

/// <summary>
/// 配置助手类，提供配置相关的辅助方法。
/// </summary>
public static class ConfigurationHelper
{
    /// <summary>
    /// 获取节名称作为类型名的一部分，支持自定义名称。
    /// </summary>
    /// <param name="optionsType">配置选项类型。</param>
    /// <returns>配置节名称。</returns>
    public static string GetSectionName(Type optionsType)
    {
        Ensure.NotNull(optionsType, nameof(optionsType));

        // 首先检查类型定义中是否通过 OptionsSettingsAttribute 自定义了配置节名称
        var settingsAttr = optionsType.GetCustomAttribute<OptionsSettingsAttribute>();
        // The first source is the attribute Path. An empty Path counts as not set, and the next
        // source is tried.
        if (settingsAttr is not null && !string.IsNullOrEmpty(settingsAttr.Path))
        {
            return settingsAttr.Path;
        }

        // 如果未使用 OptionsSettingsAttribute 或未指定 Path，再尝试从类型定义中的 SectionName 属性自定义获取
        var nameProperty = optionsType.GetProperty("SectionName", BindingFlags.Static | BindingFlags.Public);
        // The second source is a public static SectionName property. A null or empty value falls
        // through to the type name.
        if (nameProperty is not null)
        {
            // ToString allows a property of any type, not only string.
            var sectionNameValue = nameProperty.GetValue(null)?.ToString();
            if (!string.IsNullOrEmpty(sectionNameValue))
            {
                return sectionNameValue;
            }
        }

        // The usual form is a const SectionName, which is a static field rather than a property
        var nameField = optionsType.GetField("SectionName", BindingFlags.Static | BindingFlags.Public);
        if (nameField?.GetValue(null)?.ToString() is { Length: > 0 } sectionNameField)
        {
            return sectionNameField;
        }

        // 如果没有自定义，默认使用类型名称
        return optionsType.Name;
    }

    /// <summary>
    /// 获取节名称作为类型名的一部分，支持自定义名称（泛型版本）。
    /// </summary>
    /// <typeparam name="TOptions">配置选项类型。</typeparam>
    /// <returns>配置节名称。</returns>
    public static string GetSectionName<TOptions>()
        where TOptions : class, IConfigurableOptions => GetSectionName(typeof(TOptions));
}
