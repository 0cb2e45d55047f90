/*
 * Collects the results of several validators in one private list so they can be judged together.
 * IsValid, AllErrors and Results are read from that list on every access, so results added later
 * are always reflected. With no results added, IsValid is true, because All over an empty list is
 * true. GenerateSummary counts successes and failures and, if any result failed, lists each error
 * by its string form.
 */
namespace SyleZo.Core.Dtos;

/// <summary>
/// 自定义验证结果集合
/// 用于聚合多个验证器的执行结果
/// </summary>
public class CustomValidationResultCollection
{
    /// <summary>
    /// 是否全部验证成功
    /// </summary>
    public bool IsValid => _results.All(r => r.IsValid);

    /// <summary>
    /// 获取所有错误
    /// </summary>
    public IReadOnlyList<ValidationError> AllErrors =>
        _results
            .Where(r => !r.IsValid)
            .SelectMany(r => r.Errors)
            .ToList()
            .AsReadOnly();

    /// <summary>
    /// 获取所有验证结果
    /// </summary>
    public IReadOnlyList<CustomValidationResult> Results => _results.AsReadOnly();

    /// <summary>
    /// 添加验证结果
    /// </summary>
    public void Add(CustomValidationResult result)
    {
        // Rejecting null here means the lambdas in IsValid, AllErrors and GenerateSummary never
        // have to guard against a null entry.
        _results.Add(result ?? throw new ArgumentNullException(nameof(result)));
    }

    /// <summary>
    /// 生成验证摘要
    /// </summary>
    public string GenerateSummary()
    {
        var summary = new System.Text.StringBuilder();
        summary.AppendLine($"验证完成: 共 {_results.Count} 个验证器");
        
        // Successes are derived, not counted: with 5 results of which 2 failed, successCount is 5
        // - 2 = 3.
        var failedCount = _results.Count(r => !r.IsValid);
        var successCount = _results.Count - failedCount;
        
        summary.AppendLine($"  成功: {successCount}");
        summary.AppendLine($"  失败: {failedCount}");
        
        if (failedCount > 0)
        {
            summary.AppendLine();
            summary.AppendLine("错误详情:");
            // AllErrors rebuilds its list on each access, so this loop reads a fresh snapshot of
            // the failed results' errors.
            foreach (var error in AllErrors)
            {
                summary.AppendLine($"  - {error}");
            }
        }
        
        return summary.ToString();
    }

    private readonly List<CustomValidationResult> _results = new();
}
