/*
 * Holds password rules keyed by Name, ignoring case, and hands them out sorted by Order. Register
 * refuses a name that is already present, while RegisterOrReplace overwrites it. RegisterRange
 * adds a sequence through Register one rule at a time.
 */
using SyleZo.Core.Logging;
using Microsoft.Extensions.Logging;

namespace SyleZo.Core.Auth;

/// <summary>
/// 密码验证规则注册表实现
/// </summary>
public class PasswordRuleRegistry : IPasswordRuleRegistry
{
    /// <summary>
    /// 日志记录器
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext<PasswordRuleRegistry>();

    /// <summary>
    /// Keys ignore case, so "PasswordLength" and "passwordlength" are the same rule, and Register
    /// throws for either once one of them exists.
    /// </summary>
    private readonly Dictionary<string, IPasswordRule> _rules = new(StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public int Count => _rules.Count;

    /// <inheritdoc />
    public void Register(IPasswordRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        if (_rules.ContainsKey(rule.Name))
        {
            throw new InvalidOperationException($"已存在名为 '{rule.Name}' 的密码验证规则");
        }

        _rules[rule.Name] = rule;
        Logger.Debug("注册密码验证规则: {RuleName}, 顺序: {Order}", rule.Name, rule.Order);
    }

    /// <inheritdoc />
    public void RegisterOrReplace(IPasswordRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        if (_rules.ContainsKey(rule.Name))
        {
            Logger.Debug("替换密码验证规则: {RuleName}", rule.Name);
        }
        else
        {
            Logger.Debug("注册密码验证规则: {RuleName}, 顺序: {Order}", rule.Name, rule.Order);
        }

        _rules[rule.Name] = rule;
    }

    /// <inheritdoc />
    public bool Remove(string ruleName)
    {
        if (string.IsNullOrWhiteSpace(ruleName))
            return false;

        var removed = _rules.Remove(ruleName);
        if (removed)
        {
            Logger.Debug("移除密码验证规则: {RuleName}", ruleName);
        }

        return removed;
    }

    /// <inheritdoc />
    public IReadOnlyList<IPasswordRule> GetRules()
    {
        // Builds a new sorted list on each call, so later registrations do not change a list
        // already handed out. Rules with equal Order follow the dictionary's enumeration order.
        return _rules.Values
            .OrderBy(r => r.Order)
            .ToList()
            .AsReadOnly();
    }

    /// <inheritdoc />
    public bool TryGetRule(string ruleName, out IPasswordRule? rule)
    {
        // A null ruleName throws from Dictionary.TryGetValue, whereas Remove returns false for
        // blank names.
        return _rules.TryGetValue(ruleName, out rule);
    }

    /// <inheritdoc />
    public void Clear()
    {
        var count = _rules.Count;
        _rules.Clear();
        Logger.Debug("清除所有密码验证规则, 共 {Count} 个", count);
    }
}

/// <summary>
/// 密码验证规则注册表扩展方法
/// </summary>
public static class PasswordRuleRegistryExtensions
{
    /// <summary>
    /// 批量注册规则
    /// </summary>
    public static void RegisterRange(this IPasswordRuleRegistry registry, IEnumerable<IPasswordRule> rules)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(rules);

        foreach (var rule in rules)
        {
            // A duplicate name ends the loop with an exception, and the rules before it stay
            // registered.
            registry.Register(rule);
        }
    }
}
