/*
 * Checks each BackgroundJobOptions number against a fixed inclusive range. Every value outside its
 * range adds its own message to errors instead of throwing, so all bad fields are reported
 * together.
 */
using SyleZo.Core.Configuration;
using System.Collections.Generic;

namespace SyleZo.Core.BackgroundJobs;

/// <summary>
/// 后台任务选项校验器
/// </summary>
public class BackgroundJobOptionsValidator : OptionsValidator<BackgroundJobOptions>
{
    /// <inheritdoc />
    protected override void ValidateCore(BackgroundJobOptions options, List<string> errors)
    {
        // Both bounds are inclusive: 1 and 100 pass, while 0 or 101 adds an error.
        if (options.WorkerCount < 1 || options.WorkerCount > 100)
        {
            errors.Add($"WorkerCount 必须在 1-100 范围内，当前值: {options.WorkerCount}");
        }

        // Zero is allowed here, unlike the other three fields.
        if (options.MisfireThresholdSeconds < 0 || options.MisfireThresholdSeconds > 3600)
        {
            errors.Add($"MisfireThresholdSeconds 必须在 0-3600 范围内，当前值: {options.MisfireThresholdSeconds}");
        }

        if (options.MaxConcurrentJobs < 1 || options.MaxConcurrentJobs > 1000)
        {
            errors.Add($"MaxConcurrentJobs 必须在 1-1000 范围内，当前值: {options.MaxConcurrentJobs}");
        }

        // 86400 seconds is one day.
        if (options.DefaultTimeoutSeconds < 1 || options.DefaultTimeoutSeconds > 86400)
        {
            errors.Add($"DefaultTimeoutSeconds 必须在 1-86400（1天） 范围内，当前值: {options.DefaultTimeoutSeconds}");
        }
    }
}
