using NTDLS.CatMQ.Shared;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CatMQ.Service.Api
{
    /// <summary>
    /// The configuration of a queue as the API reports it.
    /// </summary>
    public class QueueSettingsDto
    {
        /// <summary>
        /// Null on create means ephemeral, as it does for every other scheme name left out.
        /// </summary>
        public string Persistence { get; set; }
        public string ConsumptionScheme { get; set; }
        public string DeliveryScheme { get; set; }
        /// <summary>
        /// Null on create keeps the engine's default; when reported, this is the configured value.
        /// </summary>
        public int? MaxOutstandingDeliveries { get; set; }
        public int? MaxDeliveryAttempts { get; set; }
        /// <summary>
        /// Zero or null on create means no age limit, and a queue without one reports null here.
        /// </summary>
        public int? MaxMessageAgeSeconds { get; set; }
        /// <summary>
        /// Null on create means no throttle, and the queue always reports a number here.
        /// </summary>
        public int? DeliveryThrottleMilliseconds { get; set; }
        /// <summary>
        /// Zero or null means unbounded, so a reported queue never shows zero here.
        /// </summary>
        public int? MaxDepth { get; set; }
        /// <summary>
        /// Null on create gives the queue no dead letter configuration, and it is reported as null
        /// when the queue has none.
        /// </summary>
        public DeadLetterSettingsDto DeadLetter { get; set; }
    }

    public class DeadLetterSettingsDto
    {
        public string Persistence { get; set; }
        public int? MaxMessageAgeSeconds { get; set; }
    }

    /// <summary>
    /// A live configuration update. Every setting is optional.
    ///
    /// The nullable reference and number fields below leave a limit alone when absent, while the
    /// age and depth fields may also be sent as <c>null</c> to <b>remove</b> the limit. JSON does
    /// not allow the two to be told apart by type, so those fields are raw elements and
    /// <see cref="Mapping.ApplyUpdate"/> distinguishes <c>null</c> from absent itself.
    /// </summary>
    public class QueueSettingsUpdateDto
    {
        public int? MaxOutstandingDeliveries { get; set; }
        public int? MaxDeliveryAttempts { get; set; }
        /// <summary>
        /// Undefined when absent, Null to remove the limit, or a whole number of at least 0, where
        /// 0 also removes it.
        /// </summary>
        public JsonElement MaxMessageAgeSeconds { get; set; }
        public int? DeliveryThrottleMilliseconds { get; set; }
        /// <summary>
        /// Follows the same three-way rule as MaxMessageAgeSeconds.
        /// </summary>
        public JsonElement MaxDepth { get; set; }
    }

    /// <summary>
    /// A queue, including both its configuration and its live statistics.
    /// </summary>
    public class QueueDto
    {
        public string Name { get; set; } = string.Empty;
        public bool IsDeadLetter { get; set; }
        public QueueSettingsDto Settings { get; set; } = new();
        public QueueStatsDto Stats { get; set; } = new();
    }

    /// <summary>
    /// Long-running counters are serialized as strings so that JavaScript callers do not silently
    /// lose precision above 9,007,199,254,740,991.
    /// </summary>
    public class QueueStatsDto
    {
        public int Depth { get; set; }
        public int OutstandingDeliveries { get; set; }
        public int ConsumerCount { get; set; }
        /// <summary>
        /// Stays "0" until ToQueue fills it from the engine's counter.
        /// </summary>
        public string ReceivedCount { get; set; } = "0";
        public string DeliveredCount { get; set; } = "0";
        public string FailedCount { get; set; } = "0";
        public string DeferredCount { get; set; } = "0";
        public string ExpiredCount { get; set; } = "0";
        public string DroppedCount { get; set; } = "0";
        public string DeadLetteredCount { get; set; } = "0";
    }

    public class ReceiveRequestDto
    {
        /// <summary>
        /// Max, WaitSeconds and LeaseSeconds keep these defaults when a request leaves them out.
        /// </summary>
        public int Max { get; set; } = 1;
        public int WaitSeconds { get; set; } = 20;
        public int LeaseSeconds { get; set; } = 60;
        /// <summary>
        /// May be null.
        /// </summary>
        public string Consumer { get; set; }
    }

    public class AckDto
    {
        public string LeaseId { get; set; }
        /// <summary>
        /// One of consumed, notInterested, notConsumed, deadLetter, drop or defer.
        /// </summary>
        public string Disposition { get; set; }
        /// <summary>
        /// Read only for defer, where it must be at least 1, and ignored for every other
        /// disposition.
        /// </summary>
        public int? DeferSeconds { get; set; }
    }

    public class AckBatchDto
    {
        public List<AckDto> Acks { get; set; }
    }

    public class ExtendRequestDto
    {
        public int LeaseSeconds { get; set; }
    }

    public class RedriveRequestDto
    {
        /// <summary>
        /// Null means no count is given.
        /// </summary>
        public int? Max { get; set; }
    }
}
