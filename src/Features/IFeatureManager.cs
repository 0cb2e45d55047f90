namespace SyleZo.Core.Features;

/// <summary>
/// 功能开关管理器接口
/// </summary>
/// <remarks>
/// 用于管理系统功能的启用/禁用状态，支持动态配置、A/B测试和灰度发布。
/// </remarks>
public interface IFeatureManager
{
    /// <summary>
    /// 检查功能是否启用（异步）
    /// </summary>
    /// <param name="featureName">功能名称</param>
    /// <returns>功能是否启用</returns>
    Task<bool> IsEnabledAsync(string featureName);

    /// <summary>
    /// 检查功能是否启用（同步）
    /// </summary>
    /// <param name="featureName">功能名称</param>
    /// <returns>功能是否启用</returns>
    bool IsEnabled(string featureName);
}
