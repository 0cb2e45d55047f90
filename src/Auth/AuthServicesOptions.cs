using SyleZo.Core.Configuration;
using SyleZo.Core.Logging;

namespace SyleZo.Core.Auth;

/// <summary>
/// 认证服务注册配置选项
/// </summary>
/// <remarks>
/// 提供细粒度控制各认证服务的启用开关，默认启用常用服务，禁用不常用服务。
/// 可通过配置文件 AuthServices 节覆盖默认值：
/// <code>
/// {
///   "AuthServices": {
///     "EnableAppToken": false,      // 禁用应用 Token 服务
///     "EnableLoginLockout": false   // 禁用登录锁定服务
///   }
/// }
/// </code>
/// </remarks>
public class AuthServicesOptions : global::SyleZo.Core.Configuration.IConfigurableOptions<AuthServicesOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "AuthServices";

    /// <summary>
    /// 是否启用用户 JWT 认证服务
    /// </summary>
    /// <remarks>
    /// 默认: true<br/>
    /// 禁用后：无法生成和验证用户 Token（登录、刷新向导场景均不可用）<br/>
    /// 警告：必须保持启用（核心认证功能）
    /// </remarks>
    public bool EnableJwt { get; set; } = true;

    /// <summary>
    /// 是否启用应用 Token 服务（服务间认证）
    /// </summary>
    /// <remarks>
    /// 默认: false<br/>
    /// 禁用后：无法生成和验证应用 Token（服务间认证不可用）<br/>
    /// 建议：单服务部署保持禁用，平台化项目启用
    /// </remarks>
    public bool EnableAppToken { get; set; }

    /// <summary>
    /// 是否启用登录失败锁定服务
    /// </summary>
    /// <remarks>
    /// 默认: true<br/>
    /// 禁用后：无登录失败锁定功能（密码爆破风险）<br/>
    /// 警告：强烈建议保持启用（安全防护）
    /// </remarks>
    public bool EnableLoginLockout { get; set; } = true;

    /// <summary>
    /// 是否启用 Token 自动刷新服务
    /// </summary>
    /// <remarks>
    /// 默认: true<br/>
    /// 禁用后：无法使用刷新 Token 功能（用户需频繁重新登录）<br/>
    /// 建议：保持启用（长时间会话支持）<br/>
    /// 注意：依赖 <see cref="EnableJwt"/>，如果 JWT 被禁用则此服务无效
    /// </remarks>
    public bool EnableTokenRefreshService { get; set; } = true;

    /// <summary>
    /// 是否启用授权服务
    /// </summary>
    /// <remarks>
    /// 默认: true<br/>
    /// 禁用后：无权限验证功能（[SecurityDefine] 特性不生效）<br/>
    /// 建议：除非明确不需要权限控制，否则应保持启用
    /// </remarks>
    public bool EnableAuthorization { get; set; } = true;

    /// <summary>
    /// 是否启用验证码服务
    /// </summary>
    /// <remarks>
    /// 默认: true<br/>
    /// 禁用后：无验证码功能（无法防止恶意注册/登录）<br/>
    /// 注意：需配置 <see cref="VerificationCode.VerificationCodeOptions"/>
    /// </remarks>
    public bool EnableVerificationCode { get; set; } = true;

    /// <summary>
    /// 是否启用密码哈希服务（BCrypt）
    /// </summary>
    /// <remarks>
    /// 默认: true<br/>
    /// 禁用后：无密码加密功能（无法安全存储密码）<br/>
    /// 警告：强烈建议保持启用（安全基础）
    /// </remarks>
    public bool EnablePasswordHasher { get; set; } = true;

    /// <summary>
    /// 是否启用密码校验服务
    /// </summary>
    /// <remarks>
    /// 默认: true<br/>
    /// 禁用后：无密码强度验证功能<br/>
    /// 注意：依赖 <see cref="EnablePasswordHasher"/>，如果哈希服务被禁用则此服务无效
    /// </remarks>
    public bool EnablePasswordValidator { get; set; } = true;

    /// <inheritdoc />
    Type global::SyleZo.Core.Configuration.IConfigurableOptions<AuthServicesOptions>.ValidatorType => typeof(AuthServicesOptionsValidator);
}

/// <summary>
/// <see cref="AuthServicesOptions"/> 的验证器
/// </summary>
public class AuthServicesOptionsValidator : global::SyleZo.Core.Configuration.OptionsValidator<AuthServicesOptions>
{
    /// <inheritdoc />
    protected override void ValidateCore(AuthServicesOptions options, List<string> errors)
    {
        // 检查依赖关系
        if (!options.EnableJwt && options.EnableTokenRefreshService)
        {
            // These dependency checks only log warnings and add no errors, so the configuration
            // still loads.
            Log.Warning("[Auth] EnableJwt=false 但 EnableTokenRefreshService=true，Token 刷新服务将被禁用");
        }

        if (!options.EnableJwt && options.EnableLoginLockout)
        {
            Log.Warning("[Auth] EnableJwt=false 但 EnableLoginLockout=true，登录锁定服务可能无法正常工作");
        }

        // Validator enabled while hasher disabled is allowed; only a warning is logged.
        if (!options.EnablePasswordHasher && options.EnablePasswordValidator)
        {
            Log.Warning("[Auth] EnablePasswordHasher=false 但 EnablePasswordValidator=true，密码验证服务可能无法正常工作");
        }
    }
}
