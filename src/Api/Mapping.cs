using NTDLS.CatMQ.Server;
using NTDLS.CatMQ.Server.Management;
using NTDLS.CatMQ.Shared;
using System.Globalization;
using System.Text.Json;

namespace CatMQ.Service.Api
{
    /// <summary>
    /// Translates between the API's wire values and the enums, timespans, and descriptors that
    /// the embedded engine uses, in both directions.
    /// </summary>
    internal static class Mapping
    {
        /// <summary>
        /// Parses a persistence scheme from its wire name, where no value means ephemeral.
        /// </summary>
        public static CMqPersistenceScheme ParsePersistence(string value) => value switch
        {
            "persistent" => CMqPersistenceScheme.Persistent,
            null or "ephemeral" => CMqPersistenceScheme.Ephemeral,
            _ => throw new ArgumentException($"Unknown persistence: [{value}].")
        };

        /// <summary>
        /// Renders a persistence scheme as its wire name.
        /// </summary>
        public static string Format(CMqPersistenceScheme value) => value == CMqPersistenceScheme.Persistent ? "persistent" : "ephemeral";

        /// <summary>
        /// Parses a consumption scheme from its wire name, where no value means all consumers.
        /// </summary>
        public static CMqConsumptionScheme ParseConsumptionScheme(string value) => value switch
        {
            null or "allConsumers" => CMqConsumptionScheme.AllConsumers,
            "firstConsumer" => CMqConsumptionScheme.FirstConsumer,
            _ => throw new ArgumentException($"Unknown consumption scheme: [{value}].")
        };

        /// <summary>
        /// Renders a consumption scheme as its wire name.
        /// </summary>
        public static string Format(CMqConsumptionScheme value) => value == CMqConsumptionScheme.AllConsumers ? "allConsumers" : "firstConsumer";

        /// <summary>
        /// Parses a delivery scheme from its wire name, where no value means random.
        /// </summary>
        public static CMqDeliveryScheme ParseDeliveryScheme(string value) => value switch
        {
            null or "random" => CMqDeliveryScheme.Random,
            "balanced" => CMqDeliveryScheme.Balanced,
            _ => throw new ArgumentException($"Unknown delivery scheme: [{value}].")
        };

        /// <summary>
        /// Renders a delivery scheme as its wire name.
        /// </summary>
        public static string Format(CMqDeliveryScheme value) => value == CMqDeliveryScheme.Random ? "random" : "balanced";

        /// <summary>
        /// Builds the consumer's verdict on a held message from its wire name and, when deferring,
        /// the defer period.
        /// </summary>
        public static CMqConsumeResult ParseAck(AckDto ack)
        {
            // Defer is checked before the switch because it is the only verdict that needs a
            // second field.
            if (ack.Disposition == "defer")
            {
                // A period below 1 is rejected along with a missing one, so a defer with 0 seconds
                // cannot come through.
                if (ack.DeferSeconds is null || ack.DeferSeconds < 1)
                {
                    throw new ArgumentException("deferSeconds is required when the disposition is defer.");
                }
                return CMqConsumeResult.Defer(TimeSpan.FromSeconds(ack.DeferSeconds.Value));
            }

            // Case must match exactly, and a null disposition falls through to the unknown error.
            return ack.Disposition switch
            {
                "consumed" => CMqConsumeResult.Consumed(),
                "notInterested" => CMqConsumeResult.NotInterested(),
                "notConsumed" => CMqConsumeResult.NotConsumed(),
                "deadLetter" => CMqConsumeResult.DeadLetter(),
                "drop" => CMqConsumeResult.Drop(),
                _ => throw new ArgumentException($"Unknown disposition: [{ack.Disposition}].")
            };
        }

        /// <summary>
        /// A lifted comparison with null is false, so an omitted value always passes, and only a
        /// supplied value below the minimum is rejected.
        /// </summary>
        private static void RequireAtLeast(int? value, int minimum, string name)
        {
            if (value < minimum)
            {
                throw new ArgumentException($"{name} must be at least {minimum}.");
            }
        }

        /// <summary>
        /// Builds the configuration for a new queue from an API request, starting from the engine's
        /// defaults so that anything omitted keeps its default value.
        /// </summary>
        public static CMqQueueConfiguration ToConfiguration(this QueueSettingsDto settings, string queueName)
        {
            // Every check runs before the configuration is built, so a rejected request builds
            // nothing. Only outstanding deliveries needs at least 1, since 0 is accepted for the
            // other limits.
            RequireAtLeast(settings.MaxOutstandingDeliveries, 1, "maxOutstandingDeliveries");
            RequireAtLeast(settings.MaxDeliveryAttempts, 0, "maxDeliveryAttempts");
            RequireAtLeast(settings.MaxMessageAgeSeconds, 0, "maxMessageAgeSeconds");
            RequireAtLeast(settings.DeliveryThrottleMilliseconds, 0, "deliveryThrottleMilliseconds");
            RequireAtLeast(settings.DeadLetter?.MaxMessageAgeSeconds, 0, "deadLetter.maxMessageAgeSeconds");
            RequireAtLeast(settings.MaxDepth, 0, "maxDepth");

            var configuration = new CMqQueueConfiguration(queueName)
            {
                PersistenceScheme = ParsePersistence(settings.Persistence),
                ConsumptionScheme = ParseConsumptionScheme(settings.ConsumptionScheme),
                DeliveryScheme = ParseDeliveryScheme(settings.DeliveryScheme)
            };

            // The configuration starts with the engine's defaults, so a null keeps the default
            // instead of zeroing it.
            configuration.MaxOutstandingDeliveries = settings.MaxOutstandingDeliveries ?? configuration.MaxOutstandingDeliveries;
            configuration.MaxDeliveryAttempts = settings.MaxDeliveryAttempts ?? configuration.MaxDeliveryAttempts;
            configuration.MaxMessageAge = ToAge(settings.MaxMessageAgeSeconds);
            // Unlike the counts, an omitted throttle becomes zero rather than the engine's
            // default.
            configuration.DeliveryThrottle = TimeSpan.FromMilliseconds(settings.DeliveryThrottleMilliseconds ?? 0);
            // Zero is stored as null, so the engine sees an unbounded queue, not a queue that
            // holds nothing.
            configuration.MaxDepth = settings.MaxDepth is null or 0 ? null : settings.MaxDepth;

            // Without this block the queue gets no dead letter configuration from this request.
            if (settings.DeadLetter is not null)
            {
                configuration.DeadLetterConfiguration = new CMqDeadLetterQueueConfiguration()
                {
                    PersistenceScheme = ParsePersistence(settings.DeadLetter.Persistence),
                    MaxMessageAge = ToAge(settings.DeadLetter.MaxMessageAgeSeconds)
                };
            }

            return configuration;
        }

        /// <summary>
        /// Converts an age in seconds to its timespan, where no value or zero removes the age limit.
        /// </summary>
        private static TimeSpan? ToAge(int? seconds) => seconds is null or 0 ? null : TimeSpan.FromSeconds(seconds.Value);

        /// <summary>
        /// Applies a partial update onto an existing configuration, leaving everything it does not
        /// mention untouched.
        /// </summary>
        public static void ApplyUpdate(this CMqQueueConfiguration configuration, QueueSettingsUpdateDto update)
        {
            // These three checks run before any assignment, so a value they reject leaves the
            // configuration untouched.
            RequireAtLeast(update.MaxOutstandingDeliveries, 1, "maxOutstandingDeliveries");
            RequireAtLeast(update.MaxDeliveryAttempts, 0, "maxDeliveryAttempts");
            RequireAtLeast(update.DeliveryThrottleMilliseconds, 0, "deliveryThrottleMilliseconds");

            configuration.MaxOutstandingDeliveries = update.MaxOutstandingDeliveries ?? configuration.MaxOutstandingDeliveries;
            configuration.MaxDeliveryAttempts = update.MaxDeliveryAttempts ?? configuration.MaxDeliveryAttempts;
            // An omitted throttle is left alone here, whereas on create it becomes zero.
            if (update.DeliveryThrottleMilliseconds is not null)
            {
                configuration.DeliveryThrottle = TimeSpan.FromMilliseconds(update.DeliveryThrottleMilliseconds.Value);
            }

            // These two limits are the only settings that can be removed outright, which is why
            // they are raw elements rather than plain nullable numbers: JSON could not say whether
            // a plain null was "remove it" or "leave it".
            if (update.MaxDepth.ValueKind != JsonValueKind.Undefined)
            {
                // Null and 0 both remove the limit. A number that is not a whole Int32, such as
                // 2.5 or 3000000000, fails TryGetInt32 and is rejected.
                configuration.MaxDepth = update.MaxDepth.ValueKind == JsonValueKind.Null
                    ? null
                    : update.MaxDepth.TryGetInt32(out var depth) && depth >= 0
                        ? depth == 0 ? null : depth
                        : throw new ArgumentException("maxDepth must be null or at least 0.");
            }

            if (update.MaxMessageAgeSeconds.ValueKind != JsonValueKind.Undefined)
            {
                // Goes through ToAge, so 0 removes the limit the same way null does, while 300
                // becomes five minutes.
                configuration.MaxMessageAge = update.MaxMessageAgeSeconds.ValueKind == JsonValueKind.Null
                    ? null
                    : update.MaxMessageAgeSeconds.TryGetInt32(out var age) && age >= 0
                        ? ToAge(age)
                        : throw new ArgumentException("maxMessageAgeSeconds must be null or at least 0.");
            }
        }

        /// <summary>
        /// Renders a queue descriptor and its configuration as the API's queue DTO.
        /// </summary>
        public static QueueDto ToQueue(this CMqQueueDescriptor queue, CMqQueueConfiguration configuration) => new()
        {
            Name = queue.QueueName,
            IsDeadLetter = configuration.IsDeadLetter,
            Settings = new QueueSettingsDto
            {
                Persistence = Format(configuration.PersistenceScheme),
                ConsumptionScheme = Format(configuration.ConsumptionScheme),
                DeliveryScheme = Format(configuration.DeliveryScheme),
                MaxOutstandingDeliveries = configuration.MaxOutstandingDeliveries,
                MaxDeliveryAttempts = configuration.MaxDeliveryAttempts,
                MaxMessageAgeSeconds = (int?)configuration.MaxMessageAge?.TotalSeconds,
                DeliveryThrottleMilliseconds = (int)configuration.DeliveryThrottle.TotalMilliseconds,
                MaxDepth = configuration.MaxDepth,
                DeadLetter = configuration.DeadLetterConfiguration == null ? null : new DeadLetterSettingsDto
                {
                    Persistence = Format(configuration.DeadLetterConfiguration.PersistenceScheme),
                    MaxMessageAgeSeconds = (int?)configuration.DeadLetterConfiguration.MaxMessageAge?.TotalSeconds
                }
            },
            Stats = new QueueStatsDto
            {
                Depth = queue.QueueDepth,
                OutstandingDeliveries = queue.CurrentOutstandingDeliveries,
                ConsumerCount = queue.CurrentSubscriberCount,
                ReceivedCount = queue.ReceivedMessageCount.ToString(CultureInfo.InvariantCulture),
                DeliveredCount = queue.DeliveredMessageCount.ToString(CultureInfo.InvariantCulture),
                FailedCount = queue.FailedDeliveryCount.ToString(CultureInfo.InvariantCulture),
                DeferredCount = queue.DeferredDeliveryCount.ToString(CultureInfo.InvariantCulture),
                ExpiredCount = queue.ExpiredMessageCount.ToString(CultureInfo.InvariantCulture),
                DroppedCount = queue.ExplicitDropCount.ToString(CultureInfo.InvariantCulture),
                DeadLetteredCount = queue.ExplicitDeadLetterCount.ToString(CultureInfo.InvariantCulture)
            }
        };

        /// <summary>
        /// Tells whether a content type names JSON, either plainly or through a "+json" suffix.
        /// </summary>
        public static bool IsJson(this string contentType)
        {
            // Parameters after the first semicolon are dropped, so "application/problem+json;
            // charset=utf-8" is read as "application/problem+json" and counts as JSON.
            var mediaType = contentType.Split(';')[0].Trim();
            return mediaType.Equals("application/json", StringComparison.OrdinalIgnoreCase)
                || mediaType.EndsWith("+json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Places a body into the right field: base64 when it could not have been representable as
        /// text, the parsed JSON value when its content type says it is JSON, and the raw string
        /// otherwise.
        /// </summary>
        private static void SetBody(MessageDto dto, string body, bool bodyIsBase64)
        {
            // A base64 body is never parsed as JSON, whatever the content type says.
            if (bodyIsBase64)
            {
                dto.BodyBase64 = body;
                return;
            }

            // When the content type claims JSON, the body is embedded as a JSON value rather than
            // an escaped string, so a consumer does not have to parse it a second time. A body
            // that claims to be JSON but is not valid is nevertheless delivered as the text it is.
            if (IsJson(dto.ContentType))
            {
                try
                {
                    using var document = JsonDocument.Parse(body);
                    // The clone is needed because the document is disposed at the end of this
                    // scope, and its root element cannot be used after that.
                    dto.Body = document.RootElement.Clone();
                }
                catch (JsonException)
                {
                    // Only JsonException is caught, so any other failure from parsing still
                    // propagates.
                    dto.Body = body;
                }
                return;
            }

            dto.Body = body;
        }

        /// <summary>
        /// Renders a message descriptor as the API's message DTO.
        /// </summary>
        public static MessageDto ToMessage(this CMqEnqueuedMessageDescriptor message, bool includeBody)
        {
            var dto = new MessageDto
            {
                MessageId = message.MessageId,
                SerialNumber = message.SerialNumber.ToString(CultureInfo.InvariantCulture),
                MessageType = message.MessageType,
                ContentType = message.ContentType,
                Headers = message.Headers,
                EnqueuedAt = message.Timestamp,
                DeferredUntil = message.DeferredUntil
            };
            // The body is left out entirely when not asked for, so Body and BodyBase64 both stay
            // unset.
            if (includeBody)
            {
                SetBody(dto, message.Body, message.BodyIsBase64);
            }
            return dto;
        }

        /// <summary>
        /// Renders a message held by a lease as the API's message DTO.
        /// </summary>
        public static MessageDto ToMessage(CMqLeasedMessage leased)
        {
            var received = leased.Message;
            var dto = new MessageDto
            {
                MessageId = received.MessageId,
                SerialNumber = received.SerialNumber.ToString(CultureInfo.InvariantCulture),
                MessageType = received.MessageType,
                ContentType = received.ContentType,
                Headers = received.Headers,
                EnqueuedAt = received.Timestamp,
                DeliveryAttempt = received.DeliveryAttempt,
                LeaseId = leased.LeaseId,
                LeaseExpiresAt = leased.LeaseExpiresAt
            };
            // A leased message always carries its body, unlike the descriptor overload.
            SetBody(dto, received.Body, received.BodyIsBase64);
            return dto;
        }
    }
}
