namespace SyleZo.Core.Auth;

/// <summary>
/// JWT 签名算法枚举
/// </summary>
/// <remarks>
/// 定义 JWT Token 签名所使用的加密算法。
/// 不同算法在安全性、性能和密钥类型上有所不同。
/// </remarks>
/// <seealso cref="JwtOptions.SigningAlgorithm"/>
public enum JwtSigningAlgorithm
{
    /// <summary>
    /// HMAC-SHA256 对称加密
    /// </summary>
    /// <remarks>
    /// 使用单一密钥进行签名和验证：
    /// - 优点：性能最好，配置简单
    /// - 缺点：密钥需要在签发方和验证方共享
    /// - 适用：单体应用或微服务共享密钥场景
    /// </remarks>
    HmacSha256,

    /// <summary>
    /// RSA-SHA256 非对称加密
    /// </summary>
    /// <remarks>
    /// 使用公私钥对进行签名和验证：
    /// - 优点：私钥签名，公钥验证，更安全的分发方式
    /// - 缺点：性能较差，密钥较长
    /// - 适用：分布式系统，第三方验证
    /// </remarks>
    RS256,

    /// <summary>
    /// RSA-SHA384 非对称加密
    /// </summary>
    RS384,

    /// <summary>
    /// RSA-SHA512 非对称加密
    /// </summary>
    RS512,

    /// <summary>
    /// ECDSA-SHA256 椭圆曲线加密
    /// </summary>
    /// <remarks>
    /// 使用椭圆曲线密码学：
    /// - 优点：密钥较短，性能和安全性平衡
    /// - 缺点：实现复杂度较高
    /// - 适用：现代应用推荐使用
    /// </remarks>
    ES256,

    /// <summary>
    /// ECDSA-SHA384 椭圆曲线加密
    /// </summary>
    ES384,

    /// <summary>
    /// ECDSA-SHA512 椭圆曲线加密
    /// </summary>
    ES512
}
