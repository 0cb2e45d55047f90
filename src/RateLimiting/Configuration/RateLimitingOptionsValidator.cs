/*
 * Checks a RateLimitingOptions instance and adds one message per problem to the shared error list,
 * instead of stopping at the first problem. ValidateCore checks numeric ranges and the message
 * first, then the three whitelists and the five named policies. When forwarded headers are trusted
 * and a trusted proxy is required, it also checks the TrustedProxies list. The IP whitelist and
 * the proxy list share ValidateCidrList, which only checks the format of entries that contain a
 * slash.
 */
using SyleZo.Core.Configuration;

namespace SyleZo.Core.RateLimiting.Configuration;

/// <summary>
/// RateLimitingOptions 验证器
/// </summary>
public class RateLimitingOptionsValidator : OptionsValidator<RateLimitingOptions>
{
    /// <summary>
    /// This limit applies to each whitelist on its own. An oversized list is reported, but its
    /// entries are still checked.
    /// </summary>
    private const int MaxWhitelistSize = 1000;

    protected override void ValidateCore(RateLimitingOptions options, List<string> errors)
    {
        // 验证基础配置
        if (options.StatusCode < 400 || options.StatusCode > 599)
        {
            // The range includes both ends, so 429 passes and 200 fails.
            errors.Add($"StatusCode 必须在 400-599 之间，当前值: {options.StatusCode}");
        }

        if (string.IsNullOrWhiteSpace(options.Message))
        {
            errors.Add("Message 不能为空");
        }

        // Both bounds are inclusive; 999 fails and 1000 passes.
        if (options.MaxStatisticsRecords < 1000 || options.MaxStatisticsRecords > 1000000)
        {
            errors.Add($"MaxStatisticsRecords 必须在 1000-1000000 之间，当前值: {options.MaxStatisticsRecords}");
        }

        if (options.StatisticsPeriodMinutes < 1 || options.StatisticsPeriodMinutes > 1440)
        {
            errors.Add($"StatisticsPeriodMinutes 必须在 1-1440 之间，当前值: {options.StatisticsPeriodMinutes}");
        }

        // 验证白名单
        ValidateWhitelist(options.IpWhitelist, "IpWhitelist", errors, validateCidr: true);
        // Only the IP whitelist gets CIDR checks. User and endpoint lists are checked only for
        // size and blank entries.
        ValidateWhitelist(options.UserWhitelist, "UserWhitelist", errors, validateCidr: false);
        ValidateWhitelist(options.EndpointWhitelist, "EndpointWhitelist", errors, validateCidr: false);

        // 验证策略配置
        ValidatePolicy(options.GlobalPolicy, nameof(options.GlobalPolicy), errors);
        ValidatePolicy(options.IpPolicy, nameof(options.IpPolicy), errors);
        ValidatePolicy(options.UserPolicy, nameof(options.UserPolicy), errors);
        ValidatePolicy(options.StrictPolicy, nameof(options.StrictPolicy), errors);
        ValidatePolicy(options.RelaxedPolicy, nameof(options.RelaxedPolicy), errors);

        // 验证 TrustedProxies 和安全设置（只有当启用 TrustForwardedHeaders 时才验证）
        if (options is { TrustForwardedHeaders: true, RequireTrustedProxyForForwarded: true })
        {
            // This runs only when both flags are true. A null or empty list gives one error and
            // skips the format checks.
            if (options.TrustedProxies == null || options.TrustedProxies.Count == 0)
            {
                errors.Add("当 TrustForwardedHeaders=true 且 RequireTrustedProxyForForwarded=true 时，" +
                          "必须配置 TrustedProxies");
            }
            else
            {
                // 验证 TrustedProxies 格式（只支持 CIDR 格式）
                ValidateTrustedProxies(options.TrustedProxies, errors);
            }
        }
    }

    /// <summary>
    /// 验证白名单配置
    /// </summary>
    private static void ValidateWhitelist(
        List<string>? whitelist,
        string name,
        List<string> errors,
        bool validateCidr)
    {
        // A missing or empty whitelist counts as valid.
        if (whitelist == null || whitelist.Count == 0)
        {
            return;
        }

        // 检查大小限制
        if (whitelist.Count > MaxWhitelistSize)
        {
            errors.Add($"{name} 大小 ({whitelist.Count}) 超过最大限制 ({MaxWhitelistSize})");
        }

        // 检查是否有空条目
        var emptyCount = whitelist.Count(string.IsNullOrWhiteSpace);
        // All blank entries are reported together in one message; two blanks give a single error
        // with the count 2.
        if (emptyCount > 0)
        {
            errors.Add($"{name} 包含 {emptyCount} 个空条目，请清理无效配置");
        }

        // 验证 CIDR 格式（如果需要）
        if (validateCidr)
        {
            ValidateCidrList(whitelist, name, errors);
        }
    }

    /// <summary>
    /// 验证 TrustedProxies 配置
    /// </summary>
    private static void ValidateTrustedProxies(
        List<string> trustedProxies,
        List<string> errors)
    {
        ValidateCidrList(trustedProxies, "TrustedProxies", errors);
    }

    /// <summary>
    /// 验证 CIDR 格式列表
    /// </summary>
    private static void ValidateCidrList(
        List<string> list,
        string name,
        List<string> errors)
    {
        var invalidCount = 0;
        var invalidItems = new List<string>();

        foreach (var item in list)
        {
            // Blank entries are skipped here; ValidateWhitelist counts them separately.
            if (string.IsNullOrWhiteSpace(item))
            {
                continue;
            }

            // 只验证包含 '/' 的 CIDR 格式
            if (item.Contains('/') && !IsValidCidrFormat(item))
            {
                // Only entries containing "/" reach IsValidCidrFormat. An entry without "/" passes
                // unchecked.
                invalidCount++;
                invalidItems.Add(item);
            }
        }

        if (invalidCount > 0)
        {
            var examples = invalidItems.Take(3).ToList();
            // At most three invalid entries are named. With five invalid entries, the first three
            // are listed, followed by the total of 5.
            var message = invalidCount <= 3
                ? string.Join(", ", examples)
                : $"{string.Join(", ", examples)} 等 {invalidCount} 项";

            errors.Add($"{name} 包含无效的 CIDR 格式: {message}");
        }
    }

    /// <summary>
    /// 验证 CIDR 格式是否正确
    /// </summary>
    private static bool IsValidCidrFormat(string cidr)
    {
        var parts = cidr.Split('/');
        if (parts.Length != 2)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
        {
            return false;
        }

        // 验证 IP 地址部分
        if (!System.Net.IPAddress.TryParse(parts[0], out var ip))
        {
            return false;
        }

        // 验证前缀长度部分
        if (!int.TryParse(parts[1], out var prefixLength) || prefixLength < 0)
        {
            // A negative prefix such as -1 parses as a number but is rejected.
            return false;
        }

        // 验证前缀长度范围（IPv4: 0-32, IPv6: 0-128）
        var maxPrefix = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32;
        return prefixLength <= maxPrefix;
    }

    /// <summary>
    /// 验证限流策略
    /// </summary>
    private static void ValidatePolicy(RateLimitPolicy? policy, string policyName, List<string> errors)
    {
        if (policy == null)
        {
            // A missing policy gives one error and skips its field checks.
            errors.Add($"{policyName} 不能为空");
            return;
        }

        if (policy.PermitLimit <= 0)
        {
            errors.Add($"{policyName}.PermitLimit 必须大于 0，当前值: {policy.PermitLimit}");
        }

        if (policy.WindowSeconds <= 0 || policy.WindowSeconds > 3600)
        {
            // The window must be 1 to 3600 seconds, so 0 fails and 3600 passes.
            errors.Add($"{policyName}.WindowSeconds 必须在 1-3600 之间，当前值: {policy.WindowSeconds}");
        }

        if (policy.QueueLimit < 0)
        {
            // A QueueLimit of 0 is allowed; only negative values are reported.
            errors.Add($"{policyName}.QueueLimit 不能为负数，当前值: {policy.QueueLimit}");
        }

        if (policy.SegmentsPerWindow < 1 || policy.SegmentsPerWindow > 60)
        {
            // SegmentsPerWindow must be 1 to 60 inclusive.
            errors.Add($"{policyName}.SegmentsPerWindow 必须在 1-60 之间，当前值: {policy.SegmentsPerWindow}");
        }
    }
}
