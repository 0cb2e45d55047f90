using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// 加密异常
/// </summary>
/// <remarks>
/// 当加密或解密操作失败时抛出此异常。
/// </remarks>
public class EncryptionException : BusinessException
{
	/// <summary>
	/// 初始化 <see cref="EncryptionException" /> 类的新实例
	/// </summary>
	/// <param name="message">异常消息</param>
	public EncryptionException(string message) : base(message)
	{
		// Every constructor sets 500, so encryption failures are always reported as server errors,
		// whatever the error code.
		StatusCode = 500;
	}

	/// <summary>
	/// 初始化 <see cref="EncryptionException" /> 类的新实例
	/// </summary>
	/// <param name="message">异常消息</param>
	/// <param name="innerException">内部异常</param>
	public EncryptionException(string message, Exception innerException) : base(message, innerException)
	{
		StatusCode = 500;
	}

	/// <summary>
	/// 初始化 <see cref="EncryptionException" /> 类的新实例
	/// </summary>
	/// <param name="errorCode">错误码</param>
	/// <param name="message">异常消息</param>
	public EncryptionException(int errorCode, string message) : base(errorCode, message)
	{
		StatusCode = 500;
	}

	/// <summary>
	/// 初始化 <see cref="EncryptionException" /> 类的新实例
	/// </summary>
	/// <param name="errorCode">错误码</param>
	/// <param name="message">异常消息</param>
	/// <param name="innerException">内部异常</param>
	public EncryptionException(int errorCode, string message, Exception innerException) : base(errorCode, message, innerException)
	{
		StatusCode = 500;
	}
}
