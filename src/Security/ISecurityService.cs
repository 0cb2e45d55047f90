namespace SyleZo.Core.Security;

/// <summary>
/// 安全服务接口（聚合安全配置上下文）
/// </summary>
/// <remarks>
/// 提供安全配置的便捷访问，聚合 SecurityOptions 和功能开关。
/// 是安全领域的统一入口。
/// </remarks>
public interface ISecurityService
{
    /// <summary>
    /// 安全配置选项
    /// </summary>
    SecurityOptions Options { get; }

    /// <summary>
    /// 检查安全功能是否启用
    /// </summary>
    /// <param name="feature">功能名称（Encryption, Signature, DataMasking）</param>
    /// <returns>功能是否启用</returns>
    bool IsEnabled(String feature);
}
