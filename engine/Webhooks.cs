/*
 * Manages HTTP webhooks as subscribers of a queue and pushes its messages to them. Each webhook is
 * kept in the queue's Webhooks by name as a CMqSubscriberDescriptor holding its descriptor,
 * settings and signing secret; the public methods read or change these under _lock and save the
 * queue after each change. PushWebhooks chooses for each message the webhooks to deliver it to,
 * starts a delivery for each and sends it on a background task. PushAsync posts it and then, back
 * under _lock, records the outcome and either settles the message as consumed or hands it to
 * Retry.
 */
using NTDLS.CatMQ.Server.Management;
using NTDLS.CatMQ.Shared;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace NTDLS.CatMQ.Server;

public class CMqWebhookSettings
{
    public string Url { get; set; }
    /// <summary>
    /// PushAsync turns this into the cancellation token for one call, so 30 cancels each POST after
    /// 30 seconds.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
    /// <summary>
    /// Null leaves the calls in flight bounded only by the queue's outstanding deliveries.
    /// </summary>
    public int? MaxConcurrency { get; set; }
    /// <summary>
    /// Extra request headers, added without validation; null adds none.
    /// </summary>
    public Dictionary<string, string> Headers { get; set; }
    /// <summary>
    /// A disabled webhook keeps its settings, but PushWebhooks skips it.
    /// </summary>
    public bool Enabled { get; set; } = true;
}

public class CMqWebhookDescriptor
{
    public string Name { get; set; }
    /// <summary>
    /// Not set on the stored descriptor; Describe fills it in on each copy it hands out.
    /// </summary>
    public string QueueName { get; set; }
    public CMqWebhookSettings Settings { get; set; }
    public DateTime? LastSuccessAt { get; set; }
    public DateTime? LastFailureAt { get; set; }
    public string LastFailure { get; set; }
    /// <summary>
    /// Reset to zero on a success and raised by one on each failure, so 3 means the last three
    /// calls failed.
    /// </summary>
    public int ConsecutiveFailures { get; set; }

    /// <summary>
    /// MemberwiseClone is shallow: the copy has its own status fields but shares the Settings
    /// object, and its Headers, with the original.
    /// </summary>
    internal CMqWebhookDescriptor Copy() => (CMqWebhookDescriptor)MemberwiseClone();
}

public partial class CMqServer
{
    /// <summary>
    /// No timeout of its own: a webhook's TimeoutSeconds alone bounds its calls.
    /// </summary>
    private static readonly HttpClient httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// 32 bytes from the cryptographic random generator, written as 64 lowercase hex characters.
    /// </summary>
    private static string NewSecret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Callers get a copy, so status written later by PushAsync does not change what they hold, and
    /// the queue name is set on the copy only.
    /// </summary>
    private static CMqWebhookDescriptor Describe(QueueState queue, CMqSubscriberDescriptor subscriber)
    {
        var webhook = subscriber.Webhook.Copy();
        webhook.QueueName = queue.Configuration.QueueName;
        return webhook;
    }

    public List<CMqWebhookDescriptor> GetWebhooks(string queueName)
    {
        lock (_lock)
        {
            var queue = Find(queueName);
            return queue.Webhooks.Values.Select(o => Describe(queue, o)).ToList();
        }
    }

    public CMqWebhookDescriptor GetWebhook(string queueName, string name)
    {
        lock (_lock)
        {
            var queue = Find(queueName);
            return queue.Webhooks.TryGetValue(name, out var subscriber) ? Describe(queue, subscriber) : null;
        }
    }

    /// <summary>
    /// Creates a webhook with a new secret, given back once through <paramref name="newSecret"/>,
    /// or replaces an existing webhook's settings and keeps its secret (newSecret null).
    /// </summary>
    public CMqWebhookDescriptor PutWebhook(string queueName, string name, CMqWebhookSettings settings, out string newSecret)
    {
        lock (_lock)
        {
            var queue = Find(queueName);
            newSecret = null;
            if (!queue.Webhooks.TryGetValue(name, out var subscriber))
            {
                newSecret = NewSecret();
                queue.Webhooks[name] = subscriber = new CMqSubscriberDescriptor
                {
                    ConsumerName = name,
                    Webhook = new CMqWebhookDescriptor { Name = name },
                    Secret = newSecret
                };
            }
            // The settings object is replaced whole, for new and existing webhooks alike; a push
            // already running keeps the settings it captured when it started.
            subscriber.Webhook.Settings = settings;
            SaveQueue(queue);
            return Describe(queue, subscriber);
        }
    }

    public string RotateWebhookSecret(string queueName, string name)
    {
        lock (_lock)
        {
            var queue = Find(queueName);
            if (!queue.Webhooks.TryGetValue(name, out var subscriber))
            {
                // An unknown name gives null rather than creating the webhook.
                return null;
            }
            // Pushes started after this are signed with the new secret; a push already running
            // captured the old one.
            subscriber.Secret = NewSecret();
            SaveQueue(queue);
            return subscriber.Secret;
        }
    }

    public void DeleteWebhook(string queueName, string name)
    {
        lock (_lock)
        {
            var queue = Find(queueName);
            // Remove with out takes the entry and hands back the subscriber that RemoveSubscriber
            // needs; an unknown name changes and saves nothing.
            if (queue.Webhooks.Remove(name, out var subscriber))
            {
                RemoveSubscriber(queue, subscriber);
                SaveQueue(queue);
            }
        }
    }

    /// <summary>
    /// Hands each enabled webhook the messages it is due: under FirstConsumer one webhook a message,
    /// chosen by the delivery scheme; under AllConsumers every webhook.
    /// </summary>
    private void PushWebhooks(QueueState queue, DateTime now)
    {
        // Disabled webhooks are left out before any message is looked at; with none left there is
        // nothing to push.
        var webhooks = queue.Webhooks.Values.Where(o => o.Webhook.Settings.Enabled).ToList();
        if (webhooks.Count == 0)
        {
            return;
        }

        foreach (var message in queue.Messages)
        {
            // A webhook is a candidate when it is below its MaxConcurrency, or has none (the
            // pattern is true for null), and CanDeliver allows this message to it; MaxConcurrency
            // 2 with InFlight 2 leaves it out.
            var candidates = webhooks
                .Where(o => (o.Webhook.Settings.MaxConcurrency is not int most || o.InFlight < most) && CanDeliver(queue, message, o, now))
                .ToList();
            // Under FirstConsumer the list is cut to one: Balanced takes the first webhook with
            // the fewest attempted deliveries, otherwise one is picked at random. With counts 5, 2
            // and 7, Balanced picks the second.
            if (candidates.Count > 0 && queue.Configuration.ConsumptionScheme == CMqConsumptionScheme.FirstConsumer)
            {
                candidates = [queue.Configuration.DeliveryScheme == CMqDeliveryScheme.Balanced
                    ? candidates.MinBy(o => o.AttemptedDeliveryCount)
                    : candidates[Random.Shared.Next(candidates.Count)]];
            }

            foreach (var subscriber in candidates)
            {
                // Checked before each delivery rather than once per call, and a no ends the whole
                // call, not only this message.
                if (!QueueCanDeliver(queue, now))
                {
                    return;
                }
                var delivery = StartDelivery(queue, message, subscriber, null, now, TimeSpan.Zero);
                // The message copy, settings and secret are taken here, so the background push
                // keeps these values even if PutWebhook replaces the settings or the secret is
                // rotated in the meantime.
                var (copy, settings, secret) = (message.Copy(), subscriber.Webhook.Settings, subscriber.Secret);
                // Run apart from this loop, which a push that fails at once would otherwise change under it.
                _ = Task.Run(() => PushAsync(delivery, copy, settings, secret));
            }
        }
    }

    /// <summary>
    /// POSTs one message to a webhook, signed with the hex HMAC-SHA256 of the body keyed with the
    /// secret; a 2xx answer consumes it, anything else is a failed delivery.
    /// </summary>
    private async Task PushAsync(Delivery delivery, CMqEnqueuedMessageDescriptor message, CMqWebhookSettings settings, string secret)
    {
        // Null means success; any failure text sends the message to Retry below.
        string failure = null;
        try
        {
            // The body goes out as raw bytes, base64 bodies decoded and others as UTF-8, and the
            // signature below is taken over these same bytes.
            var body = message.BodyIsBase64 ? Convert.FromBase64String(message.Body) : Encoding.UTF8.GetBytes(message.Body);
            using var request = new HttpRequestMessage(HttpMethod.Post, settings.Url) { Content = new ByteArrayContent(body) };
            // Set on the content headers, where Content-Type belongs, and without validation, so
            // an unusual value is passed on as is.
            request.Content.Headers.TryAddWithoutValidation("Content-Type", message.ContentType);
            foreach (var header in settings.Headers ?? [])
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            request.Headers.Add("X-CatMQ-Message-Id", message.MessageId.ToString());
            // The invariant culture keeps the numbers free of culture-specific formatting.
            request.Headers.Add("X-CatMQ-Serial-Number", message.SerialNumber.ToString(CultureInfo.InvariantCulture));
            request.Headers.Add("X-CatMQ-Delivery-Attempt", message.DeliveryAttempt.ToString(CultureInfo.InvariantCulture));
            if (message.MessageType != null)
            {
                request.Headers.TryAddWithoutValidation("X-CatMQ-Message-Type", message.MessageType);
            }
            // A receiver recomputes HMAC-SHA256 over the body it got, keyed with the same secret,
            // and compares it with this lowercase hex.
            request.Headers.Add("X-CatMQ-Signature", Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), body)));

            // With TimeoutSeconds 30 the token cancels the send after 30 seconds, which the catch
            // below reports as a timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(settings.TimeoutSeconds));
            using var response = await httpClient.SendAsync(request, timeout.Token);
            // Any status outside 200 to 299 fails, recorded with its code and reason, such as
            // "HTTP 503 Service Unavailable".
            if (!response.IsSuccessStatusCode)
            {
                failure = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
            }
        }
        catch (Exception ex)
        {
            // Only the timeout token is passed, so a cancellation is taken as a timeout; other
            // errors, such as bad base64 or a refused connection, keep their own message.
            failure = ex is OperationCanceledException ? "The call timed out." : ex.Message;
        }

        // The outcome is recorded under _lock, since the webhook status, counters and queue
        // messages are also changed by the methods above, which hold it.
        lock (_lock)
        {
            // A delivery that ended meanwhile (queue purged or deleted, webhook removed) is dropped.
            if (!EndDelivery(delivery))
            {
                return;
            }
            var (queue, subscriber, webhook) = (delivery.Queue, delivery.Subscriber, delivery.Subscriber.Webhook);
            // A success ends the failure streak and settles the message as consumed by this
            // webhook.
            if (failure == null)
            {
                webhook.LastSuccessAt = DateTime.UtcNow;
                webhook.ConsecutiveFailures = 0;
                subscriber.SuccessfulDeliveryCount++;
                queue.Stats.DeliveredMessageCount++;
                Settle(queue, delivery.Message, subscriber, CMqConsumeResult.Consumed());
            }
            else
            {
                // A failure keeps when and why it happened and goes to Retry rather than being
                // settled.
                webhook.LastFailureAt = DateTime.UtcNow;
                webhook.LastFailure = failure;
                webhook.ConsecutiveFailures++;
                subscriber.FailedDeliveryCount++;
                queue.Stats.FailedDeliveryCount++;
                Retry(queue, delivery.Message);
            }
        }
    }
}
