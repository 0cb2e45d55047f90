/*
 * Keeps security definitions in a dictionary keyed by DefineId without regard to case, so
 * "Order.Create" and "order.create" name one entry and a later add replaces the earlier one.
 */
namespace SyleZo.Core.Auth;

/// <summary>
/// 默认自定义操作安全定义提供器
/// </summary>
internal sealed class DefaultSecurityDefineProvider : ISecurityDefineProvider
{
    private readonly Dictionary<string, SecurityDefinition> _definitions;

    public DefaultSecurityDefineProvider()
    {
        _definitions = new Dictionary<string, SecurityDefinition>(StringComparer.OrdinalIgnoreCase);
    }

    public void AddDefinition(SecurityDefinition definition)
    {
        if (string.IsNullOrEmpty(definition.DefineId))
        {
            throw new ArgumentException("DefineId 不能为空", nameof(definition));
        }

        _definitions[definition.DefineId] = definition;
    }

    public void AddDefinitions(IEnumerable<SecurityDefinition> definitions)
    {
        foreach (var definition in definitions)
        {
            AddDefinition(definition);
        }
    }

    public SecurityDefinition? GetDefinition(string defineId)
    {
        // A missing id gives null, which the requirement handler treats according to
        // SecurityDefineNotFoundBehavior.
        _definitions.TryGetValue(defineId, out var definition);
        return definition;
    }

    public IEnumerable<SecurityDefinition> GetAllDefinitions()
    {
        // Returns the dictionary's live value view, not a copy.
        return _definitions.Values;
    }
}
