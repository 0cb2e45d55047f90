namespace SyleZo.Core.Security.DataMasking;

/// <summary>
/// 空实现数据脱敏服务（用于不需要脱敏的场景）
/// </summary>
internal sealed class NullDataMasker : IDataMasker
{
    /// <inheritdoc />
    public string Mask(string value, MaskType maskType) => value;

    /// <inheritdoc />
    public T MaskObject<T>(T obj) where T : class => obj;

    /// <inheritdoc />
    public string MaskJson(string json, IEnumerable<string>? sensitiveFields = null) => json;

    /// <inheritdoc />
    public Dictionary<string, object> MaskDictionary(Dictionary<string, object>? dict) =>
        dict is null ? [] : new Dictionary<string, object>(dict);

    /// <inheritdoc />
    public bool IsSensitiveField(string fieldName) => false;
}
