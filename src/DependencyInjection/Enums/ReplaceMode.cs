namespace SyleZo.Core.DependencyInjection.Enums;

/// <summary>
/// 服务替换模式
/// </summary>
public enum ReplaceMode
{
    /// <summary>
    /// 替换所有已存在的服务
    /// </summary>
    ReplaceAll = 0,

    /// <summary>
    /// 替换最后一个已存在的服务
    /// </summary>
    ReplaceLast = 1,

    /// <summary>
    /// 仅添加新服务（如果不存在）
    /// </summary>
    AddAsNew = 2
}
