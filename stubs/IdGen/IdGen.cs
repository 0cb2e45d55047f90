// Stand-in for the NuGet package IdGen (not served here): only the members SyleZo.Core's
// SnowflakeId calls, written from those callers.
namespace IdGen;

/// <summary>
/// 溢出策略：同一时间片内序列号用尽时的处理方式
/// </summary>
public enum SequenceOverflowStrategy
{
    Throw,
    SpinWait
}

/// <summary>
/// 时间源：返回自纪元起经过的时间片数
/// </summary>
public interface ITimeSource
{
    DateTimeOffset Epoch { get; }

    TimeSpan TickDuration { get; }

    long GetTicks();
}

/// <summary>
/// 默认时间源：系统时钟，毫秒时间片
/// </summary>
public sealed class DefaultTimeSource(DateTimeOffset epoch) : ITimeSource
{
    public DateTimeOffset Epoch { get; } = epoch;

    public TimeSpan TickDuration => TimeSpan.FromMilliseconds(1);

    /// <summary>
    /// Wall-clock ticks here, so setting the clock back shows as backward ticks; IdGen's own
    /// default source runs on a Stopwatch.
    /// </summary>
    public long GetTicks() => (long)(DateTimeOffset.UtcNow - Epoch).TotalMilliseconds;
}

/// <summary>
/// ID 位结构：时间戳位 + 生成器位 + 序列号位 = 63
/// </summary>
public sealed class IdStructure
{
    public IdStructure(byte timestampBits, byte generatorIdBits, byte sequenceBits)
    {
        if (timestampBits + generatorIdBits + sequenceBits != 63)
        {
            throw new InvalidOperationException("Number of bits used to generate Id's is not equal to 63");
        }

        TimestampBits = timestampBits;
        GeneratorIdBits = generatorIdBits;
        SequenceBits = sequenceBits;
    }

    public byte TimestampBits { get; }

    public byte GeneratorIdBits { get; }

    public byte SequenceBits { get; }

    public static IdStructure Default { get; } = new(41, 10, 12);
}

/// <summary>
/// 生成器选项
/// </summary>
public sealed class IdGeneratorOptions(
    IdStructure? idStructure = null,
    ITimeSource? timeSource = null,
    SequenceOverflowStrategy sequenceOverflowStrategy = SequenceOverflowStrategy.Throw)
{
    public IdStructure IdStructure { get; } = idStructure ?? IdStructure.Default;

    public ITimeSource TimeSource { get; } = timeSource ?? new DefaultTimeSource(new DateTimeOffset(2015, 1, 1, 0, 0, 0, TimeSpan.Zero));

    public SequenceOverflowStrategy SequenceOverflowStrategy { get; } = sequenceOverflowStrategy;
}

/// <summary>
/// 雪花 ID 生成器（线程安全）
/// </summary>
public sealed class IdGenerator
{
    private readonly object _lock = new();
    private readonly IdGeneratorOptions _options;
    private readonly long _generatorId;
    private long _lastTick = -1;
    private long _sequence;

    public IdGenerator(int generatorId)
        : this(generatorId, new IdGeneratorOptions())
    {
    }

    public IdGenerator(int generatorId, IdGeneratorOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        if (generatorId < 0 || generatorId >= 1L << options.IdStructure.GeneratorIdBits)
        {
            throw new ArgumentOutOfRangeException(nameof(generatorId));
        }

        _generatorId = generatorId;
    }

    public long CreateId()
    {
        var s = _options.IdStructure;
        var maxSequence = (1L << s.SequenceBits) - 1;
        lock (_lock)
        {
            var tick = _options.TimeSource.GetTicks();
            if (tick < 0 || tick >= 1L << s.TimestampBits)
            {
                throw new InvalidOperationException("Timestamp out of range of the id structure");
            }

            if (tick < _lastTick)
            {
                // This stub throws InvalidOperationException; IdGen throws
                // InvalidSystemClockException here and SequenceOverflowException on overflow.
                throw new InvalidOperationException($"Clock moved backwards; refusing to generate id for {_lastTick - tick} ticks");
            }

            if (tick == _lastTick)
            {
                if (_sequence >= maxSequence)
                {
                    if (_options.SequenceOverflowStrategy == SequenceOverflowStrategy.Throw)
                    {
                        throw new InvalidOperationException("Sequence overflow");
                    }

                    while ((tick = _options.TimeSource.GetTicks()) <= _lastTick)
                    {
                        Thread.SpinWait(100);
                    }

                    _sequence = 0;
                }
                else
                {
                    _sequence++;
                }
            }
            else
            {
                _sequence = 0;
            }

            _lastTick = tick;
            return (tick << (s.GeneratorIdBits + s.SequenceBits)) | (_generatorId << s.SequenceBits) | _sequence;
        }
    }
}
