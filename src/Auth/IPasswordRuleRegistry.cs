namespace SyleZo.Core.Auth;

/// <summary>
/// 密码规则注册表接口
/// </summary>
/// <remarks>
/// 用于管理和获取密码验证规则。支持内置规则和自定义规则。
/// </remarks>
public interface IPasswordRuleRegistry
{
    /// <summary>
    /// 注册密码规则
    /// </summary>
    /// <param name="rule">要注册的规则实例</param>
    /// <exception cref="ArgumentNullException">当 rule 为 null 时抛出</exception>
    /// <exception cref="ArgumentException">当规则名称已存在时抛出</exception>
    /// <remarks>
    /// 规则名称（Name 属性）必须唯一，重复注册会抛出异常。
    /// 如需覆盖已有规则，请先调用 <see cref="Remove"/> 方法删除旧规则，或使用 <see cref="RegisterOrReplace"/> 方法。
    /// </remarks>
    void Register(IPasswordRule rule);

    /// <summary>
    /// 注册或替换密码规则
    /// </summary>
    /// <param name="rule">要注册或替换的规则实例</param>
    /// <exception cref="ArgumentNullException">当 rule 为 null 时抛出</exception>
    /// <remarks>
    /// 如果规则名称已存在，则替换旧规则；如果不存在，则注册新规则。
    /// </remarks>
    void RegisterOrReplace(IPasswordRule rule);

    /// <summary>
    /// 删除指定名称的规则
    /// </summary>
    /// <param name="ruleName">规则名称</param>
    /// <returns>如果规则存在并已删除则返回 true，否则返回 false</returns>
    bool Remove(string ruleName);

    /// <summary>
    /// 获取所有已注册的规则
    /// </summary>
    /// <returns>规则列表（按执行顺序排序）</returns>
    /// <remarks>
    /// 返回的列表已按 <see cref="IPasswordRule.Order"/> 属性升序排序，
    /// 数值越小的规则越先执行。
    /// </remarks>
    IReadOnlyList<IPasswordRule> GetRules();

    /// <summary>
    /// 尝试获取指定名称的规则
    /// </summary>
    /// <param name="ruleName">规则名称</param>
    /// <param name="rule">输出的规则实例</param>
    /// <returns>如果规则存在则返回 true，否则返回 false</returns>
    bool TryGetRule(string ruleName, out IPasswordRule? rule);

    /// <summary>
    /// 清空所有规则
    /// </summary>
    /// <remarks>
    /// 清空所有已注册的规则，包括内置规则。
    /// 谨慎使用此方法，因为它会影响所有密码验证。
    /// </remarks>
    void Clear();

    /// <summary>
    /// 已注册的规则数量
    /// </summary>
    int Count { get; }
}
