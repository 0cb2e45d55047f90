using System;

namespace SyleZo.Core.Mapping;

/// <summary>
/// 映射配置变更事件参数
/// </summary>
public class MappingConfigChangedEventArgs : EventArgs
{
    /// <summary>
    /// 获取变更信息
    /// </summary>
    public MappingConfigChange Change { get; }

    /// <summary>
    /// 初始化 MappingConfigChangedEventArgs 的新实例
    /// </summary>
    /// <param name="change">变更信息</param>
    public MappingConfigChangedEventArgs(MappingConfigChange change)
    {
        // Rejecting null here means handlers can read Change without a null check.
        Change = change ?? throw new ArgumentNullException(nameof(change));
    }
}
