/*
 * Base for options validators. Validate gathers messages from the overridable ValidateCore into a
 * list and turns them into one failure result. The explicit IValidateOptions implementation
 * converts that result for the Microsoft.Extensions.Options pipeline. Subclasses add rules by
 * overriding ValidateCore and appending messages, and with no override every non-null instance
 * succeeds.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Configuration;

/// <summary>
/// 配置选项验证器基类
/// </summary>
/// <typeparam name="TOptions">配置选项类型</typeparam>
public abstract class OptionsValidator<TOptions> : IOptionsValidator<TOptions>, IValidateOptions<TOptions>
    where TOptions : class, IConfigurableOptions
{
    /// <summary>
    /// 验证选项
    /// </summary>
    /// <param name="name">选项名称</param>
    /// <param name="options">选项实例</param>
    /// <returns>验证结果</returns>
    public virtual OptionsValidationResult Validate(string name, TOptions options)
    {
        // A null instance fails at once, before ValidateCore runs, so overrides can assume options
        // is not null.
        if (options == null)
        {
            return OptionsValidationResult.Fail($"选项实例 {typeof(TOptions).Name} 不能为 null");
        }

        var errors = new List<string>();
        ValidateCore(options, errors);

        if (errors.Count > 0)
        {
            // Each error becomes an indented bullet on its own line, so two errors give a header
            // line followed by two "  - " lines.
            var message = string.Join("\n", errors.Select(e => $"  - {e}"));
            return OptionsValidationResult.Fail($"配置验证失败 [{typeof(TOptions).Name}]:\n{message}");
        }

        return OptionsValidationResult.Success;
    }

    /// <summary>
    /// 核心验证逻辑
    /// </summary>
    protected virtual void ValidateCore(TOptions options, List<string> errors) { }

    // IValidateOptions<TOptions> 实现
    ValidateOptionsResult IValidateOptions<TOptions>.Validate(string name, TOptions options)
    {
        var result = Validate(name, options);
        // A failure without a message gets a generic text, so the pipeline always receives a
        // non-null reason.
        return result.Succeeded
            ? ValidateOptionsResult.Success
            : ValidateOptionsResult.Fail(result.FailureMessage ?? "配置验证失败");
    }
}
