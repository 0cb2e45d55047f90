namespace SyleZo.Core.DependencyInjection;

/// <summary>
/// 类型扫描结果
/// </summary>
internal record ScanResult(
    List<Type> NormalTypes,   // 普通类型
    List<Type> GenericTypes,  // 泛型类型
    List<Type> DecoratorTypes // 装饰器类型
);
