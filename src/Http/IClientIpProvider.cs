namespace SyleZo.Core.Http;

/// <summary>
/// 客户端 IP 提供者接口
/// </summary>
/// <remarks>
/// 用于获取客户端 IP 地址，支持代理转发场景
/// </remarks>
public interface IClientIpProvider
{
    /// <summary>
    /// 获取客户端 IP
    /// </summary>
    /// <returns>客户端 IP 地址，无法获取时返回 null</returns>
    string? GetClientIp();
}
