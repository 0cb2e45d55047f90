/*
 * Keeps validators per validated type in a nested dictionary, keyed first by type and then by
 * validator name with case ignored. Each registration goes through the single-instance Register,
 * which adds or replaces by name. The generic overload first builds the instance, from the service
 * provider when one was given and otherwise with Activator. ValidateAsync runs a type's validators
 * one at a time in ascending Order and gathers every result into one collection, recording a
 * thrown exception as a failure so later validators still run. The extension methods register in
 * bulk or raise a ValidationException from an invalid collection.
 */
using System.Collections.Concurrent;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;

namespace SyleZo.Core.Dtos;

/// <summary>
/// 自定义验证器注册表实现
/// </summary>
public class CustomValidatorRegistry : ICustomValidatorRegistry
{
    private static readonly Microsoft.Extensions.Logging.ILogger Logger = Logging.Log.ForContext<CustomValidatorRegistry>();
    /// <summary>
    /// 验证器存储: Type -> Name -> Validator
    /// </summary>
    private readonly Dictionary<Type, Dictionary<string, object>> _validators = [];

    /// <summary>
    /// 服务提供者（用于解析验证器依赖）
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    /// <summary>
    /// 初始化验证器注册表
    /// </summary>
    public CustomValidatorRegistry() : this(null)
    {
    }

    /// <summary>
    /// 初始化验证器注册表
    /// </summary>
    /// <param name="serviceProvider">服务提供者</param>
    public CustomValidatorRegistry(IServiceProvider? serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <inheritdoc />
    public void Register<T>(ICustomValidator<T> validator) where T : class
    {
        ArgumentNullException.ThrowIfNull(validator);

        var targetType = typeof(T);

        if (!_validators.TryGetValue(targetType, out var typeDict))
        {
            // Names compare ignoring case, so "Unique" and "unique" share one slot for the same
            // type.
            typeDict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            _validators[targetType] = typeDict;
        }

        // Indexer assignment overwrites, so a second validator under an existing name replaces the
        // first instead of throwing.
        typeDict[validator.Name] = validator;

        Logger.Debug("注册验证器: {ValidatorName} -> {TargetType}", validator.Name, targetType.Name);
    }

    /// <inheritdoc />
    public void Register<T, TValidator>()
        where T : class
        where TValidator : class, ICustomValidator<T>
    {
        ICustomValidator<T>? validator;

        if (_serviceProvider != null)
        {
            // With a provider set, only the provider is asked; if TValidator is not registered
            // there, the result is null and the warning branch runs, with no Activator fallback.
            validator = _serviceProvider.GetService(typeof(TValidator)) as ICustomValidator<T>;
        }
        else
        {
            // Activator.CreateInstance<TValidator> needs a public parameterless constructor and
            // throws if there is none.
            validator = Activator.CreateInstance<TValidator>();
        }

        if (validator != null)
        {
            Register(validator);
        }
        else
        {
            Logger.Warning("无法创建验证器实例: {ValidatorType}", typeof(TValidator).Name);
        }
    }

    /// <inheritdoc />
    public bool Remove<T>(string validatorName) where T : class
    {
        // Null or blank names return false before any lookup; other names match in any casing.
        if (string.IsNullOrWhiteSpace(validatorName))
        {
            return false;
        }

        var targetType = typeof(T);

        if (_validators.TryGetValue(targetType, out var typeDict) &&
            typeDict.Remove(validatorName))
        {
            Logger.Debug("移除验证器: {ValidatorName} -> {TargetType}", validatorName, targetType.Name);
            return true;
        }

        return false;
    }

    /// <inheritdoc />
    public IReadOnlyList<ICustomValidator<T>> GetValidators<T>() where T : class
    {
        var targetType = typeof(T);

        if (!_validators.TryGetValue(targetType, out var typeDict))
        {
            return [];
        }

        // The cast holds because Register<T> stores validators only under typeof(T). OrderBy is
        // stable, so with Orders 2, 0, 2 the 0 comes first and the two 2s keep dictionary order.
        // The list is a new snapshot, so later registrations do not change it.
        return typeDict.Values
            .Cast<ICustomValidator<T>>()
            .OrderBy(v => v.Order)
            .ToList()
            .AsReadOnly();
    }

    /// <inheritdoc />
    public async Task<CustomValidationResultCollection> ValidateAsync<T>(
        T instance,
        ValidationContext? context = null)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(instance);

        var collection = new CustomValidationResultCollection();
        var validators = GetValidators<T>();

        // 创建或复用验证上下文
        context ??= new ValidationContext
        {
            ServiceProvider = _serviceProvider
        };

        // A context passed in is used as given; only when none is passed does a new one receive
        // this registry's provider.
        Logger.Debug("开始验证 {TargetType}, 共 {Count} 个验证器", typeof(T).Name, validators.Count);

        foreach (var validator in validators)
        {
            try
            {
                // Each validator is awaited before the next starts, and all share one context, so
                // Items set by an earlier validator are visible to later ones.
                var result = await validator.ValidateAsync(instance, context);
                collection.Add(result);

                if (!result.IsValid)
                {
                    Logger.Debug("验证失败 [{ValidatorName}]: {Errors}",
                        validator.Name,
                        string.Join("; ", result.Errors.Select(e => e.Message)));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "验证器执行异常 [{ValidatorName}]", validator.Name);
                // The failure carries no property name and the validator's name, and the loop
                // moves on to the next validator.
                collection.Add(CustomValidationResult.Fail(
                    $"验证器执行异常: {ex.Message}",
                    null!,
                    validator.Name));
            }
        }

        return collection;
    }

    /// <inheritdoc />
    public void Clear<T>() where T : class
    {
        var targetType = typeof(T);

        if (_validators.TryGetValue(targetType, out var typeDict))
        {
            var count = typeDict.Count;
            // The type key stays with an empty dictionary, so GetValidators returns an empty list
            // just as for a type never registered.
            typeDict.Clear();
            Logger.Debug("清除验证器: {TargetType}, 共 {Count} 个", targetType.Name, count);
        }
    }

    /// <inheritdoc />
    public void ClearAll()
    {
        // The total is taken before clearing so it can be logged.
        var totalCount = _validators.Sum(kv => kv.Value.Count);
        _validators.Clear();
        Logger.Debug("清除所有验证器, 共 {Count} 个", totalCount);
    }
}

/// <summary>
/// 验证器注册表扩展方法
/// </summary>
public static class CustomValidatorRegistryExtensions
{
    /// <summary>
    /// 批量注册验证器
    /// </summary>
    public static void RegisterRange<T>(this ICustomValidatorRegistry registry, IEnumerable<ICustomValidator<T>> validators)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(validators);

        foreach (var validator in validators)
        {
            // Items are registered in sequence, so for this registry a later item whose name
            // matches an earlier one, in any casing, replaces it.
            registry.Register(validator);
        }
    }

    /// <summary>
    /// 验证并抛出异常（如果验证失败）
    /// </summary>
    /// <typeparam name="T">被验证的类型</typeparam>
    /// <param name="registry">验证器注册表</param>
    /// <param name="instance">被验证的实例</param>
    /// <param name="context">验证上下文</param>
    /// <exception cref="ValidationException">验证失败时抛出</exception>
    public static async Task ValidateAndThrowAsync<T>(
        this ICustomValidatorRegistry registry,
        T instance,
        ValidationContext? context = null)
        where T : class
    {
        var result = await registry.ValidateAsync(instance, context);
        if (!result.IsValid)
        {
            // Error messages are joined with "; ", so errors "A" and "B" give "A; B".
            throw new ValidationException(string.Join("; ", result.AllErrors.Select(e => e.Message)));
        }
    }
}
