/*
 * Registers two identical JSON setups in the service collection. One goes on the HTTP JSON options
 * used by minimal API endpoints, the other on the default unnamed JsonSerializerOptions for code
 * that resolves it through the options pattern. Both use camelCase property names, omit null
 * properties when writing, escape text with the relaxed encoder and write enums as camelCase
 * strings. The lambdas run when the options are first resolved, not during this call. These
 * settings are separate from JsonDefaults and lack its case-insensitive reading,
 * number-from-string handling and Guid and date converters.
 */
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.DependencyInjection;

namespace SyleZo.Core.Serialization;

/// <summary>
/// JSON 配置扩展方法
/// </summary>
public static class JsonConfigurationExtensions
{
  /// <summary>
  /// 配置 JSON 选项
  /// </summary>
  public static IServiceCollection AddSyleZoJson(this IServiceCollection services)
  {
    // Affects Microsoft.AspNetCore.Http.Json.JsonOptions, which minimal APIs read. MVC controllers
    // use their own JsonOptions and are not changed here.
    services.ConfigureHttpJsonOptions(options =>
                                      {
                                        // 配置序列化选项
                                        options.SerializerOptions.PropertyNamingPolicy =
                                        System.Text.Json.JsonNamingPolicy.CamelCase;
                                        // WhenWritingNull drops null properties from output but
                                        // still reads them when present in input.
                                        options.SerializerOptions.DefaultIgnoreCondition =
                                        System
                                        .Text
                                        .Json
                                        .Serialization
                                        .JsonIgnoreCondition
                                        .WhenWritingNull;
                                        // The relaxed encoder writes non-ASCII and HTML-sensitive
                                        // characters as they are rather than as escape sequences.
                                        options.SerializerOptions.Encoder =
                                        System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping;

                                        // 添加转换器
                                        options.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.
                                                                                 JsonStringEnumConverter(System
                                                                                  .Text.Json.JsonNamingPolicy.
                                                                                  CamelCase,
                                                                                  true));
                                      });

    // 同时配置 .NET 10 的全局 JSON 序列化选项
    services.Configure<System.Text.Json.JsonSerializerOptions>(options =>
                                                                {
                                                                  options.PropertyNamingPolicy =
                                                                  System.Text.Json.JsonNamingPolicy.CamelCase;
                                                                  options.DefaultIgnoreCondition =
                                                                  System
                                                                  .Text
                                                                  .Json
                                                                  .Serialization
                                                                  .JsonIgnoreCondition
                                                                  .WhenWritingNull;
                                                                  options.Encoder =
                                                                  System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
                                                                  // The true argument still accepts integer enum
                                                                  // values when reading. Named values are written as
                                                                  // camelCase strings.
                                                                  options.Converters.Add(new System.Text.Json.
                                                                                         Serialization.
                                                                                         JsonStringEnumConverter(System
                                                                                          .Text.Json.JsonNamingPolicy.
                                                                                          CamelCase,
                                                                                          true));
                                                                });

    // Returns the same collection so calls can be chained.
    return services;
  }
}
