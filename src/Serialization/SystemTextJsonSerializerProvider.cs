/*
 * Implements the JSON provider over System.Text.Json, routing every operation through
 * GetEffectiveOptions so a caller can pass its own JsonSerializerOptions per call or fall back to
 * the options fixed at construction. The options parameter is typed object, so anything that is
 * not a JsonSerializerOptions, null included, silently uses the stored instance.
 */
using SyleZo.Core.Exceptions;
using System.Text.Json;

namespace SyleZo.Core.Serialization;

/// <summary>
/// 基于 System.Text.Json 的序列化提供器实现
/// </summary>
public class SystemTextJsonSerializerProvider : IJsonSerializerProvider
{
    /// <summary>
    /// Assigned only in a constructor and never replaced; shared by every call that supplies no
    /// usable per-call options.
    /// </summary>
    private readonly JsonSerializerOptions _options;

    /// <summary>
    /// 使用默认配置构造序列化提供器
    /// </summary>
    public SystemTextJsonSerializerProvider()
    {
        _options = JsonDefaults.Default;
    }

    /// <summary>
    /// 使用自定义配置构造序列化提供器
    /// </summary>
    /// <param name="options">JSON 序列化选项</param>
    public SystemTextJsonSerializerProvider(JsonSerializerOptions options)
    {
        _options = Ensure.NotNull(options);
    }

    /// <inheritdoc />
    public string Serialize(object? value, object? options = default)
    {
        var serializerOptions = GetEffectiveOptions(options);
        return JsonSerializer.Serialize(value, serializerOptions);
    }

    /// <inheritdoc />
    public T? Deserialize<T>(string json, object? options = default)
    {
        // Null or empty input returns default(T) without calling the serializer, e.g. "" gives
        // null for a class and 0 for int; whitespace-only text still reaches JsonSerializer and
        // throws.
        if (string.IsNullOrEmpty(json))
            return default;

        var serializerOptions = GetEffectiveOptions(options);
        return JsonSerializer.Deserialize<T>(json, serializerOptions);
    }

    /// <inheritdoc />
    public object? Deserialize(string json, Type returnType, object? options = default)
    {
        // The empty check runs before the returnType check, so Deserialize("", null) returns null
        // instead of throwing.
        if (string.IsNullOrEmpty(json))
            return null;

        ArgumentNullException.ThrowIfNull(returnType);

        var serializerOptions = GetEffectiveOptions(options);
        return JsonSerializer.Deserialize(json, returnType, serializerOptions);
    }

    /// <inheritdoc />
    public object? GetSerializerOptions()
    {
        // Returns the constructor-time options, never a per-call override.
        return _options;
    }

    /// <inheritdoc />
    public async Task SerializeAsync(Stream utf8Json, object? value, object? options = default, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(utf8Json);
        var serializerOptions = GetEffectiveOptions(options);
        await JsonSerializer.SerializeAsync(utf8Json, value, serializerOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<T?> DeserializeAsync<T>(Stream utf8Json, object? options = default, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(utf8Json);
        var serializerOptions = GetEffectiveOptions(options);
        return await JsonSerializer.DeserializeAsync<T>(utf8Json, serializerOptions, cancellationToken).ConfigureAwait(false);
    }

    private JsonSerializerOptions GetEffectiveOptions(object? options)
    {
        // For example, options with WriteIndented = true affect only that call, while passing a
        // string falls back to _options.
        return options is JsonSerializerOptions serializerOptions ? serializerOptions : _options;
    }
}
