namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// 密码哈希接口
/// </summary>
/// <remarks>
/// 用于安全存储用户密码的哈希服务。使用单向哈希算法（如 PBKDF2、bcrypt、SCrypt），
/// 不可逆，永远不要存储明文密码。
/// </remarks>
public interface IPasswordHasher
{
    /// <summary>
    /// 生成密码哈希（包含随机盐值）
    /// </summary>
    /// <param name="password">原始密码</param>
    /// <returns>哈希后的密码（格式：版本:迭代次数:盐值:哈希值）</returns>
    String HashPassword(String password);

    /// <summary>
    /// 验证密码是否匹配
    /// </summary>
    /// <param name="password">待验证的原始密码</param>
    /// <param name="hashedPassword">存储的哈希密码</param>
    /// <returns>密码是否匹配</returns>
    Boolean VerifyPassword(String password, String hashedPassword);

    /// <summary>
    /// 检查哈希是否需要重新计算（算法版本升级时）
    /// </summary>
    /// <param name="hashedPassword">已存储的哈希密码</param>
    /// <returns>是否需要用当前算法重新哈希</returns>
    Boolean NeedsRehash(String hashedPassword);
}
