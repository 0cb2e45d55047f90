namespace SyleZo.Core.Dtos;

/// <summary>
/// 批量失败项信息
/// </summary>
public class BatchFailedItem
{
    /// <summary>
    /// 失败项标识
    /// </summary>
    public string Key { get; init; } = null!;

    /// <summary>
    /// 失败原因
    /// </summary>
    public string Reason { get; init; } = null!;

    /// <summary>
    /// 创建失败项
    /// </summary>
    public static BatchFailedItem Create(string key, string reason)
    {
        // Key and Reason are stored as given, with no null check.
        return new BatchFailedItem
        {
            Key = key,
            Reason = reason
        };
    }
}

/// <summary>
/// 批量失败项信息（带数据）
/// </summary>
public class BatchFailedItem<T> : BatchFailedItem
{
    /// <summary>
    /// 失败项数据
    /// </summary>
    public T Data { get; init; } = default!;

    /// <summary>
    /// 创建失败项
    /// </summary>
    public static BatchFailedItem<T> Create(string key, string reason, T data = default!)
    {
        // If data is left out, it takes default(T): null for reference types, zero or empty for
        // value types.
        return new BatchFailedItem<T>
        {
            Key = key,
            Reason = reason,
            Data = data
        };
    }
}

/// <summary>
/// 批量操作结果输出
/// </summary>
public class BatchResultOutput
{
    /// <summary>
    /// 成功数
    /// </summary>
    public int SuccessCount { get; init; }

    /// <summary>
    /// 失败数
    /// </summary>
    public int FailedCount { get; init; }

    /// <summary>
    /// 失败详情列表
    /// </summary>
    public List<BatchFailedItem> FailedItems { get; init; } = [];

    /// <summary>
    /// 总数
    /// </summary>
    public int TotalCount => SuccessCount + FailedCount;

    /// <summary>
    /// 是否全部成功
    /// </summary>
    public bool AllSuccess => FailedCount == 0;

    /// <summary>
    /// 是否全部失败
    /// </summary>
    public bool AllFailed => SuccessCount == 0 && TotalCount > 0;

    /// <summary>
    /// 是否部分成功
    /// </summary>
    public bool PartialSuccess => SuccessCount > 0 && FailedCount > 0;

    /// <summary>
    /// 成功率（百分比）
    /// </summary>
    public double SuccessRate => TotalCount > 0 ? (double)SuccessCount / TotalCount * 100 : 0;

    /// <summary>
    /// 失败率（百分比）
    /// </summary>
    public double FailedRate => TotalCount > 0 ? (double)FailedCount / TotalCount * 100 : 0;

    /// <summary>
    /// 创建批量结果
    /// </summary>
    public static BatchResultOutput Create(int successCount, int failedCount, List<BatchFailedItem>? failedItems = null)
    {
        // Negative counts are clamped to 0, and failedItems is not checked against failedCount.
        // The derived values follow from the clamped counts: 3 successes and 1 failure give
        // TotalCount 4, SuccessRate 75 and FailedRate 25. A 0/0 result reports AllSuccess true,
        // AllFailed false and both rates 0.
        return new BatchResultOutput
        {
            SuccessCount = Math.Max(0, successCount),
            FailedCount = Math.Max(0, failedCount),
            FailedItems = failedItems ?? []
        };
    }

    /// <summary>
    /// 创建全部成功的批量结果
    /// </summary>
    public static BatchResultOutput AllSuccessResult(int successCount)
    {
        // Only the success count is clamped here. FailedCount is fixed at 0, so AllSuccess is
        // always true for this result.
        return new BatchResultOutput
        {
            SuccessCount = Math.Max(0, successCount),
            FailedCount = 0,
            FailedItems = []
        };
    }
}

/// <summary>
/// 批量操作结果输出（泛型版本）
/// </summary>
/// <typeparam name="T">失败项数据类型</typeparam>
public class BatchResultOutput<T>
{
    /// <summary>
    /// 成功数
    /// </summary>
    public int SuccessCount { get; init; }

    /// <summary>
    /// 失败数
    /// </summary>
    public int FailedCount { get; init; }

    /// <summary>
    /// 失败详情列表
    /// </summary>
    public List<BatchFailedItem<T>> FailedItems { get; init; } = [];

    /// <summary>
    /// 总数
    /// </summary>
    public int TotalCount => SuccessCount + FailedCount;

    /// <summary>
    /// 是否全部成功
    /// </summary>
    public bool AllSuccess => FailedCount == 0;

    /// <summary>
    /// 是否全部失败
    /// </summary>
    public bool AllFailed => SuccessCount == 0 && TotalCount > 0;

    /// <summary>
    /// 是否部分成功
    /// </summary>
    public bool PartialSuccess => SuccessCount > 0 && FailedCount > 0;

    /// <summary>
    /// 成功率（百分比）
    /// </summary>
    public double SuccessRate => TotalCount > 0 ? (double)SuccessCount / TotalCount * 100 : 0;

    /// <summary>
    /// 失败率（百分比）
    /// </summary>
    public double FailedRate => TotalCount > 0 ? (double)FailedCount / TotalCount * 100 : 0;

    /// <summary>
    /// 创建批量结果
    /// </summary>
    public static BatchResultOutput<T> Create(int successCount, int failedCount, List<BatchFailedItem<T>>? failedItems = null)
    {
        // The clamping and derived rates match the non-generic version: 1 success and 3 failures
        // give SuccessRate 25, and 0/0 gives both rates 0.
        return new BatchResultOutput<T>
        {
            SuccessCount = Math.Max(0, successCount),
            FailedCount = Math.Max(0, failedCount),
            FailedItems = failedItems ?? []
        };
    }

    /// <summary>
    /// 创建全部成功的批量结果
    /// </summary>
    public static BatchResultOutput<T> AllSuccessResult(int successCount)
    {
        return new BatchResultOutput<T>
        {
            SuccessCount = Math.Max(0, successCount),
            FailedCount = 0,
            FailedItems = []
        };
    }

    /// <summary>
    /// 转换为非泛型版本
    /// </summary>
    public BatchResultOutput ToBatchResultOutput()
    {
        // Counts are copied as they are. The list is new, but it holds the same failed-item
        // objects upcast to the base type, so their Data stays reachable only through a cast.
        return new BatchResultOutput
        {
            SuccessCount = SuccessCount,
            FailedCount = FailedCount,
            FailedItems = [.. FailedItems.Cast<BatchFailedItem>()]
        };
    }
}
