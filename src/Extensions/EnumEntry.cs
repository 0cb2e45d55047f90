namespace SyleZo.Core.Extensions;

/// <summary>
/// 枚举条目（名称、值、描述与主题），用于下拉框等前端展示
/// </summary>
public class EnumEntry
{
    /// <summary>
    /// 成员名称
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 成员值
    /// </summary>
    public int Value { get; set; }

    /// <summary>
    /// 描述（无 Description 特性时为名称）
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// 主题（Theme 特性值）
    /// </summary>
    public string? Theme { get; set; }
}
