namespace SyleZo.Core.DependencyInjection.Interfaces;

/// <summary>
/// 依赖注入标记接口：实现它的类由 AddSyleZoDependencies 扫描注册，它本身不作为服务类型注册
/// </summary>
public interface IPrivateDependency;

/// <summary>
/// 单例生命周期标记
/// </summary>
public interface ISingleton : IPrivateDependency;

/// <summary>
/// 作用域生命周期标记
/// </summary>
public interface IScoped : IPrivateDependency;

/// <summary>
/// 瞬时生命周期标记
/// </summary>
public interface ITransient : IPrivateDependency;
