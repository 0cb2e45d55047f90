namespace SyleZo.Core.Dtos;

/// <summary>
/// 批处理进度信息
/// 用于追踪批量数据处理的进度状态
/// </summary>
public class ProgressInfo
{
    /// <summary>
    /// 已处理数量
    /// </summary>
    public int ProcessedCount { get; init; }

    /// <summary>
    /// 总数量
    /// </summary>
    public int TotalCount { get; init; }

    /// <summary>
    /// 当前批处理的批次数
    /// </summary>
    public int CurrentBatch { get; init; }

    /// <summary>
    /// 总批次数
    /// </summary>
    public int TotalBatches { get; init; }

    /// <summary>
    /// 已处理百分比
    /// </summary>
    public double Percentage => TotalCount > 0
        ? (double)ProcessedCount / TotalCount * 100
        : 0;

    /// <summary>
    /// 是否已完成
    /// </summary>
    /// <remarks>Nothing to process (TotalCount 0, as in Empty) counts as not started, not completed.</remarks>
    public bool IsCompleted => TotalCount > 0 && ProcessedCount >= TotalCount;

    /// <summary>
    /// 是否已开始
    /// </summary>
    public bool IsStarted => ProcessedCount > 0;

    /// <summary>
    /// 剩余数量
    /// </summary>
    public int RemainingCount => Math.Max(0, TotalCount - ProcessedCount);

    /// <summary>
    /// 获取进度状态描述
    /// </summary>
    public string GetStatusDescription()
    {
        return $"已处理 {ProcessedCount}/{TotalCount} ({Percentage:F1}%)";
    }

    /// <summary>
    /// 创建进度信息（负数按 0 处理）
    /// </summary>
    public static ProgressInfo Create(int processedCount, int totalCount, int currentBatch = 0, int totalBatches = 0)
    {
        // Negative inputs become 0, but processed above total is kept as given.
        return new ProgressInfo
        {
            ProcessedCount = Math.Max(0, processedCount),
            TotalCount = Math.Max(0, totalCount),
            CurrentBatch = Math.Max(0, currentBatch),
            TotalBatches = Math.Max(0, totalBatches)
        };
    }

    /// <summary>
    /// 创建一个空的进度信息（表示未开始）
    /// </summary>
    public static ProgressInfo Empty()
    {
        return new ProgressInfo
        {
            ProcessedCount = 0,
            TotalCount = 0,
            CurrentBatch = 0,
            TotalBatches = 0
        };
    }

    /// <summary>
    /// 创建一个已完成的进度信息
    /// </summary>
    public static ProgressInfo Completed(int totalCount)
    {
        var safeTotal = Math.Max(0, totalCount);
        // A zero or negative total gives the empty progress rather than one batch of nothing.
        if (safeTotal == 0)
        {
            return Empty();
        }

        return new ProgressInfo
        {
            ProcessedCount = safeTotal,
            TotalCount = safeTotal,
            CurrentBatch = 1,
            TotalBatches = 1
        };
    }
}
