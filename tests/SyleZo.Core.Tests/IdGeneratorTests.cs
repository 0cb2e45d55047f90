/*
 * Checks the two id generators. Snowflake ids must rise from call to call and stay unique when
 * eight threads draw them at once. The worker id must be fixed once ids exist. Short ids must be
 * lowercase hex strings of the requested length.
 */
using System.Collections.Concurrent;
using SyleZo.Core.IdGenerator;
using Xunit;

namespace SyleZo.Core.Tests;

public class IdGeneratorTests
{
    [Fact]
    public void SnowflakeIds_IncreaseAndStayUniqueAcrossThreads_AndWorkerIdIsLockedAfterFirstId()
    {
        var first = SnowflakeId.NextId();
        var second = SnowflakeId.NextId();
        Assert.True(second > first);

        // 8 x 400 stays under the 4096 ids one tick allows, since the default strategy throws on overflow
        var ids = new ConcurrentBag<long>();
        Parallel.For(0, 8, _ =>
        {
            for (var i = 0; i < 400; i++) ids.Add(SnowflakeId.NextId());
        });
        Assert.Equal(ids.Count, ids.Distinct().Count());
        Assert.All(ids, id => Assert.True(id > second));

        // By now ids have been issued, so changing the worker id is refused. A worker id of 1024
        // is rejected as out of range.
        Assert.Throws<InvalidOperationException>(() => SnowflakeId.ConfigureWorkerId(1));
        Assert.Throws<ArgumentOutOfRangeException>(() => SnowflakeId.ConfigureWorkerId(1024));
    }

    [Fact]
    public void NewShortId_HasRequestedHexDigits()
    {
        var id = IdHelper.NewShortId(8);
        Assert.Matches("^[0-9a-f]{8}$", id);
        Assert.True(SyleZo.Core.IdGenerator.IdGen.NextId() >= 0);
    }
}
