namespace SyleZo.Core.Auth;

/// <summary>
/// App Token 生成器接口
/// </summary>
public interface IAppTokenGenerator
{
    /// <summary>
    /// 生成应用 Token
    /// </summary>
    /// <param name="appId">应用ID</param>
    /// <param name="options">应用Token配置</param>
    /// <param name="additionalClaims">额外的声明</param>
    /// <returns>JWT Token</returns>
    string GenerateToken(string appId, AppTokenOptions options, IDictionary<string, string>? additionalClaims = null);

    /// <summary>
    /// 生成应用 Token
    /// </summary>
    /// <param name="appInfo">应用信息</param>
    /// <param name="options">应用Token配置</param>
    /// <returns>JWT Token</returns>
    string GenerateToken(AppInfo appInfo, AppTokenOptions options);
}
