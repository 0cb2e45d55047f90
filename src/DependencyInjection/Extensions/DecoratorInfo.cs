using SyleZo.Core.DependencyInjection.Attributes;

namespace SyleZo.Core.DependencyInjection.Extensions;

/// <summary>
/// 装饰器信息传输对象。
/// </summary>
internal record DecoratorInfo(Type Type, DecoratorAttribute Attr);
