namespace SyleZo.Core.Auth;

/// <summary>
/// 密码验证上下文
/// </summary>
public class PasswordValidationContext
{
    /// <summary>
    /// 密码验证配置
    /// </summary>
    public PasswordValidatorOptions Options { get; }

    /// <summary>
    /// 用户名（可选，用于防止密码包含用户名的规则扩展）
    /// </summary>
    public string? Username { get; init; }

    /// <summary>
    /// Optional identifier, available to extension rules, just like Username and Email.
    /// </summary>
    public string? UserId { get; init; }

    /// <summary>
    /// 邮箱（可选，用于防止密码包含邮箱前缀的规则扩展）
    /// </summary>
    public string? Email { get; init; }

    /// <summary>
    /// 验证上下文中的额外数据（用于扩展规则间的数据共享）
    /// </summary>
    public Dictionary<string, object?> Items { get; } = new();

    public PasswordValidationContext(PasswordValidatorOptions options)
    {
        // Options are required because every rule reads its limits from them.
        Options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// 获取或设置上下文数据
    /// </summary>
    public object? this[string key]
    {
        // Reading a missing key returns null instead of throwing. Setting a key overwrites any
        // existing value.
        get => Items.GetValueOrDefault(key);
        set => Items[key] = value;
    }
}
