using NTDLS.CatMQ.Server;
using System.Text.Json.Serialization;

namespace CatMQ.Service.Api
{
    /// <summary>
    /// A webhook registration as supplied by a caller. Every setting is optional.
    /// </summary>
    public class WebhookSettingsDto
    {
        public string Url { get; set; }
        public int? TimeoutSeconds { get; set; }
        public int? MaxConcurrency { get; set; }
        /// <summary>
        /// The values are kept as supplied, while WebhookDto.From masks every value when reporting.
        /// </summary>
        public Dictionary<string, string> Headers { get; set; }
        /// <summary>
        /// Null means no setting is given.
        /// </summary>
        public bool? Enabled { get; set; }
    }

    /// <summary>
    /// A webhook registration as the API reports it.
    /// </summary>
    public class WebhookDto
    {
        public string Name { get; set; } = string.Empty;
        public string Queue { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public int TimeoutSeconds { get; set; }
        public int? MaxConcurrency { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public bool Enabled { get; set; }
        public DateTime? LastSuccessAt { get; set; }
        public DateTime? LastFailureAt { get; set; }
        public string LastFailure { get; set; }
        public int ConsecutiveFailures { get; set; }

        /// <summary>
        /// The HMAC signing secret, left out of the serialized output when it was not supplied.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Secret { get; set; }

        /// <summary>
        /// The secret comes in as its own argument because the descriptor does not carry it here,
        /// and leaving it null drops the field from the output.
        /// </summary>
        public static WebhookDto From(CMqWebhookDescriptor webhook, string secret = null) => new()
        {
            Name = webhook.Name,
            Queue = webhook.QueueName,
            Url = webhook.Settings.Url,
            TimeoutSeconds = webhook.Settings.TimeoutSeconds,
            MaxConcurrency = webhook.Settings.MaxConcurrency,
            // Headers can carry credentials, so their values are masked.
            Headers = webhook.Settings.Headers?.ToDictionary(o => o.Key, _ => "********"),
            Enabled = webhook.Settings.Enabled,
            LastSuccessAt = webhook.LastSuccessAt,
            LastFailureAt = webhook.LastFailureAt,
            LastFailure = webhook.LastFailure,
            ConsecutiveFailures = webhook.ConsecutiveFailures,
            Secret = secret
        };
    }
}
