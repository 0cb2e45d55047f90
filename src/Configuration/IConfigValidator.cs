namespace SyleZo.Core.Configuration;

/// <summary>
/// 配置验证器接口
/// </summary>
public interface IConfigValidator
{
    /// <summary>
    /// 验证器名称
    /// </summary>
    string Name { get; }

    /// <summary>
    /// 验证顺序（数值越小越先执行）
    /// </summary>
    int Order { get; }

    /// <summary>
    /// 执行验证
    /// </summary>
    ConfigValidationResult Validate(ConfigValidationContext context);
}

/// <summary>
/// 配置验证阶段
/// </summary>
public enum ConfigValidationPhase
{
    /// <summary>
    /// 预启动阶段（配置源加载后）
    /// </summary>
    PreStartup,

    /// <summary>
    /// 启动阶段（服务注册时）
    /// </summary>
    Startup,

    /// <summary>
    /// 运行阶段（应用启动后）
    /// </summary>
    Runtime,

    /// <summary>
    /// 热更新阶段（配置变更时）
    /// </summary>
    HotReload
}
