/*
 * Provides read-only queries over an IServiceCollection that match descriptors by ServiceType,
 * including keyed ones. Lookups that return a single descriptor take the last match, the same
 * registration the default container resolves for a single service. All of them reject a null
 * collection or type.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SyleZo.Core.DependencyInjection.Extensions;

public static class ServiceCollectionExtensions
{
    public static bool IsRegistered(this IServiceCollection services, Type serviceType)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(serviceType);

        return services.Any(d => d.ServiceType == serviceType);
    }

    public static bool IsNamedServiceRegistered(this IServiceCollection services, Type serviceType, string key)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(serviceType);

        // The key is compared through ToString, so an int key 1 matches "1". A null key matches
        // descriptors registered without a key.
        return services.Any(d => d.ServiceType == serviceType && d.ServiceKey?.ToString() == key);
    }

    public static ServiceLifetime? GetServiceLifetime(this IServiceCollection services, Type serviceType)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(serviceType);

        // Returns null when the type is not registered at all.
        var descriptor = services.LastOrDefault(d => d.ServiceType == serviceType);
        return descriptor?.Lifetime;
    }

    public static ServiceDescriptor? GetServiceDescriptor(this IServiceCollection services, Type serviceType)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(serviceType);

        return services.LastOrDefault(d => d.ServiceType == serviceType);
    }

    public static IEnumerable<ServiceDescriptor> GetServiceDescriptors(this IServiceCollection services, Type serviceType)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(serviceType);

        // Where is lazy, so the filter runs when the result is enumerated and reflects descriptors
        // added after this call.
        return services.Where(d => d.ServiceType == serviceType);
    }

    public static IReadOnlyList<Type> GetRegisteredServiceTypes(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Each type appears once even if it has several registrations.
        return services.Select(d => d.ServiceType).Distinct().ToList();
    }

    public static IReadOnlyList<Type> GetServiceTypesByLifetime(this IServiceCollection services, ServiceLifetime lifetime)
    {
        ArgumentNullException.ThrowIfNull(services);

        // A type registered with several lifetimes appears in each matching lifetime's list.
        return services.Where(d => d.Lifetime == lifetime).Select(d => d.ServiceType).Distinct().ToList();
    }

    public static Type? GetImplementationType(this IServiceCollection services, Type serviceType)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(serviceType);

        var descriptor = services.LastOrDefault(d => d.ServiceType == serviceType);

        // This is null for factory or instance registrations, even when the type is registered.
        return descriptor?.ImplementationType;
    }

    public static int CountServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Counts descriptors, not distinct service types.
        return services.Count;
    }

    public static int CountServices(this IServiceCollection services, Type serviceType)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(serviceType);

        return services.Count(d => d.ServiceType == serviceType);
    }
}
