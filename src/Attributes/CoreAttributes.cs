/*
 * Attributes that mark controllers or actions for anonymous access or required authentication,
 * check that a value names a member of a given enum, and attach a theme string to an enum field.
 */
namespace SyleZo.Core.Attributes;

/// <summary>
/// 标记允许匿名访问
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class AllowAnonymousAttribute : Attribute, Microsoft.AspNetCore.Authorization.IAllowAnonymous
{
    /// <summary>
    /// Implementing IAllowAnonymous is what lets ASP.NET Core authorization recognise this
    /// attribute and skip its checks for the marked class or method.
    /// </summary>
    public AllowAnonymousAttribute()
    {
    }
}

/// <summary>
/// 标记需要认证
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class RequireAuthAttribute : Attribute
{
    /// <summary>
    /// By default a user identity is required and an application identity is not.
    /// </summary>
    public bool RequireUser { get; set; } = true;
    public bool RequireApp { get; set; } = false;
}

/// <summary>
/// 枚举值验证特性
/// 用于验证字符串参数是否在指定的枚举值范围内
/// </summary>
/// <example>
/// public void Login([EnumValid(typeof(DeviceType))] string deviceType)
/// {
/// }
/// </example>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public class EnumValidAttribute : System.ComponentModel.DataAnnotations.ValidationAttribute
{
    /// <summary>
    /// 允许的枚举类型
    /// </summary>
    public Type EnumType { get; }

    /// <summary>
    /// 初始化枚举验证特性
    /// </summary>
    /// <param name="enumType">枚举类型</param>
    public EnumValidAttribute(Type enumType)
    {
        // Checking here means a non-enum type fails as soon as the attribute is created, not later
        // during validation.
        if (!enumType.IsEnum)
            throw new ArgumentException("Type must be an enum", nameof(enumType));

        EnumType = enumType;
    }

    /// <summary>
    /// 验证值
    /// </summary>
    protected override System.ComponentModel.DataAnnotations.ValidationResult? IsValid(
        object? value,
        System.ComponentModel.DataAnnotations.ValidationContext context)
    {
        // A null value passes, so a mandatory value also needs a separate required check.
        if (value == null)
            return System.ComponentModel.DataAnnotations.ValidationResult.Success;

        // Enum.IsDefined matches a string against member names, case-sensitively, and a number
        // against the defined values, so "Web" can pass where "web" fails.
        if (Enum.IsDefined(EnumType, value))
            return System.ComponentModel.DataAnnotations.ValidationResult.Success;

        return new System.ComponentModel.DataAnnotations.ValidationResult(
            $"'{value}' is not a valid value for {EnumType.Name}");
    }
}

/// <summary>
/// 主题值特性
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class ThemeAttribute : Attribute
{
    /// <summary>
    /// 主题值
    /// </summary>
    public string Value { get; }

    public ThemeAttribute(string value)
    {
        Value = value;
    }
}
