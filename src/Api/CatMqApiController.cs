/*
 * Exposes a versioned HTTP API over a CMqServer instance for accounts, queues, messages, leases,
 * webhooks and consumers, plus health and garbage-collection endpoints. Most actions check their
 * input and throw ArgumentException on bad values, leaving the response to the exception filter.
 * Publishing runs through ParsePublish and PublishOne into Enqueue, and goes through
 * IdempotencyStore when the message carries an idempotency key. The queue and message lists page
 * by cursor: they fetch limit + 1 items, return limit of them, and use the extra item only to
 * decide whether a nextCursor is returned. Account edits read, change and write back the account
 * list while holding the Configs accounts lock.
 */
using CatMQ.Service.Configuration;
using CatMQ.Service.Models.Data;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using NTDLS.CatMQ.Server;
using NTDLS.CatMQ.Server.Management;
using NTDLS.CatMQ.Shared;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Runtime;
using System.Text.Json;
using System.Text.RegularExpressions;
using static CatMQ.Service.Api.Mapping;

namespace CatMQ.Service.Api;

[ApiController]
[Route("api/v1")]
[ApiExceptionFilter]
public partial class CatMqApiController(CMqServer mqServer, IdempotencyStore idempotencyStore) : ControllerBase
{
    private readonly CMqServer mqServer = mqServer;
    private readonly IdempotencyStore idempotencyStore = idempotencyStore;

    /// <summary>
    /// Caps the page size, the publish batch, the receive max and the ack batch.
    /// </summary>
    private const int MAX_BATCH_SIZE = 1000;
    private const int MAX_RECEIVE_WAIT_SECONDS = 60;
    /// <summary>
    /// Twelve hours, which is 43200 seconds.
    /// </summary>
    private const int MAX_LEASE_SECONDS = 12 * 60 * 60;

    /// <summary>
    /// The pattern is anchored, so the whole name must be 1 to 128 letters, digits, dots,
    /// underscores or hyphens.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9._-]{1,128}$")]
    private static partial Regex ConsumerNameRegex();

    /// <summary>
    /// Accepts 1 to MAX_BATCH_SIZE inclusive, so 0 or 1001 throws.
    /// </summary>
    private static void ValidateLimit(int limit)
    {
        if (limit < 1 || limit > MAX_BATCH_SIZE)
        {
            throw new ArgumentException($"limit must be between 1 and {MAX_BATCH_SIZE}.");
        }
    }

    /// <summary>
    /// Throws the queue-not-found exception when the server has no queue by that name, then
    /// combines the descriptor with the queue's configuration.
    /// </summary>
    private QueueDto GetQueueDto(string queueName)
    {
        var description = mqServer.GetQueue(queueName)
            ?? throw new CMqQueueNotFoundException(queueName);

        return description.ToQueue(mqServer.GetQueueConfiguration(queueName));
    }

    /// <summary>
    /// The version comes from the executing assembly, and "0.0.0" is used when it has none.
    /// </summary>
    [HttpGet("health")]
    public IActionResult GetHealth()
        => Ok(new
        {
            status = "ok",
            version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0"
        });

    [HttpPost("system/gc")]
    public IActionResult CollectGarbage()
    {
        // The compaction mode applies to the next blocking full collection. The second collection
        // reclaims objects that were only released once their finalizers ran.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        return NoContent();
    }

    #region Queues.

    [HttpDelete("accounts/{accountId:guid}")]
    public IActionResult DeleteAccount(Guid accountId)
    {
        // The using keeps the lock until the method returns, so reading, removing and writing back
        // happen as one step for other holders of the lock.
        using var accountsLock = Configs.EnterAccountsLock();
        var accounts = Configs.GetAccounts();

        // RemoveAll returns how many accounts were removed, so zero means the id matched nothing.
        if (accounts.RemoveAll(o => o.Id == accountId) == 0)
        {
            return Problems.NotFound("account_not_found", $"Account not found: [{accountId}].");
        }

        // The changed list is handed back to Configs while the lock is still held.
        Configs.PutAccounts(accounts);
        return NoContent();
    }

    [HttpDelete("accounts/{accountId:guid}/api-keys/{apiKeyId:guid}")]
    public IActionResult DeleteApiKey(Guid accountId, Guid apiKeyId)
    {
        // Holds the same accounts lock as DeleteAccount for the whole read, modify and write.
        using var accountsLock = Configs.EnterAccountsLock();
        var accounts = Configs.GetAccounts();
        var account = accounts.FirstOrDefault(o => o.Id == accountId);
        if (account == null)
        {
            return Problems.NotFound("account_not_found", $"Account not found: [{accountId}].");
        }

        // A zero count means the account exists but has no key with that id, which gives a
        // different error code from a missing account.
        if (account.ApiKeys.RemoveAll(o => o.Id == apiKeyId) == 0)
        {
            return Problems.NotFound("api_key_not_found", $"API key not found: [{apiKeyId}].");
        }

        // The whole account list, with the key removed, is written back.
        Configs.PutAccounts(accounts);

        return NoContent();
    }

    /// <summary>
    /// Queues are sorted by name without regard to case, and the cursor is the last name of the
    /// previous page, which is excluded. With queues a, b and c and a limit of 2, the query takes
    /// all three, so hasMore is true and nextCursor is b. A call with cursor b then returns only c,
    /// with a null nextCursor.
    /// </summary>
    [HttpGet("queues")]
    public IActionResult ListQueues([FromQuery] int limit = 100, [FromQuery] string? cursor = null)
    {
        ValidateLimit(limit);

        // A null from the server is treated as an empty list.
        ReadOnlyCollection<CMqQueueDescriptor> queues = mqServer.GetQueues()
            ?? [];

        var page = queues
            .OrderBy(o => o.QueueName, StringComparer.OrdinalIgnoreCase)
            .Where(o => cursor == null || StringComparer.OrdinalIgnoreCase.Compare(o.QueueName, cursor) > 0)
            .Take(limit + 1)
            .ToList();

        bool hasMore = page.Count > limit;
        var dtos = page
            .Take(limit)
            .Select(o => o.ToQueue(mqServer.GetQueueConfiguration(o.QueueName)))
            .ToList();

        return Ok(new
        {
            items = dtos,
            nextCursor = hasMore ? dtos[^1].Name : null
        });
    }

    [HttpPut("queues/{queue}")]
    public IActionResult CreateQueue(string queue, [FromBody] QueueSettingsDto settings)
    {
        // Existence is checked before the create, because that check decides whether the reply is
        // 200 or 201.
        bool exists = mqServer.GetQueue(queue) != null;

        mqServer.CreateQueue(settings.ToConfiguration(queue));

        var dto = GetQueueDto(queue);

        return exists ? Ok(dto) : StatusCode(StatusCodes.Status201Created, dto);
    }

    [HttpGet("queues/{queue}")]
    public IActionResult GetQueue(string queue)
        => Ok(GetQueueDto(queue));

    [HttpPatch("queues/{queue}")]
    public IActionResult UpdateQueue(string queue, [FromBody] QueueSettingsUpdateDto update)
    {
        // Reads the current configuration and applies only the fields set in the partial update
        // before saving it again.
        var configuration = mqServer.GetQueueConfiguration(queue);
        configuration.ApplyUpdate(update);

        // Creating with an existing name updates the settings in place.
        mqServer.CreateQueue(configuration);

        return Ok(GetQueueDto(queue));
    }

    [HttpDelete("queues/{queue}")]
    public IActionResult DeleteQueue(string queue)
    {
        mqServer.DeleteQueue(queue);
        return NoContent();
    }

    [HttpPost("queues/{queue}/redrive")]
    public IActionResult RedriveDeadLetters(string queue, [FromBody] RedriveRequestDto? request = null)
    {
        // The pattern matches only when Max is set and below 1. A null request or a null Max
        // passes null through to the server.
        if (request?.Max is < 1)
        {
            throw new ArgumentException("max must be at least 1.");
        }

        return Ok(new { movedCount = mqServer.RedriveDeadLetters(queue, request?.Max) });
    }

    #endregion

    #region Messages.

    /// <summary>
    /// Reads one message object into the values Enqueue takes. Any invalid field throws
    /// ArgumentException.
    /// </summary>
    private static (string? MessageType, string Body, string ContentType, bool Binary, Dictionary<string, string>? Headers, TimeSpan? Defer, string? IdempotencyKey)
        ParsePublish(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("A message must be a JSON object.");
        }

        // Optional on input.
        string contentType = GetString(item, "contentType") ?? "application/json";

        string? base64 = GetString(item, "bodyBase64");
        // Throws when both fields are present or both are absent. A "body": null still counts as
        // present, while a null bodyBase64 counts as absent because GetString returns null for it.
        if (item.TryGetProperty("body", out _) == (base64 != null))
        {
            throw new ArgumentException("A message must have exactly one of body or bodyBase64.");
        }

        string body;
        if (base64 != null)
        {
            // The decode only checks the text. The stored body is the base64 text itself, and the
            // Binary flag in the result is set.
            try { Convert.FromBase64String(base64); }
            catch (FormatException) { throw new ArgumentException("bodyBase64 is not valid base64."); }
            body = base64;
        }
        else if (contentType.IsJson())
        {
            // A JSON content type stores the raw JSON text, so {"a":1} is stored as that text, and
            // a JSON string "x" keeps its quotes.
            body = item.GetProperty("body").GetRawText();
        }
        else
        {
            if (item.GetProperty("body").ValueKind != JsonValueKind.String)
            {
                throw new ArgumentException("body must be a string unless contentType is JSON.");
            }
            body = item.GetProperty("body").GetString()!;
        }

        // This catches an empty text or base64 string. Raw JSON text from the JSON branch always
        // has at least one character.
        if (body.Length == 0)
        {
            throw new ArgumentException("The message body cannot be empty.");
        }

        Dictionary<string, string>? headers = null;
        if (item.TryGetProperty("headers", out var headersProperty) && headersProperty.ValueKind != JsonValueKind.Null)
        {
            // Every header value must be a JSON string, so {"x":1} is rejected.
            try { headers = JsonSerializer.Deserialize<Dictionary<string, string>>(headersProperty); }
            catch (JsonException) { throw new ArgumentException("headers must be an object of strings."); }
        }

        TimeSpan? defer = null;
        if (item.TryGetProperty("deferSeconds", out var deferProperty) && deferProperty.ValueKind != JsonValueKind.Null)
        {
            // TryGetInt32 rejects fractions such as 1.5 and values outside the int range.
            if (!deferProperty.TryGetInt32(out int seconds) || seconds < 0)
            {
                throw new ArgumentException("deferSeconds must be a whole number that is at least 0.");
            }
            // A value of 0 is treated like an omitted field. A value of 30 defers the message by
            // 30 seconds.
            defer = seconds > 0 ? TimeSpan.FromSeconds(seconds) : null;
        }

        return (
            GetString(item, "messageType"),
            body,
            contentType,
            base64 != null,
            headers,
            defer,
            GetString(item, "idempotencyKey"));
    }

    /// <summary>
    /// Without a key, the message is enqueued directly. With a key, the store returns a message id
    /// and whether the key was already published for this queue, and a repeat is reported as
    /// duplicate with that id.
    /// </summary>
    private PublishItemResultDto PublishOne(string queue, JsonElement item)
    {
        var message = ParsePublish(item);

        if (message.IdempotencyKey == null)
        {
            var enqueuedId = mqServer.Enqueue(queue, message.Defer, message.MessageType, message.Body, message.ContentType,
                message.Headers, message.Binary);

            return new PublishItemResultDto { Status = "accepted", MessageId = enqueuedId };
        }

        var (messageId, wasPreviouslyPublished) = idempotencyStore.Publish(queue, message.IdempotencyKey,
            () => mqServer.Enqueue(queue, message.Defer, message.MessageType, message.Body, message.ContentType,
                message.Headers, message.Binary));

        return new PublishItemResultDto { Status = wasPreviouslyPublished ? "duplicate" : "accepted", MessageId = messageId };
    }

    [HttpPost("queues/{queue}/messages")]
    public IActionResult PublishMessages(string queue, [FromBody] JsonElement request)
    {
        // The queue is checked once up front, so a missing queue fails the whole request instead
        // of each item.
        if (mqServer.GetQueue(queue) == null)
        {
            throw new CMqQueueNotFoundException(queue);
        }

        // Accepts either an object with a messages array, which is a batch, or a single message
        // object.
        if (request.ValueKind == JsonValueKind.Object && request.TryGetProperty("messages", out var messages))
        {
            if (messages.ValueKind != JsonValueKind.Array || messages.GetArrayLength() > MAX_BATCH_SIZE || messages.GetArrayLength() == 0)
            {
                throw new ArgumentException($"messages must be an array of 1 to {MAX_BATCH_SIZE} messages.");
            }

            var results = new List<PublishItemResultDto>();

            // Each item is published on its own. Items before a rejected one stay enqueued, and
            // only argument and queue-full errors become per-item results. Any other exception
            // aborts the rest of the batch.
            foreach (var item in messages.EnumerateArray())
            {
                try
                {
                    results.Add(PublishOne(queue, item));
                }
                catch (ArgumentException ex)
                {
                    results.Add(new PublishItemResultDto { Status = "rejected", Error = new ProblemDto { Status = StatusCodes.Status400BadRequest, Code = "invalid_request", Title = ex.Message } });
                }
                catch (CMqQueueFullException ex)
                {
                    results.Add(new PublishItemResultDto { Status = "rejected", Error = new ProblemDto { Status = StatusCodes.Status429TooManyRequests, Code = "queue_full", Title = ex.Message } });
                }
            }

            // Returns 202 even when some items were rejected, so callers must check each result.
            return Accepted(new { results });
        }

        // A single message is not wrapped in the per-item catch, so its errors propagate.
        return Accepted(new { results = new[] { PublishOne(queue, request) } });
    }

    /// <summary>
    /// Returns null for a missing value. NumberStyles.None allows only digits, so "+5", " 5" and
    /// "-1" are rejected.
    /// </summary>
    private static ulong? ParseSerialNumber(string? value, string name)
    {
        if (value == null)
        {
            return null;
        }

        if (!ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var serialNumber))
        {
            throw new ArgumentException(name + " is not valid.");
        }

        return serialNumber;
    }

    [HttpGet("queues/{queue}/messages")]
    public IActionResult ListMessages(string queue, [FromQuery] int limit = 100, [FromQuery] string? cursor = null, [FromQuery] bool includeBody = false)
    {
        ValidateLimit(limit);

        // The cursor is the serial number of the last message on the previous page, and one extra
        // message is requested to detect a further page.
        IReadOnlyList<CMqEnqueuedMessageDescriptor> messages = mqServer.GetMessagesAfter(queue,
            ParseSerialNumber(cursor, "cursor"), limit + 1);

        bool hasMore = messages.Count > limit;
        var dtos = messages
            .Take(limit)
            .Select(o => o.ToMessage(includeBody))
            .ToList();

        return Ok(new
        {
            items = dtos,
            nextCursor = hasMore ? dtos[^1].SerialNumber : null
        });
    }

    [HttpDelete("queues/{queue}/messages")]
    public IActionResult PurgeQueue(string queue)
    {
        if (mqServer.GetQueue(queue) == null)
        {
            throw new CMqQueueNotFoundException(queue);
        }

        mqServer.PurgeQueue(queue);

        return NoContent();
    }

    [HttpGet("queues/{queue}/messages/{serialNumber}")]
    public IActionResult GetMessage(string queue, string serialNumber)
    {
        // The route value is never null, so the parse either returns a number or throws.
        ulong id = ParseSerialNumber(serialNumber, "serialNumber")!.Value;

        // Asks for the first message after id - 1. An id of 0 uses null instead, since subtracting
        // from an unsigned 0 does not give a predecessor.
        var message = mqServer.GetMessagesAfter(queue, id == 0 ? null : id - 1, 1)
            .FirstOrDefault();

        // If 42 was requested but only 45 remains after 41, the serial numbers differ and the
        // reply is not found.
        if (message == null || message.SerialNumber != id)
        {
            return Problems.NotFound("message_not_found", $"Message not found: [{serialNumber}].");
        }

        return Ok(message.ToMessage(includeBody: true));
    }

    [HttpDelete("queues/{queue}/messages/{serialNumber}")]
    public IActionResult DeleteMessage(string queue, string serialNumber)
    {
        ulong id = ParseSerialNumber(serialNumber, "serialNumber")!.Value;

        return mqServer.DeleteMessage(queue, id) ? NoContent() : Problems.NotFound("message_not_found", $"Message not found: [{serialNumber}].");
    }

    [HttpPost("queues/{queue}/messages/receive")]
    public async Task<IActionResult> ReceiveMessages(string queue, [FromBody] ReceiveRequestDto request)
    {
        // All four checks run before the receive, so an invalid request never waits or leases.
        if (request.Consumer == null || !ConsumerNameRegex().IsMatch(request.Consumer))
        {
            throw new ArgumentException("consumer is required, and may contain only letters, numbers, dots, underscores and hyphens.");
        }
        if (request.Max is < 1 or > MAX_BATCH_SIZE)
        {
            throw new ArgumentException($"max must be between 1 and {MAX_BATCH_SIZE}.");
        }
        if (request.WaitSeconds is < 0 or > MAX_RECEIVE_WAIT_SECONDS)
        {
            throw new ArgumentException($"waitSeconds must be between 0 and {MAX_RECEIVE_WAIT_SECONDS}.");
        }
        if (request.LeaseSeconds is < 1 or > MAX_LEASE_SECONDS)
        {
            throw new ArgumentException($"leaseSeconds must be between 1 and {MAX_LEASE_SECONDS}.");
        }

        // Waits up to WaitSeconds for messages, and stops early when the client disconnects
        // through RequestAborted.
        var leases = await mqServer.ReceiveAsync(queue, request.Consumer, request.Max, TimeSpan.FromSeconds(request.WaitSeconds),
            TimeSpan.FromSeconds(request.LeaseSeconds), HttpContext.RequestAborted);

        return Ok(new { items = leases.Select(ToMessage) });
    }

    [HttpPost("leases/{leaseId}/ack")]
    public IActionResult AckLease(string leaseId, [FromBody] AckDto ack)
    {
        // Any status other than success or not found is reported as an expired lease.
        return mqServer.AcknowledgeLease(leaseId, Mapping.ParseAck(ack)) switch
        {
            CMqLeaseStatus.Success => NoContent(),
            CMqLeaseStatus.NotFound => Problems.NotFound("lease_not_found", $"Lease not found: [{leaseId}]."),
            _ => Problems.LeaseExpired(),
        };
    }

    [HttpPost("leases/{leaseId}/extend")]
    public IActionResult ExtendLease(string leaseId, [FromBody] ExtendRequestDto request)
    {
        if (request.LeaseSeconds is < 1 or > MAX_LEASE_SECONDS)
        {
            throw new ArgumentException($"leaseSeconds must be between 1 and {MAX_LEASE_SECONDS}.");
        }

        // On success, the new expiry time from the server is returned.
        return mqServer.ExtendLease(leaseId, TimeSpan.FromSeconds(request.LeaseSeconds), out var expiresUtc) switch
        {
            CMqLeaseStatus.Success => Ok(new { expiresUtc }),
            CMqLeaseStatus.NotFound => Problems.NotFound("lease_not_found", $"Lease not found: [{leaseId}]."),
            _ => Problems.LeaseExpired(),
        };
    }

    [HttpPost("leases/ack")]
    public IActionResult AckLeases([FromBody] AckBatchDto request)
    {
        if (request.Acks == null || request.Acks.Count == 0 || request.Acks.Count > MAX_BATCH_SIZE)
        {
            throw new ArgumentException($"acks must contain 1 to {MAX_BATCH_SIZE} acknowledgments.");
        }

        // Validate and convert them all before committing.
        if (request.Acks.Any(o => string.IsNullOrEmpty(o.LeaseId)))
        {
            throw new ArgumentException("Each acknowledgment needs a leaseId.");
        }

        // ToList runs ParseAck on every item now, so a parse error also throws before any
        // acknowledgement.
        var acks = request.Acks.Select(o => (o.LeaseId, Result: ParseAck(o))).ToList();

        // Each lease is acknowledged in order, and its outcome is reported per item without
        // stopping the batch.
        var results = acks.Select(o => new
        {
            leaseId = o.LeaseId,
            status = mqServer.AcknowledgeLease(o.LeaseId, o.Result) switch
            {
                CMqLeaseStatus.Success => "acked",
                CMqLeaseStatus.NotFound => "notFound",
                _ => "leaseExpired",
            }
        }).ToList();

        return Ok(new { results });
    }

    #endregion

    #region Webhooks.

    [HttpGet("queues/{queue}/webhooks")]
    public IActionResult ListWebhooks(string queue)
        => Ok(new { items = mqServer.GetWebhooks(queue).Select(o => WebhookDto.From(o)) });

    [HttpPut("queues/{queue}/webhooks/{webhook}")]
    public IActionResult PutWebhook(string queue, string webhook, [FromBody] WebhookSettingsDto settings)
    {
        if (string.IsNullOrWhiteSpace(settings.Url))
        {
            throw new ArgumentException("url is required.");
        }

        // A fresh settings instance supplies the default timeout and enabled flag when they are
        // omitted. MaxConcurrency and Headers pass through as given, including null.
        var defaults = new CMqWebhookSettings();

        var created = mqServer.PutWebhook(queue, webhook, new CMqWebhookSettings
        {
            Url = settings.Url,
            TimeoutSeconds = settings.TimeoutSeconds ?? defaults.TimeoutSeconds,
            MaxConcurrency = settings.MaxConcurrency,
            Headers = settings.Headers,
            Enabled = settings.Enabled ?? defaults.Enabled,
        }, out string? newSecret);

        // A non-null secret comes back from the server alongside the webhook, and is then returned
        // once with a 201. Otherwise the reply is 200 without a secret.
        return newSecret != null
            ? StatusCode(StatusCodes.Status201Created, WebhookDto.From(created, newSecret))
            : Ok(WebhookDto.From(created));
    }

    [HttpGet("queues/{queue}/webhooks/{webhook}")]
    public IActionResult GetWebhook(string queue, string webhook)
        => mqServer.GetWebhook(queue, webhook) is { } found
            ? Ok(WebhookDto.From(found))
            : Problems.NotFound("webhook_not_found", $"Webhook not found: [{webhook}].");

    [HttpDelete("queues/{queue}/webhooks/{webhook}")]
    public IActionResult DeleteWebhook(string queue, string webhook)
    {
        mqServer.DeleteWebhook(queue, webhook);
        return NoContent();
    }

    [HttpPost("queues/{queue}/webhooks/{webhook}/rotate-secret")]
    public IActionResult RotateWebhookSecret(string queue, string webhook)
        => mqServer.RotateWebhookSecret(queue, webhook) is { } secret
            ? Ok(new { secret })
            : Problems.NotFound("webhook_not_found", $"Webhook not found: [{webhook}].");

    #endregion

    #region Consumers.

    [HttpGet("queues/{queue}/consumers")]
    public IActionResult ListConsumers(string queue)
    {
        // A null subscriber list is treated as empty.
        var subscribers = mqServer.GetSubscribers(queue) ?? [];

        // Groups subscriptions by consumer id. Each group takes its name and kind from its first
        // entry, falling back to the subscriber id when there is no name, and counts its entries
        // as connections.
        var items = subscribers
            .GroupBy(x => x.ConsumerId)
            .Select(o => new ConsumerDto
            {
                Name = o.First().ConsumerName ?? o.First().SubscriberId.ToString(),
                Kind = o.First().TransportName,
                Connections = o.Count(),
            })
            .OrderBy(o => o.Name, StringComparer.Ordinal);

        return Ok(new { items });
    }

    [HttpDelete("queues/{queue}/consumers/{consumer}")]
    public IActionResult DeleteConsumer(string queue, string consumer)
    {
        // Removes a lease consumer by that name first, then also handles subscribers that match by
        // name or by subscriber id, where the id is compared without regard to case.
        mqServer.RemoveLeaseConsumer(queue, consumer);

        var subscribers = mqServer.GetSubscribers(queue) ?? [];
        foreach (var subscriber in subscribers)
        {
            bool matches = subscriber.ConsumerName == consumer
                || subscriber.SubscriberId.ToString().Equals(consumer, StringComparison.OrdinalIgnoreCase);

            if (!matches)
            {
                continue;
            }

            // The transport decides how a match is removed: lease consumers by name, webhooks by
            // deleting the webhook, and all others by unsubscribing.
            if (subscriber.TransportName == "lease" && subscriber.ConsumerName != null)
            {
                mqServer.RemoveLeaseConsumer(queue, subscriber.ConsumerName);
            }
            else if (subscriber.TransportName == "webhook" && subscriber.ConsumerName != null)
            {
                mqServer.DeleteWebhook(queue, subscriber.ConsumerName);
            }
            else
            {
                mqServer.Unsubscribe(subscriber.SubscriberId, queue);
            }
        }

        // Returns 204 even when nothing matched.
        return NoContent();
    }

    #endregion

    /// <summary>
    /// A missing or null property gives null, and any other non-string value throws with the
    /// property name.
    /// </summary>
    private static string? GetString(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new ArgumentException(name + " must be a string.");
        }

        return value.GetString();
    }
}
