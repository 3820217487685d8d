/*
 * Defines the enumerations and value types that describe how a queue stores, hands out and paces
 * its messages, and how a consumer answers a message. CMqConsumeResult can only be built through
 * its static factories, because its properties have private init, so Defer is the one way to
 * attach a duration. CMqQueueConfiguration starts every setting at a default, and Copy gives a
 * copy whose dead-letter settings are separate from the original's.
 */
namespace NTDLS.CatMQ.Shared;

public enum CMqPersistenceScheme { Ephemeral, Persistent }

public enum CMqConsumptionScheme { AllConsumers, FirstConsumer }

public enum CMqDeliveryScheme { Random, Balanced }

public enum CMqLeaseStatus { Success, NotFound, Expired }

public enum CMqConsumptionDisposition { Consumed, NotInterested, NotConsumed, Defer, DeadLetter, Drop }

/// <summary>
/// A consumer's verdict on a message it was given.
/// </summary>
public class CMqConsumeResult
{
    public CMqConsumptionDisposition Disposition { get; private init; }
    /// <summary>
    /// Zero unless the result came from Defer, since every other factory leaves it at its default.
    /// </summary>
    public TimeSpan DeferDuration { get; private init; }

    public static CMqConsumeResult Consumed() => new() { Disposition = CMqConsumptionDisposition.Consumed };
    public static CMqConsumeResult NotInterested() => new() { Disposition = CMqConsumptionDisposition.NotInterested };
    public static CMqConsumeResult NotConsumed() => new() { Disposition = CMqConsumptionDisposition.NotConsumed };
    public static CMqConsumeResult DeadLetter() => new() { Disposition = CMqConsumptionDisposition.DeadLetter };
    public static CMqConsumeResult Drop() => new() { Disposition = CMqConsumptionDisposition.Drop };
    /// <summary>
    /// The duration is stored as given, with no check here on zero or negative values.
    /// </summary>
    public static CMqConsumeResult Defer(TimeSpan duration) => new() { Disposition = CMqConsumptionDisposition.Defer, DeferDuration = duration };
}

/// <summary>
/// The settings of a queue, starting from the engine's defaults.
/// </summary>
public record CMqQueueConfiguration
{
    /// <summary>
    /// Leaves QueueName null for the caller to set.
    /// </summary>
    public CMqQueueConfiguration() { }
    public CMqQueueConfiguration(string queueName) => QueueName = queueName;

    public string QueueName { get; set; }
    public bool IsDeadLetter { get; set; }
    public CMqPersistenceScheme PersistenceScheme { get; set; } = CMqPersistenceScheme.Ephemeral;
    public CMqConsumptionScheme ConsumptionScheme { get; set; } = CMqConsumptionScheme.AllConsumers;
    public CMqDeliveryScheme DeliveryScheme { get; set; } = CMqDeliveryScheme.Random;
    public int MaxOutstandingDeliveries { get; set; } = 100;
    /// <summary>
    /// Zero means no limit.
    /// </summary>
    public int MaxDeliveryAttempts { get; set; } = 10;
    /// <summary>
    /// Null by default, and the queue page shows null as None.
    /// </summary>
    public TimeSpan? MaxMessageAge { get; set; }
    /// <summary>
    /// The least time between two deliveries from the queue.
    /// </summary>
    public TimeSpan DeliveryThrottle { get; set; }
    public int? MaxDepth { get; set; }
    public CMqDeadLetterQueueConfiguration DeadLetterConfiguration { get; set; }

    /// <summary>
    /// A record's with copies members shallowly, so the dead-letter settings get their own with
    /// copy; without it the copy and the original would share one CMqDeadLetterQueueConfiguration,
    /// and a change through either would show in both.
    /// </summary>
    internal CMqQueueConfiguration Copy() => this with { DeadLetterConfiguration = DeadLetterConfiguration == null ? null : DeadLetterConfiguration with { } };
}

public record CMqDeadLetterQueueConfiguration
{
    public CMqPersistenceScheme PersistenceScheme { get; set; } = CMqPersistenceScheme.Ephemeral;
    public TimeSpan? MaxMessageAge { get; set; }
}
