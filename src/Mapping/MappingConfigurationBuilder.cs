/*
 * Registers source-to-destination mappings on a shared Mapster TypeAdapterConfig, optionally with
 * a reverse mapping. Each call returns the builder itself so calls can be chained. Both typed
 * overloads end in the callback overload, and AddDynamicMapping reaches it by reflection for types
 * known only at run time.
 */
using System;
using System.Linq;
using Mapster;

namespace SyleZo.Core.Mapping;

public class MappingConfigurationBuilder
{
    private readonly TypeAdapterConfig _config;

    public MappingConfigurationBuilder(TypeAdapterConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    public MappingConfigurationBuilder AddMapping<TSource, TDestination>(Action<MappingConfiguration<TSource, TDestination>>? configure = null)
    {
        var mappingConfig = new MappingConfiguration<TSource, TDestination>();
        configure?.Invoke(mappingConfig);

        // ForType returns the settings for this type pair, so repeated calls for the same pair add
        // to one configuration.
        var typeConfig = _config.ForType<TSource, TDestination>();

        foreach (var mapping in mappingConfig.PropertyMappings)
        {
            typeConfig.Map(mapping.Value, mapping.Key);
        }

        foreach (var ignoredProp in mappingConfig.IgnoredProperties)
        {
            typeConfig.Ignore(ignoredProp);
        }

        if (mappingConfig.HasReverseMap)
        {
            // The reverse mapping reuses each pair with its two names swapped in the Map call, and
            // ignores the same member names on the TSource side.
            var reverseTypeConfig = _config.ForType<TDestination, TSource>();
            foreach (var mapping in mappingConfig.PropertyMappings)
            {
                reverseTypeConfig.Map(mapping.Key, mapping.Value);
            }
            foreach (var ignoredProp in mappingConfig.IgnoredProperties)
            {
                reverseTypeConfig.Ignore(ignoredProp);
            }
        }

        return this;
    }

    public MappingConfigurationBuilder AddMapping<TSource, TDestination>(MappingConfiguration<TSource, TDestination> configuration)
    {
        // Copies the prepared configuration into a fresh one through its fluent calls, after which
        // the callback overload applies it.
        return AddMapping<TSource, TDestination>(c => {
            foreach (var prop in configuration.PropertyMappings)
            {
                c.ForMember(prop.Key, prop.Value);
            }
            foreach (var ignored in configuration.IgnoredProperties)
            {
                c.Ignore(ignored);
            }
            if (configuration.HasReverseMap)
            {
                c.ReverseMap();
            }
        });
    }

    public MappingConfigurationBuilder AddDynamicMapping(Type sourceType, Type destType)
    {
        // Picks the AddMapping overload whose first parameter is an Action<>, which is the
        // callback overload rather than the one taking a configuration object, then closes it over
        // the two runtime types. Invoking it with null gives the pair Mapster defaults, the same
        // as calling AddMapping<TSource, TDestination>() with no callback.
        var genericMethod = typeof(MappingConfigurationBuilder)
            .GetMethods()
            .First(m => m.Name == nameof(AddMapping)
                && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(Action<>))
            .MakeGenericMethod(sourceType, destType);

        genericMethod.Invoke(this, [null]);

        return this;
    }
}
