/*
 * Gives static access to the current app's identity and scopes through an accessor that
 * SetAccessor installs. Until an accessor is set, every property returns null and both scope
 * checks return false.
 */
using SyleZo.Core.Logging;
using Microsoft.Extensions.Logging;

namespace SyleZo.Core.Auth;

public static class AppContext
{
    private static readonly ILogger Logger = Log.ForContext(nameof(AppContext));

    private static IAppContextAccessor? _accessor;

    public static void SetAccessor(IAppContextAccessor accessor)
    {
        ArgumentNullException.ThrowIfNull(accessor);
        _accessor = accessor;
        Logger.Information("静态访问器已设置");
    }

    public static AppInfo? Current => _accessor?.Current;
    public static string? AppId => _accessor?.Current?.AppId;
    public static string? TenantId => _accessor?.Current?.TenantId;
    /// <summary>
    /// Comparing with true turns a missing accessor or missing current app into false.
    /// </summary>
    public static bool HasScope(string scope) => _accessor?.Current?.HasScope(scope) == true;
    public static bool HasAnyScope(params string[] scopes) => _accessor?.Current?.HasAnyScope(scopes) == true;
}
