namespace NTDLS.CatMQ.Server.Management;

/// <summary>
/// A queue and its counters. The engine keeps one per queue for the counters and hands out copies.
/// </summary>
public class CMqQueueDescriptor
{
    public string QueueName { get; set; }
    public int QueueDepth { get; set; }
    public int CurrentOutstandingDeliveries { get; set; }
    public int CurrentSubscriberCount { get; set; }
    public ulong ReceivedMessageCount { get; set; }
    public ulong DeliveredMessageCount { get; set; }
    public ulong FailedDeliveryCount { get; set; }
    public ulong DeferredDeliveryCount { get; set; }
    public ulong ExpiredMessageCount { get; set; }
    public ulong ExplicitDropCount { get; set; }
    public ulong ExplicitDeadLetterCount { get; set; }

    internal CMqQueueDescriptor Copy() => (CMqQueueDescriptor)MemberwiseClone();
}

/// <summary>
/// A message in a queue. The engine stores these (and persists them as JSON) and hands out copies.
/// </summary>
public class CMqEnqueuedMessageDescriptor
{
    public Guid MessageId { get; set; }
    public ulong SerialNumber { get; set; }
    public string MessageType { get; set; }
    public string ContentType { get; set; }
    public Dictionary<string, string> Headers { get; set; }
    public DateTime Timestamp { get; set; }
    public DateTime? DeferredUntil { get; set; }
    public string Body { get; set; }
    public bool BodyIsBase64 { get; set; }
    public int DeliveryAttempt { get; set; }

    /// <summary>
    /// The subscribers it is out for delivery to, and those that are done with it.
    /// </summary>
    internal HashSet<CMqSubscriberDescriptor> Holders = [];
    internal HashSet<CMqSubscriberDescriptor> DoneBy = [];

    internal CMqEnqueuedMessageDescriptor Copy() => (CMqEnqueuedMessageDescriptor)MemberwiseClone();

    /// <summary>
    /// The same message as new to another queue: not delivered, not deferred.
    /// </summary>
    internal CMqEnqueuedMessageDescriptor Fresh()
    {
        var copy = Copy();
        copy.Holders = [];
        copy.DoneBy = [];
        copy.DeliveryAttempt = 0;
        copy.DeferredUntil = null;
        return copy;
    }
}

/// <summary>
/// A consumer of a queue: a lease consumer or a webhook. The engine keeps one per consumer and
/// hands out copies.
/// </summary>
public class CMqSubscriberDescriptor
{
    public Guid SubscriberId { get; set; } = Guid.NewGuid();
    public Guid ConsumerId { get; set; } = Guid.NewGuid();
    public string ConsumerName { get; set; }
    public string TransportName => Webhook == null ? "lease" : "webhook";
    public string RemotePeer => Webhook?.Settings.Url ?? ConsumerName;
    public ulong AttemptedDeliveryCount { get; set; }
    public ulong SuccessfulDeliveryCount { get; set; }
    public ulong DeferredDeliveryCount { get; set; }
    public ulong ConsumedDeliveryCount { get; set; }
    public ulong FailedDeliveryCount { get; set; }

    internal CMqWebhookDescriptor Webhook;
    internal string Secret;
    internal int InFlight;

    internal CMqSubscriberDescriptor Copy() => (CMqSubscriberDescriptor)MemberwiseClone();
}

/// <summary>
/// One sample of a queue's rolling history, for the queue page's chart.
/// </summary>
public record CMqQueueStatisticsSample(DateTime Timestamp, int QueueDepth, int CurrentOutstandingDeliveries);
