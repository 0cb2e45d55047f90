namespace SyleZo.Core.Dtos.Inputs;
/// <summary>
/// 通用动态查询基类。
/// 支持关键字搜索、多字段搜索与嵌套逻辑分组。
/// </summary>
public class BaseFilter
{
    /// <summary>
    /// 多字段搜索条件列表。
    /// 例如：[{"Field":"Username","Value":"abc"},{"Field":"Nickname","Value":"abc"}]
    /// </summary>
    public List<SearchCondition>? Search { get; set; }
    /// <summary>
    /// 关键字快捷搜索。
    /// 默认对常见字段执行模糊匹配。
    /// </summary>
    public string? Keyword { get; set; }

    /// <summary>
    /// 顶层查询分组。
    /// 例如：Username Contains 'A' AND (Role IN ['Admin','User'] OR Status EQ 'Active')
    /// </summary>
    public FilterGroup? Filter { get; set; }
    /// <summary>
    /// 搜索条件项
    /// </summary>
    public class SearchCondition
    {
        /// <summary>
        /// 字段名（如 "Username"，"Nickname"）
        /// </summary>
        public string Field { get; set; } = string.Empty;

        /// <summary>
        /// 搜索值
        /// </summary>
        public string? Value { get; set; }
    }

    /// <summary>
    /// 查询分组（支持 AND / OR 嵌套）。
    /// </summary>
    public class FilterGroup
    {
        /// <summary>
        /// 分组逻辑操作符，可选："And" 或 "Or"
        /// </summary>
        public string Logic { get; set; } = "And";

        /// <summary>
        /// 当前层级的过滤条件列表。
        /// </summary>
        public List<FilterCondition> Filters { get; set; } = [];

        /// <summary>
        /// 嵌套的子分组列表（可实现 (A OR B) AND (C OR D)）。
        /// </summary>
        public List<FilterGroup>? Groups { get; set; }
    }

    /// <summary>
    /// 单个过滤条件。
    /// </summary>
    public class FilterCondition
    {
        /// <summary>
        /// 字段名（区分大小写），例如：Username、Status、Role
        /// </summary>
        public string Field { get; set; } = string.Empty;

        /// <summary>
        /// 查询操作符。
        /// 支持：EQ, NE, GT, GE, LT, LE, Contains, StartsWith, EndsWith, In, NotIn, Between
        /// </summary>
        public string Operator { get; set; } = "EQ";

        /// <summary>
        /// 查询值。
        /// - Between 操作符请使用 "start,end" 格式
        /// - In / NotIn 操作符请使用逗号分隔值列表
        /// </summary>
        public string? Value { get; set; }
    }
}
