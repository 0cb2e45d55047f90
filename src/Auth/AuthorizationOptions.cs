using SyleZo.Core.Configuration;

namespace SyleZo.Core.Auth;

/// <summary>
/// 授权配置选项
/// </summary>
public class AuthorizationOptions : global::SyleZo.Core.Configuration.IConfigurableOptions<AuthorizationOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "Authorization";

    /// <summary>
    /// 是否启用超级管理员绕过权限检查
    /// </summary>
    /// <remarks>
    /// 启用后，超级管理员将跳过 [SecurityDefine] 检查，直接访问所有需要权限的端点。
    /// 如需严格测试权限，可设置为 false。
    /// </remarks>
    public bool EnableSuperAdminBypass { get; set; } = true;

    /// <summary>
    /// [SecurityDefine] 特性未找到时的行为
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><description><see cref="SecurityDefineNotFoundBehavior.Deny"/>：拒绝访问（推荐开发环境）</description></item>
    /// <item><description><see cref="SecurityDefineNotFoundBehavior.Grant"/>：授予访问权限（宽松模式）</description></item>
    /// <item><description><see cref="SecurityDefineNotFoundBehavior.ThrowException"/>：抛出异常（严格模式）</description></item>
    /// </list>
    /// </remarks>
    public SecurityDefineNotFoundBehavior SecurityDefineNotFoundBehavior { get; set; }

    /// <summary>
    /// Token 解析结果缓存时间（秒）
    /// </summary>
    /// <remarks>
    /// 过期 Token 的解析结果会被缓存，减少高并发场景下的加密计算开销
    /// </remarks>
    public int TokenParseCacheSeconds { get; set; } = 30;

    /// <summary>
    /// Token 解析缓存最大条目数
    /// </summary>
    /// <remarks>
    /// 防止高峰期缓存无限增长导致内存耗尽。
    /// 设为 0 表示禁用大小限制（不推荐）。
    /// </remarks>
    public int TokenParseCacheMaxSize { get; set; } = 10000;

    /// <inheritdoc />
    Type global::SyleZo.Core.Configuration.IConfigurableOptions<AuthorizationOptions>.ValidatorType => typeof(AuthorizationOptionsValidator);
}

/// <summary>
/// <see cref="AuthorizationOptions"/> 的验证器
/// </summary>
public class AuthorizationOptionsValidator : global::SyleZo.Core.Configuration.OptionsValidator<AuthorizationOptions>
{
    /// <inheritdoc />
    protected override void ValidateCore(AuthorizationOptions options, List<string> errors)
    {
        // 验证 Token 缓存时间
        if (options.TokenParseCacheSeconds < 0)
        {
            // Zero passes and is the lowest allowed cache time.
            errors.Add($"TokenParseCacheSeconds 不能为负数，当前: {options.TokenParseCacheSeconds}");
        }

        // 验证 Token 缓存最大条目数
        if (options.TokenParseCacheMaxSize < 0)
        {
            // Zero passes and, per the property remarks, turns the size limit off.
            errors.Add($"TokenParseCacheMaxSize 不能为负数，当前: {options.TokenParseCacheMaxSize}");
        }
    }
}
