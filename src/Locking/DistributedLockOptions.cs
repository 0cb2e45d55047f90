/*
 * Distributed lock settings under section name "DistributedLock": off by default, with a 30,000 ms
 * default timeout.
 */
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Locking;

public class DistributedLockOptions : IConfigurableOptions<DistributedLockOptions>
{
    public const string SectionName = "DistributedLock";

    public bool Enabled { get; set; } = false;

    public int DefaultTimeoutMs { get; set; } = 30_000;
}
