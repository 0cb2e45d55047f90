using SyleZo.Core.Configuration;

namespace SyleZo.Core.DependencyInjection;

/// <summary>
/// Dependency injection configuration options.
/// </summary>
public class DependencyInjectionOptions : IConfigurableOptions, IValidatableOptions
{
    /// <summary>
    /// Configuration section name.
    /// </summary>
    public const string SectionName = "DependencyInjection";

    /// <summary>
    /// Enable startup validation to check for missing required services.
    /// Default is <c>false</c>.
    /// </summary>
    public bool EnableStartupValidation { get; set; }

    /// <summary>
    /// Enable logging for auto-registered services.
    /// Default is <c>true</c>.
    /// </summary>
    public bool EnableLogging { get; set; } = true;

    /// <summary>
    /// Namespaces to exclude from auto-registration scanning.
    /// Default includes system namespaces (Microsoft.*, System.*).
    /// </summary>
    public string[] ExcludedNamespaces { get; set; } = new[] { "Microsoft.", "System." };

    /// <summary>
    /// Enable circular dependency detection.
    /// Default is <c>false</c>.
    /// </summary>
    public bool EnableCircularDependencyDetection { get; set; }

    /// <summary>
    /// Enable named services support via <see cref="NamedServiceAttribute" />.
    /// Default is <c>true</c>.
    /// </summary>
    public bool EnableNamedServices { get; set; } = true;

    /// <summary>
    /// Enable lifetime compatibility validation.
    /// Singleton services should not depend on Scoped or Transient services.
    /// Default is <c>false</c>.
    /// </summary>
    public bool EnableLifetimeCompatibilityValidation { get; set; }

    /// <summary>
    /// Enable service decorators support via <see cref="DecoratorAttribute" />.
    /// Default is <c>true</c>.
    /// </summary>
    public bool EnableDecorators { get; set; } = true;

    /// <summary>
    /// Environment name.
    /// </summary>
    public string Environment { get; set; }

    /// <summary>
    /// List of required services that must be registered.
    /// Used during startup validation.
    /// </summary>
    public Type[] RequiredServices { get; set; } = Array.Empty<Type>();

    /// <summary>
    /// Validate the configuration.
    /// </summary>
    /// <returns>Validation result.</returns>
    public ValidationResult Validate()
    {
        var errors = new List<string>();

        // Check for null required services
        if (RequiredServices is { Length: > 0 })
        {
            for (var i = 0; i < RequiredServices.Length; i++)
            {
                if (RequiredServices[i] == null)
                {
                    // Every null entry is reported with its index, so all problems appear in a
                    // single result instead of stopping at the first.
                    errors.Add($"RequiredServices[{i}] 不能为 null");
                }
            }
        }

        // Check excluded namespaces
        if (ExcludedNamespaces is { Length: > 0 })
        {
            for (var i = 0; i < ExcludedNamespaces.Length; i++)
            {
                // An empty or whitespace prefix would match every namespace, which is why blank
                // entries are rejected.
                if (string.IsNullOrWhiteSpace(ExcludedNamespaces[i]))
                {
                    errors.Add($"ExcludedNamespaces[{i}] 不能为 null 或空白");
                }
            }
        }

        // The shared Success instance carries an empty error list, never null, so callers can
        // enumerate Errors without a null check.
        return errors.Count > 0
            ? new ValidationResult(false, errors)
            : ValidationResult.Success;
    }
}

/// <summary>
/// Result of options validation.
/// </summary>
/// <param name="IsValid">Whether the validation passed.</param>
/// <param name="Errors">List of validation errors (if any).</param>
public readonly record struct ValidationResult(bool IsValid, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Represents successful validation.
    /// </summary>
    public static readonly ValidationResult Success = new(true, Array.Empty<string>());
}
