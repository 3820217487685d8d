using System.Text.Json.Serialization;

namespace CatMQ.Service.Serialization;

/// <summary>
/// An RFC 7807 problem body.
/// </summary>
public class ProblemDto
{
    public int Status { get; set; }
    public string Code { get; set; }
    public string Title { get; set; }
    public string Detail { get; set; }
}

/// <summary>
/// The outcome of publishing one message: accepted, duplicate or rejected with its error.
/// </summary>
public class PublishItemResultDto
{
    public string Status { get; set; }
    public Guid? MessageId { get; set; }
    public ProblemDto Error { get; set; }
}

public class MessageDto
{
    public Guid MessageId { get; set; }
    public string SerialNumber { get; set; }
    public string MessageType { get; set; }
    public string ContentType { get; set; }
    public Dictionary<string, string> Headers { get; set; }
    public DateTime EnqueuedAt { get; set; }
    public DateTime? DeferredUntil { get; set; }
    public int? DeliveryAttempt { get; set; }
    public string LeaseId { get; set; }
    public DateTime? LeaseExpiresAt { get; set; }
    /// <summary>
    /// A JSON value or a string; left out, like BodyBase64, when unset.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object Body { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string BodyBase64 { get; set; }
}

public class ConsumerDto
{
    public string Name { get; set; }
    public string Kind { get; set; }
    public int Connections { get; set; }
}
