namespace SyleZo.Core.Auth;

/// <summary>
/// 应用上下文访问器
/// 使用 AsyncLocal 在异步流内持有当前应用信息
/// </summary>
public class AppContextAccessor : IAppContextAccessor
{
    private static readonly AsyncLocal<AppInfoHolder?> _appInfoCurrent = new();

    /// <inheritdoc />
    public AppInfo? Current
    {
        get => _appInfoCurrent.Value?.AppInfo;
        set
        {
            // Clear the shared holder so flows that captured it also see null
            if (_appInfoCurrent.Value != null)
            {
                _appInfoCurrent.Value.AppInfo = null;
            }

            _appInfoCurrent.Value = value != null ? new AppInfoHolder { AppInfo = value } : null;
        }
    }

    private class AppInfoHolder
    {
        public AppInfo? AppInfo;
    }
}
