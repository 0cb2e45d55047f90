using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Configuration;

/// <summary>
/// 配置验证异常，当配置选项验证失败时抛出。
/// </summary>
public class OptionsValidationException : Exception
{
    /// <summary>
    /// 获取配置验证失败的类型。
    /// </summary>
    public Type OptionsType { get; }

    /// <summary>
    /// 获取配置节名称。
    /// </summary>
    public string? SectionName { get; }

    /// <summary>
    /// 获取验证失败的具体消息。
    /// </summary>
    public string? ValidationMessage { get; }

    /// <summary>
    /// 初始化 <see cref="OptionsValidationException"/> 类的新实例。
    /// </summary>
    /// <param name="optionsType">配置根部的类型。</param>
    /// <param name="message">异常描述。</param>
    public OptionsValidationException(Type optionsType, string message)
        : base($"配置验证失败 [{optionsType.Name}]: {message}")
    {
        // The base message is built before these checks run. A null optionsType therefore throws
        // NullReferenceException inside the base call, not the Ensure error.
        OptionsType = Ensure.NotNull(optionsType, nameof(optionsType));
        SectionName = null;
        // A blank message is rejected, so ValidationMessage is never null or whitespace when
        // construction succeeds.
        ValidationMessage = Ensure.NotNullOrWhiteSpace(message, nameof(message));
    }

    /// <summary>
    /// 初始化 <see cref="OptionsValidationException"/> 类的新实例。
    /// </summary>
    /// <param name="optionsType">配置根部的类型。</param>
    /// <param name="sectionName">配置节名称。</param>
    /// <param name="message">异常描述。</param>
    public OptionsValidationException(Type optionsType, string sectionName, string message)
        : base($"配置验证失败 [{optionsType.Name}] (节: {sectionName}): {message}")
    {
        OptionsType = Ensure.NotNull(optionsType, nameof(optionsType));
        // This overload requires a non-blank section name. Use the two-argument form when there is
        // no section.
        SectionName = Ensure.NotNullOrWhiteSpace(sectionName, nameof(sectionName));
        ValidationMessage = Ensure.NotNullOrWhiteSpace(message, nameof(message));
    }

    /// <summary>
    /// 初始化 <see cref="OptionsValidationException"/> 类的新实例。
    /// </summary>
    /// <param name="optionsType">配置根部的类型。</param>
    /// <param name="message">异常描述。</param>
    /// <param name="innerException">导致当前异常的异常实例。</param>
    public OptionsValidationException(Type optionsType, string message, Exception innerException)
        : base($"配置验证失败 [{optionsType.Name}]: {message}", innerException)
    {
        OptionsType = Ensure.NotNull(optionsType, nameof(optionsType));
        SectionName = null;
        ValidationMessage = Ensure.NotNullOrWhiteSpace(message, nameof(message));
    }

    /// <summary>
    /// 从验证结果创建异常。
    /// </summary>
    /// <typeparam name="TOptions">配置选项类型。</typeparam>
    /// <param name="result">验证结果。</param>
    /// <returns>配置验证异常实例。</returns>
    public static OptionsValidationException FromResult<TOptions>(OptionsValidationResult result)
        where TOptions : class, IConfigurableOptions
    {
        Throw.IfNull(result, nameof(result));

        // Calling this with a successful result is a caller error and throws ArgumentException.
        if (result.Succeeded) throw new ArgumentException("验证结果为成功，无法创建异常", nameof(result));
        // A null FailureMessage is replaced with a fixed text so the constructor's non-blank check
        // passes.
        return new OptionsValidationException(typeof(TOptions), result.FailureMessage ?? "未知验证错误");
    }

    /// <summary>
    /// 如果验证失败则抛出异常。
    /// </summary>
    /// <typeparam name="TOptions">配置选项类型。</typeparam>
    /// <param name="result">验证结果。</param>
    public static void ThrowIfFailed<TOptions>(OptionsValidationResult result)
        where TOptions : class, IConfigurableOptions
    {
        // A null result is treated as nothing to report, and no exception is thrown.
        if (result is not null && result.Failed)
        {
            throw FromResult<TOptions>(result);
        }
    }
}
