namespace SyleZo.Core.Auth;

/// <summary>
/// 安全定义提供者接口
/// </summary>
public interface ISecurityDefineProvider
{
    /// <summary>
    /// 获取安全定义
    /// </summary>
    SecurityDefinition? GetDefinition(string defineId);

    /// <summary>
    /// 获取所有安全定义
    /// </summary>
    IEnumerable<SecurityDefinition> GetAllDefinitions();

    /// <summary>
    /// 添加安全定义
    /// </summary>
    void AddDefinition(SecurityDefinition definition);
}
