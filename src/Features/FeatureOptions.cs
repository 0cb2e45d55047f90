using System.Collections.Generic;

namespace SyleZo.Core.Features;

/// <summary>
/// 功能开关配置。
/// 通过配置文件 <c>"Features"</c> 节加载。
/// </summary>
public class FeatureOptions
{
    /// <summary>配置节名称</summary>
    public const string SectionName = "Features";

    /// <summary>
    /// 默认开关状态（未显式配置的功能使用此值）。默认 false。
    /// </summary>
    public bool DefaultEnabled { get; set; } = false;
    /// <summary>
    /// Per-feature switches keyed by name. A listed value overrides DefaultEnabled.
    /// </summary>
    public Dictionary<string, bool> Items { get; set; } = new();
}
