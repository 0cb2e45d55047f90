using Microsoft.Extensions.Configuration;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Configuration;

/// <summary>
/// 配置加密扩展方法，用于查找和解密加密的配置值。
/// </summary>
public static class ConfigurationEncryptionExtensions
{
    /// <summary>
    /// 加密值的默认前缀。
    /// </summary>
    public const string DefaultEncryptedPrefix = "ENC:";

    /// <summary>
    /// 加密前缀的缓存锁对象。
    /// </summary>
    private static readonly object _prefixCacheLock = new();

    /// <summary>
    /// 加密前缀的线程安全缓存。
    /// </summary>
    private static volatile string? _cachedEncryptedPrefix;

    /// <summary>
    /// 获取配置支持的加密前缀（支持运行时配置）。
    /// </summary>
    /// <param name="configuration">用于获取运行时配置的 <see cref="IConfiguration"/>（可选）。</param>
    /// <param name="useCache">是否使用缓存（默认 <see langword="true"/>）。设为 <see langword="false"/> 可在测试场景或需要每次读取最新配置时避免使用缓存。</param>
    /// <returns>加密值前缀。</returns>
    public static string GetEncryptedPrefix(IConfiguration? configuration = null, bool useCache = true)
    {
        // 如果不使用缓存或未提供配置，则直接读取最新配置
        if (!useCache || configuration is null)
        {
            // Without a configuration, or with the cache turned off, the key is read fresh each
            // call and nothing is written to the cache. A missing or empty key falls back to
            // "ENC:".
            var runtimePrefix = configuration?["Configuration:EncryptedPrefix"];
            return !string.IsNullOrEmpty(runtimePrefix) ? runtimePrefix : DefaultEncryptedPrefix;
        }

        // 使用缓存时，先读取本地快照以减少并发读写竞态
        var cached = _cachedEncryptedPrefix;
        // Fast path that takes no lock. The field is volatile, so a value published under the lock
        // is seen here fully.
        if (cached is not null)
        {
            return cached;
        }

        lock (_prefixCacheLock)
        {
            // Second check under the lock. Another thread may have filled the cache between the
            // first check and taking the lock.
            cached = _cachedEncryptedPrefix;
            if (cached is not null)
            {
                return cached;
            }

            // The first
            // configuration to reach this point decides the prefix for every later cached caller
            // until the cache is cleared.
            var runtimePrefix = configuration["Configuration:EncryptedPrefix"];
            var result = !string.IsNullOrEmpty(runtimePrefix) ? runtimePrefix : DefaultEncryptedPrefix;
            _cachedEncryptedPrefix = result;
            return _cachedEncryptedPrefix;
        }
    }

    /// <summary>
    /// 清除加密前缀的缓存（用于测试或需重新加载配置场景）。
    /// </summary>
    public static void ClearEncryptedPrefixCache()
    {
        // This takes the same lock as the fill path, so a clear cannot interleave with a fill half
        // way through.
        lock (_prefixCacheLock)
        {
            _cachedEncryptedPrefix = null;
        }
    }

    /// <summary>
    /// 从配置中查找并解密值。
    /// </summary>
    /// <param name="configuration">源配置。</param>
    /// <param name="key">配置键。</param>
    /// <param name="encryptor">用于解密的加密器。</param>
    /// <param name="prefix">加密值的前缀（可选，默认为 <see cref="DefaultEncryptedPrefix"/>）。</param>
    /// <returns>解密后的值。</returns>
    public static string? DecryptValue(
        this IConfiguration configuration,
        string key,
        IConfigurationEncryptor encryptor,
        string? prefix = null)
    {
        Throw.IfNull(configuration, nameof(configuration));
        Throw.IfNull(encryptor, nameof(encryptor));

        var value = configuration[key];

        // Null and empty values are passed through unchanged, and the encryptor is never called
        // for them.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Without an explicit prefix the runtime-configured one applies, as in DecryptSection.
        var encryptedPrefix = prefix ?? GetEncryptedPrefix(configuration);

        // The prefix match ignores case, so "enc:abc" is decrypted as well.
        if (!value.StartsWith(encryptedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        // For example, "ENC:abc" passes "abc" to the encryptor.
        var encryptedValue = value[encryptedPrefix.Length..];
        return encryptor.Decrypt(encryptedValue);
    }

    /// <summary>
    /// 从配置中查找并解密指定部分的所有值。
    /// </summary>
    /// <param name="configuration">源配置。</param>
    /// <param name="sectionName">部分名称。</param>
    /// <param name="encryptor">用于解密的加密器。</param>
    /// <param name="keysToDecrypt">需要解密的键名列表（空表示解密部分下所有值）。</param>
    /// <returns>解密后的字典。</returns>
    public static Dictionary<string, string?> DecryptSection(
        this IConfiguration configuration,
        string sectionName,
        IConfigurationEncryptor encryptor,
        params string[] keysToDecrypt)
    {
        // This overload always resolves the prefix through the cache.
        return DecryptSection(configuration, sectionName, encryptor, prefix: null, useCacheForPrefix: true, keysToDecrypt);
    }

    /// <summary>
    /// 从配置中查找并解密指定部分的所有值（支持指定前缀与是否使用前缀缓存）。
    /// </summary>
    /// <param name="configuration">源配置。</param>
    /// <param name="sectionName">部分名称。</param>
    /// <param name="encryptor">用于解密的加密器。</param>
    /// <param name="prefix">加密值的前缀（可选）。</param>
    /// <param name="useCacheForPrefix">是否使用前缀缓存（默认 <see langword="true"/>）。</param>
    /// <param name="keysToDecrypt">需要解密的键名列表（空表示解密部分下所有值）。</param>
    /// <returns>解密后的字典。</returns>
    public static Dictionary<string, string?> DecryptSection(
        this IConfiguration configuration,
        string sectionName,
        IConfigurationEncryptor encryptor,
        string? prefix,
        bool useCacheForPrefix = true,
        params string[] keysToDecrypt)
    {
        Throw.IfNull(configuration, nameof(configuration));

        var result = new Dictionary<string, string?>();
        var section = configuration.GetSection(sectionName);

        // A missing section yields an empty dictionary, not null.
        if (!section.Exists())
        {
            return result;
        }

        // An explicit prefix wins. Otherwise the prefix comes from the runtime setting, or from
        // the cache when useCacheForPrefix is true.
        var encryptedPrefix = prefix ?? GetEncryptedPrefix(configuration, useCacheForPrefix);

        foreach (var child in section.GetChildren())
        {
            // A null or empty key list means every child is a candidate. Key matching ignores
            // case.
            var shouldDecrypt = keysToDecrypt is null || keysToDecrypt.Length == 0 || keysToDecrypt.Contains(child.Key, StringComparer.OrdinalIgnoreCase);

            if (shouldDecrypt && !string.IsNullOrEmpty(child.Value))
            {
                // Values without the prefix are copied as they are. The prefix comparison ignores
                // case.
                result[child.Key] = child.Value.StartsWith(encryptedPrefix, StringComparison.OrdinalIgnoreCase)
                    ? encryptor.Decrypt(child.Value[encryptedPrefix.Length..])
                    : child.Value;
            }
            else
            {
                // Children that are skipped, or empty, keep their raw value. For child sections
                // that raw value is null.
                result[child.Key] = child.Value;
            }
        }

        return result;
    }

    /// <summary>
    /// 创建一个配置解密提供程序。
    /// </summary>
    /// <param name="configuration">源配置。</param>
    /// <param name="encryptor">加密器。</param>
    /// <returns>解密提供程序实例。</returns>
    public static IConfigurationDecryptionProvider CreateDecryptionProvider(
        this IConfiguration configuration,
        IConfigurationEncryptor encryptor)
    {
        return new ConfigurationDecryptionProvider(configuration, encryptor);
    }
}

/// <summary>
/// 配置解密提供程序的具体实现。
/// </summary>
internal class ConfigurationDecryptionProvider : IConfigurationDecryptionProvider
{
    private readonly IConfiguration _configuration;
    private readonly IConfigurationEncryptor _encryptor;

    /// <summary>
    /// 初始化 <see cref="ConfigurationDecryptionProvider"/> 的新实例。
    /// </summary>
    /// <param name="configuration">配置源。</param>
    /// <param name="encryptor">加密器。</param>
    public ConfigurationDecryptionProvider(IConfiguration configuration, IConfigurationEncryptor encryptor)
    {
        // Both dependencies are required. The constructor fails fast instead of failing on the
        // first lookup.
        _configuration = Ensure.NotNull(configuration, nameof(configuration));
        _encryptor = Ensure.NotNull(encryptor, nameof(encryptor));
    }

    /// <summary>
    /// 解密指定键的配置值。
    /// </summary>
    /// <param name="key">配置键。</param>
    /// <returns>解密后的值，如果值不存在则返回 <see langword="null"/>。</returns>
    public string? GetDecryptedValue(string key)
    {
        return _configuration.DecryptValue(key, _encryptor);
    }

    /// <summary>
    /// 解密指定键的配置值，支持默认值（当键不存在或解密后为空时返回）。
    /// </summary>
    /// <param name="key">配置键。</param>
    /// <param name="defaultValue">当配置不存在或解密后为空时返回的默认值。</param>
    /// <returns>解密后的值或 <paramref name="defaultValue"/>。</returns>
    public string? GetDecryptedValue(string key, string? defaultValue)
    {
        var value = GetDecryptedValue(key);
        // Both a null and an empty decrypted value fall back to defaultValue.
        return !string.IsNullOrEmpty(value) ? value : defaultValue;
    }
}
