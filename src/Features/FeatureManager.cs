/*
 * Answers feature-flag queries from the current FeatureOptions. IOptionsMonitor is read on every
 * call, so reloaded configuration takes effect without rebuilding this singleton.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Features;

/// <summary>
/// 功能开关管理器实现。
/// </summary>
internal sealed class FeatureManager : IFeatureManager
{
    private readonly IOptionsMonitor<FeatureOptions> _options;

    public FeatureManager(IOptionsMonitor<FeatureOptions> options)
    {
        _options = options;
    }

    /// <inheritdoc />
    public Task<bool> IsEnabledAsync(string featureName) => Task.FromResult(IsEnabled(featureName));

    /// <inheritdoc />
    public bool IsEnabled(string featureName)
    {
        // A null name throws ArgumentNullException, and an empty or whitespace name throws
        // ArgumentException.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(featureName);

        var opts = _options.CurrentValue;
        // An explicit entry wins even when it is false; only absent names fall back to
        // DefaultEnabled.
        return opts.Items.TryGetValue(featureName, out var value) ? value : opts.DefaultEnabled;
    }
}
