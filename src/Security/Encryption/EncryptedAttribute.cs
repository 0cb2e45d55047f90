namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// 标记需要加密存储的属性
/// </summary>
/// <remarks>
/// 应用于字符串类型属性，由加密字段处理器进行加密和解密。
///
/// 使用示例：
/// <code>
/// public class User {
///     // 需要加密的邮箱字段
///     [Encrypted]
///     public string? Email { get; set; }
///
///     // 一般字段
///     public string? Nickname { get; set; }
/// }
/// </code>
/// </remarks>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class EncryptedAttribute : Attribute
{
}
