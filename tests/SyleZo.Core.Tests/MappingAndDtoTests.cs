/*
 * Covers the object mapper and the DTO helpers. User and UserDto differ in one member name and
 * share Password, which mapping rules ignore. Order and OrderDto are mapped at run time through
 * the configurator, whose changes are versioned and raised as events. Throwing makes a getter fail
 * during mapping, and the two ICustomValidator types give one failing rule and one crashing rule
 * for the validator registry. The remaining test checks paging arithmetic, tree building, batch
 * rates and progress values.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SyleZo.Core.Dtos;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Mapping;
using Xunit;

namespace SyleZo.Core.Tests;

public class User
{
    public string UserName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

public class UserDto
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

public class Order
{
    public int Total { get; set; }
    public int Tax { get; set; }
}

public class OrderDto
{
    public int Amount { get; set; }
}

/// <summary>
/// Reading Amount always throws, so any attempt to map from this type fails inside a getter.
/// </summary>
public class Throwing
{
    public int Amount => throw new InvalidOperationException("unreadable");
}

public class NameRequired : ICustomValidator<UserDto>
{
    public string Name => "NameRequired";
    public int Order => 1;

    public Task<CustomValidationResult> ValidateAsync(UserDto instance, ValidationContext context) =>
        Task.FromResult(string.IsNullOrEmpty(instance.Name)
            ? CustomValidationResult.Fail("required", "Name", Name)
            : CustomValidationResult.Success());
}

/// <summary>
/// Ordered after NameRequired, and ValidateAsync throws instead of returning a result, so it tests
/// how the registry handles a validator that crashes.
/// </summary>
public class Broken : ICustomValidator<UserDto>
{
    public string Name => "Broken";
    public int Order => 2;

    public Task<CustomValidationResult> ValidateAsync(UserDto instance, ValidationContext context) =>
        throw new InvalidOperationException("validator crashed");
}

public class MappingAndDtoTests
{
    /// <summary>
    /// Builds a provider with the given configuration, or an empty one. UserName maps to Name,
    /// Password is skipped, and ReverseMap also sets up the UserDto-to-User direction.
    /// </summary>
    private static ServiceProvider Mapper(IConfiguration? configuration = null) =>
        new ServiceCollection()
            .AddSingleton(configuration ?? new ConfigurationBuilder().Build())
            .AddSyleZoObjectMapper(configureMappings: m => m.AddMapping<User, UserDto>(c => c
                .ForMember(u => u.UserName, d => d.Name)
                .Ignore(d => d.Password)
                .ReverseMap()))
            .BuildServiceProvider();

    [Fact]
    public async Task M1_ObjectMapperWithMemberRules()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Mapping:MaxRecursionDepth"] = "4",
            // An entry the section cannot bind to types is reported, not a crash of the mapper
            ["Mapping:ValidateMappings"] = "true",
            ["Mapping:MappingsToValidate:0:SourceTypeName"] = "User"
        }).Build();
        using var provider = Mapper(configuration);
        var mapper = provider.GetRequiredService<IObjectMapper>();
        Assert.Equal(4, provider.GetRequiredService<IOptions<MappingOptions>>().Value.MaxRecursionDepth);

        var user = new User { UserName = "alice", Email = "a@x", Password = "secret" };
        var dto = mapper.Map<User, UserDto>(user);
        // Password stays at its empty initializer because the rule ignores it; Email matches by
        // name.
        Assert.Equal(("alice", "a@x", ""), (dto.Name, dto.Email, dto.Password));
        Assert.Equal("alice", mapper.Map<UserDto, User>(dto).UserName);
        Assert.Equal("alice", user.MapTo<UserDto>().Name);
        Assert.True(mapper.TryMap<User, UserDto>(user, out var tried));
        Assert.Equal("alice", tried!.Name);
        // ProjectTo applies the same member rule to an IQueryable, so Name is filled from
        // UserName.
        Assert.Equal(["alice"], new[] { user }.AsQueryable().ProjectTo<User, UserDto>().Select(d => d.Name).ToArray());

        Assert.Throws<MappingException>(() => mapper.Map<Throwing, OrderDto>(new Throwing()));

        // In a host, the extensions use the configured mapper once it starts, though nothing resolved it
        ObjectMapperExtensions.ResetMapper();
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddSyleZoObjectMapper(configureMappings: m => m.AddMapping<User, UserDto>(c => c.ForMember(u => u.UserName, d => d.Name)));
        using var host = builder.Build();
        await host.StartAsync();
        Assert.Equal("alice", user.MapTo<UserDto>().Name);
        await host.StopAsync();
    }

    [Fact]
    public void M2_MappingsChangeAtRunTime()
    {
        using var provider = Mapper();
        var configurator = provider.GetRequiredService<IMappingConfigurator>();
        var mapper = provider.GetRequiredService<IObjectMapper>();
        var changes = new List<MappingConfigChangeType>();
        configurator.ConfigurationChanged += (_, e) => changes.Add(e.Change.ChangeType);
        var order = new Order { Total = 100, Tax = 7 };

        configurator.AddMapping<Order, OrderDto>(c => c.ForMember(o => o.Total, d => d.Amount));
        Assert.True(configurator.HasMapping<Order, OrderDto>());
        // The rule sends Total into Amount, so 100 comes out.
        Assert.Equal(100, mapper.Map<Order, OrderDto>(order).Amount);

        configurator.UpdateMapping<Order, OrderDto>(c => c.ForMember(o => o.Tax, d => d.Amount));
        // Updating replaces the rule, so Amount now takes Tax and gives 7.
        Assert.Equal(7, mapper.Map<Order, OrderDto>(order).Amount);
        Assert.Contains((typeof(Order), typeof(OrderDto)), configurator.GetRegisteredMappings());

        Assert.True(configurator.RemoveMapping<Order, OrderDto>());
        Assert.False(configurator.HasMapping<Order, OrderDto>());
        // After removal the pair is still mappable. No source property is named Amount, so it
        // keeps its default of 0.
        Assert.Equal(0, mapper.Map<Order, OrderDto>(order).Amount);

        configurator.AddMapping(typeof(Order), typeof(OrderDto), new Dictionary<string, string> { ["Total"] = "Amount" });
        // The dictionary overload names members as strings, with source "Total" going to target
        // "Amount".
        Assert.Equal(100, mapper.Map<Order, OrderDto>(order).Amount);

        configurator.Reset();
        Assert.Empty(configurator.GetRegisteredMappings());
        // Reset also clears the User-to-UserDto rule set at startup, yet Email is still copied
        // because the names match.
        Assert.Equal("a@x", mapper.Map<User, UserDto>(new User { Email = "a@x" }).Email);

        Assert.Equal([MappingConfigChangeType.Added, MappingConfigChangeType.Updated, MappingConfigChangeType.Removed, MappingConfigChangeType.Added, MappingConfigChangeType.Reset], changes);
        Assert.Equal(5, configurator.CurrentVersion);
        // Each change raises the version: Added 1, Updated 2, Removed 3, Added 4, Reset 5. Asking
        // for changes since 3 returns the two at versions 4 and 5.
        Assert.Equal(2, configurator.GetChangesSince(3).Count);
    }

    [Fact]
    public void T1_PagingTreesBatchesAndProgress()
    {
        var input = new PagedInput { PageIndex = 3, PageSize = 5000 };
        // A page size of 5000 is capped at 1000, and with 1-based pages Skip is (3 - 1) × 1000 =
        // 2000.
        Assert.Equal((1000, 2000), (input.PageSize, input.Skip));
        var page = PagedOutput<int>.Create([1, 2], 5, 2, 2);
        // Five items in pages of two give ceil(5 / 2) = 3 pages, so the middle page has both a
        // previous and a next page.
        Assert.Equal((3, true, true), (page.TotalPages, page.HasPreviousPage, page.HasNextPage));

        var week = PagedTimeRangeInput.LastDays(7);
        Assert.Equal(DateTime.Today.AddDays(-6), week.StartTime);
        // The range begins six days before today and ends one tick before seven days later, which
        // is the last tick of today.
        Assert.Equal(TimeSpan.FromDays(7) - TimeSpan.FromTicks(1), week.EndTime - week.StartTime);
        Assert.Equal(DateTime.Today, PagedTimeRangeInput.Today().StartTime);

        var root = Guid.NewGuid();
        var child = Guid.NewGuid();
        var tree = TreeOutput<Guid>.FromList([
            new TreeItem<Guid> { Id = root, Name = "root" },
            new TreeItem<Guid> { Id = child, Name = "child", ParentId = root }]);
        Assert.Equal(child, tree.Single().Children.Single().Id);
        // A repeated Id is rejected here, and in the next case two items that are each other's
        // parent form a cycle, which is also rejected.
        Assert.Throws<InvalidOperationException>(() => TreeOutput<Guid>.FromList([
            new TreeItem<Guid> { Id = root, Name = "a" },
            new TreeItem<Guid> { Id = root, Name = "b" }]));
        Assert.Throws<InvalidOperationException>(() => TreeOutput<Guid>.FromList([
            new TreeItem<Guid> { Id = root, Name = "a", ParentId = child },
            new TreeItem<Guid> { Id = child, Name = "b", ParentId = root }]));

        // Three successes and one failure give 3 / 4 = 75 percent.
        Assert.Equal(75, BatchResultOutput.Create(3, 1).SuccessRate);
        // An empty progress counts as neither started nor completed.
        Assert.False(ProgressInfo.Empty().IsCompleted);
        Assert.False(ProgressInfo.Empty().IsStarted);
        Assert.True(ProgressInfo.Create(10, 10).IsCompleted);
        Assert.Equal(50, ProgressInfo.Create(5, 10).Percentage);
    }

    [Fact]
    public async Task T2_CustomValidatorRegistry()
    {
        var registry = new CustomValidatorRegistry();
        registry.Register(new NameRequired());
        registry.Register(new Broken());

        var result = await registry.ValidateAsync(new UserDto());
        Assert.False(result.IsValid);
        // Each error prints as "Member: message".
        Assert.Equal("Name: required", result.AllErrors[0].ToString());
        // The exception from Broken does not escape ValidateAsync. It becomes an error in Broken's
        // own result, carrying the exception message.
        Assert.Contains(result.Results, r => r.ValidatorName == "Broken" && r.Errors.Single().Message.Contains("validator crashed"));

        var error = await Assert.ThrowsAsync<ValidationException>(() => registry.ValidateAndThrowAsync(new UserDto()));
        Assert.Contains("required", error.Message);
    }
}
