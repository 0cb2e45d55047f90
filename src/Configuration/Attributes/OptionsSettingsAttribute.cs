namespace SyleZo.Core.Configuration.Attributes;

/// <summary>Options 类特性标注 - 用于声明式配置绑定</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class OptionsSettingsAttribute : Attribute
{
    /// <summary>构造函数 - 使用约定式配置名称</summary>
    public OptionsSettingsAttribute() { }

    /// <summary>构造函数 - 指定配置路径</summary>
    /// <param name="path">配置路径</param>
    public OptionsSettingsAttribute(string path) => Path = path;

    /// <summary>配置路径 - 如果未指定，则按约定分析</summary>
    public string? Path { get; set; }

    /// <summary>是否必需 - 生产环境下必需配置将阻止启动</summary>
    public bool IsRequired { get; set; }

    /// <summary>配置描述</summary>
    public string? Description { get; set; }
}
