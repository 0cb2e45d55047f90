namespace SyleZo.Core.Configuration;

/// <summary>
/// 配置解密提供器接口（配置中心扩展点）
/// </summary>
/// <remarks>
/// 此接口应由配置中心（如 SyleZo.Hub、Consul、Apollo 等）实现。
/// 当配置中心负责密钥管理时，实现此接口从配置中心获取密钥并解密配置值。
/// </remarks>
public interface IConfigurationDecryptionProvider
{
    /// <summary>
    /// 获取解密后的配置值
    /// </summary>
    /// <param name="key">配置键（不包含 :Encrypted 后缀）</param>
    /// <returns>解密后的明文值</returns>
    /// <exception cref="InvalidOperationException">解密失败时抛出</exception>
    string GetDecryptedValue(string key);

    /// <summary>
    /// 获取解密后的配置值（带默认值）
    /// </summary>
    /// <param name="key">配置键（不包含 :Encrypted 后缀）</param>
    /// <param name="defaultValue">默认值（配置不存在时返回）</param>
    /// <returns>解密后的明文值，或默认值</returns>
    string GetDecryptedValue(string key, string defaultValue);
}
