namespace SyleZo.Core.Configuration;

/// <summary>
/// 配置可选 Options 监听器接口
/// </summary>
/// <typeparam name="TOptions">强类型配置类</typeparam>
public interface IConfigurableOptionsListener<TOptions> : IConfigurableOptions<TOptions>, IConfigurableOptions where TOptions : class, IConfigurableOptions
{
    /// <summary>
    /// 子类监听
    /// </summary>
    /// <param name="options">强类型配置类</param>
    void OnListener(TOptions options)
    {
    }
}
