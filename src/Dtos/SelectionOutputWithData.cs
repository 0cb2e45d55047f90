namespace SyleZo.Core.Dtos;

/// <summary>
/// 带附加数据的选项类
/// </summary>
/// <typeparam name="T">值类型</typeparam>
/// <typeparam name="TData">附加数据类型</typeparam>
public class SelectionOutput<T, TData> : SelectionOutput<T>
{
    /// <summary>
    /// 附加数据
    /// </summary>
    public TData Data { get; init; }

    /// <summary>
    /// 创建带附加数据的选项
    /// </summary>
    /// <param name="value">值</param>
    /// <param name="label">显示标签</param>
    /// <param name="data">附加数据</param>
    /// <param name="disabled">是否禁用</param>
    public static SelectionOutput<T, TData> Create(T value, string label, TData data, bool disabled = false)
    {
        // Value, Label and Disabled come from the base SelectionOutput<T>; Data is set only here,
        // so a plain object initializer that skips it leaves Data at its default.
        return new SelectionOutput<T, TData>
        {
            Value = value,
            Label = label,
            Data = data,
            Disabled = disabled
        };
    }
}
