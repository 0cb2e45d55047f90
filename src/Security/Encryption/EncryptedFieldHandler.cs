using SyleZo.Core.Exceptions;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// 加密字段处理器
/// </summary>
/// <remarks>
/// 处理带有 [Encrypted] 标记的实体字段的加密和解密。
///
/// 使用示例：
/// <code>
/// public class User {
///     [Encrypted]
///     public string? Email { get; set; }
/// }
/// </code>
/// </remarks>
public class EncryptedFieldHandler : IEncryptedFieldHandler
{
	private readonly IFieldEncryptor _encryptor;

	/// <summary>
	/// The cache is static and shared by every handler instance. It is keyed by the compile-time T,
	/// not the entity's runtime type, so marked properties that exist only on a derived type are
	/// not seen when T is a base type.
	/// </summary>
	private static readonly ConcurrentDictionary<Type, PropertyAccessor[]> AccessorCache = new();

	/// <summary>
	/// 初始化 <see cref="EncryptedFieldHandler" /> 类的新实例
	/// </summary>
	/// <param name="encryptor">字段加密器</param>
	public EncryptedFieldHandler(IFieldEncryptor encryptor)
	{
		encryptor.NotNull();
		_encryptor = encryptor;
	}

	/// <summary>
	/// 加密实体中所有标记为 [Encrypted] 的字段
	/// </summary>
	/// <typeparam name="T">实体类型</typeparam>
	/// <param name="entity">实体对象</param>
	public void EncryptEntity<T>(T entity) where T : class
	{
		if (entity is null)
			return;

		var accessors = GetOrCreateAccessors<T>();
		foreach (var accessor in accessors)
		{
			var value = accessor.Getter(entity);
			// Values that already carry the encrypted form are skipped, so calling EncryptEntity
			// twice does not encrypt twice. Null and empty values are left as they are.
			if (!string.IsNullOrEmpty(value) && !_encryptor.IsEncrypted(value))
				accessor.Setter(entity, _encryptor.Encrypt(value));
		}
	}

	/// <summary>
	/// 解密实体中所有标记为 [Encrypted] 的字段
	/// </summary>
	/// <typeparam name="T">实体类型</typeparam>
	/// <param name="entity">实体对象</param>
	public void DecryptEntity<T>(T entity) where T : class
	{
		if (entity is null)
			return;

		var accessors = GetOrCreateAccessors<T>();
		foreach (var accessor in accessors)
		{
			var value = accessor.Getter(entity);
			// Only values recognised as encrypted are decrypted, so plaintext left over from
			// before encryption passes through unchanged.
			if (!string.IsNullOrEmpty(value) && _encryptor.IsEncrypted(value))
				accessor.Setter(entity, _encryptor.Decrypt(value));
		}
	}

	/// <summary>
	/// 加密实体中所有标记为 [Encrypted] 的字段
	/// </summary>
	/// <typeparam name="T">实体类型</typeparam>
	/// <param name="entities">实体集合</param>
	public void EncryptEntities<T>(IEnumerable<T> entities) where T : class
	{
		if (entities is null)
			return;

		// Null items in the sequence are skipped by EncryptEntity.
		foreach (var entity in entities)
			this.EncryptEntity(entity);
	}

	/// <summary>
	/// 解密实体中所有标记为 [Encrypted] 的字段
	/// </summary>
	/// <typeparam name="T">实体类型</typeparam>
	/// <param name="entities">实体集合</param>
	public void DecryptEntities<T>(IEnumerable<T> entities) where T : class
	{
		if (entities is null)
			return;

		foreach (var entity in entities)
			this.DecryptEntity(entity);
	}

	/// <summary>
	/// 尝试解密实体中所有标记为 [Encrypted] 的字段
	/// </summary>
	/// <typeparam name="T">实体类型</typeparam>
	/// <param name="entity">实体对象</param>
	/// <remarks>
	/// 如果解密失败，保留原始值
	/// </remarks>
	public void TryDecryptEntity<T>(T entity) where T : class
	{
		if (entity is null)
			return;

		var accessors = GetOrCreateAccessors<T>();
		foreach (var accessor in accessors)
		{
			var value = accessor.Getter(entity);
			// TryDecrypt is used in place of Decrypt so that one bad value does not abort the
			// remaining fields.
			if (!string.IsNullOrEmpty(value) && _encryptor.IsEncrypted(value))
				accessor.Setter(entity, _encryptor.TryDecrypt(value));
		}
	}

	/// <summary>
	/// 获取或创建属性访问器
	/// </summary>
	private static PropertyAccessor[] GetOrCreateAccessors<T>() => AccessorCache.GetOrAdd(typeof(T), type =>
	{
		var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
		var accessors = new List<PropertyAccessor>(properties.Length);

		foreach (var property in properties)
		{
			// Only public instance string properties with both a getter and a setter qualify. A
			// marked property of another type, or one that is read-only, is ignored without an
			// error.
			if (property.GetCustomAttribute<EncryptedAttribute>() is not null && property.PropertyType == typeof(string) && property.CanRead && property.CanWrite)
			{
				var getter = CreateGetter(type, property);
				var setter = CreateSetter(type, property);
				accessors.Add(new PropertyAccessor(property.Name, getter, setter));
			}
		}

		// A type with no marked properties still caches an empty array, so its properties are not
		// reflected over again.
		return [.. accessors];
	});

	/// <summary>
	/// 创建属性 Getter 委托
	/// </summary>
	private static Func<object, string?> CreateGetter(Type type, PropertyInfo property)
	{
		var obj = Expression.Parameter(typeof(object), "obj");
		// The object is cast to the declared type at call time. An entity that is not assignable
		// to T throws InvalidCastException.
		var typedObj = Expression.Convert(obj, type);
		var propertyAccess = Expression.Property(typedObj, property);
		return Expression.Lambda<Func<object, string?>>(propertyAccess, obj).Compile();
	}

	/// <summary>
	/// 创建属性 Setter 委托
	/// </summary>
	private static Action<object, string?> CreateSetter(Type type, PropertyInfo property)
	{
		var obj = Expression.Parameter(typeof(object), "obj");
		var value = Expression.Parameter(typeof(string), "value");
		var typedObj = Expression.Convert(obj, type);
		var propertyAccess = Expression.Property(typedObj, property);
		var assign = Expression.Assign(propertyAccess, value);
		return Expression.Lambda<Action<object, string?>>(assign, obj, value).Compile();
	}

	/// <summary>
	/// 清除访问器缓存（主要用于测试）
	/// </summary>
	public static void ClearCache() => AccessorCache.Clear();

	/// <summary>
	/// 属性访问器
	/// </summary>
	private sealed class PropertyAccessor(string propertyName, Func<object, string?> getter, Action<object, string?> setter)
	{
		public Func<object, string?> Getter { get; } = getter;
		public Action<object, string?> Setter { get; } = setter;
		public string PropertyName { get; } = propertyName;
	}
}
