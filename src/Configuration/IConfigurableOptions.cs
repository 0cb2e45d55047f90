using Microsoft.Extensions.Configuration;

namespace SyleZo.Core.Configuration;

/// <summary>
/// 配置选项接口，用于标识可配置的选项类。
/// <remarks>
/// 这个接口是一个空接口，不包含任何方法，用于标识可配置的选项类。
/// </remarks>
/// </summary>
public interface IConfigurableOptions;

/// <summary>
/// 泛型配置选项支持类型，继承自 <see cref="IConfigurableOptions"/> 以提供类型约束和扩展支持。
/// </summary>
/// <typeparam name="TOptions">配置选项的类型，必须是非抽象的引用类型。</typeparam>
public interface IConfigurableOptions<TOptions> : IConfigurableOptions
    where TOptions : class, IConfigurableOptions
{
    /// <summary>
    /// 配置后置处理。
    /// </summary>
    /// <param name="options">配置选项</param>
    /// <param name="configuration">配置根</param>
    void PostConfigure(TOptions options, IConfiguration configuration)
    {
    }
    /// <summary>
    /// 配置验证者类型。
    /// </summary>
    Type? ValidatorType => null;
    
    /// <summary>
    /// 配置变更时，更新配置对象。
    /// </summary>
    /// <param name="options">配置选项</param>
    void OnChange(TOptions options)
    {
    }
}
