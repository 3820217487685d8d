/*
 * Tests webhook delivery against a real HTTP listener on the loopback address. Receiver pushes
 * each request's body, content type, signature and serial headers onto a channel and answers with
 * its current Status; tests take requests in arrival order with Next. Each test creates a queue
 * and a webhook aimed at Receiver.Url, publishes, then checks what arrived, the signature computed
 * by Sign, or the webhook's recorded success and failure state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace CatMQ.Service.Tests;

/// <summary>
/// A webhook receiver on 127.0.0.1 that records each request and answers with <see cref="Status"/>.
/// </summary>
public sealed class Receiver : IDisposable
{
    private readonly HttpListener listener = new();
    /// <summary>
    /// Unbounded, so the listener loop's TryWrite always succeeds and never waits on a slow reader.
    /// </summary>
    public Channel<(string Body, string ContentType, string Signature, string Serial)> Requests { get; } = Channel.CreateUnbounded<(string, string, string, string)>();
    /// <summary>
    /// Read for each request, so it can be changed while the receiver runs.
    /// </summary>
    public int Status { get; set; } = 200;
    public string Url { get; }

    public Receiver()
    {
        // Port 0 lets the system pick a free port; the probe is stopped so HttpListener can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/hook/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        // The loop runs in the background until the listener stops listening; each request is
        // recorded before it is answered.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // A header that was not sent is recorded as null.
                Requests.Writer.TryWrite((body, context.Request.ContentType, context.Request.Headers["X-CatMQ-Signature"],
                    context.Request.Headers["X-CatMQ-Serial-Number"]));
                context.Response.StatusCode = Status;
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Fails with a cancellation if no request arrives within 10 seconds, so a missing delivery
    /// cannot hang the test.
    /// </summary>
    public async Task<(string Body, string ContentType, string Signature, string Serial)> Next()
        => await Requests.Reader.ReadAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);

    public void Dispose() => listener.Close();
}

public class WebhookTests
{
    private const string API = "/api/v1";

    /// <summary>
    /// Expected signature: HMAC-SHA256 of the UTF-8 body keyed by the UTF-8 secret, written as
    /// lower-case hex.
    /// </summary>
    private static string Sign(string secret, string body)
        => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body)));

    [Fact]
    public async Task PublishedMessagesArriveSignedWithTheWebhooksSecret()
    {
        using var receiver = new Receiver();
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put($"{API}/queues/q", new { consumptionScheme = "firstConsumer" });

        var created = await client.Put($"{API}/queues/q/webhooks/hook", new { url = receiver.Url });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        // The secret is returned when the webhook is created; the GET below must leave it out.
        string secret = (await created.Json()).GetProperty("secret").GetString();

        await client.Publish("q", new { body = "hello", contentType = "text/plain" });
        var first = await receiver.Next();
        // The first message on the queue carries serial number 1 in the header.
        Assert.Equal(("hello", "text/plain", "1"), (first.Body, first.ContentType, first.Serial));
        Assert.Equal(Sign(secret, "hello"), first.Signature);

        // After a rotation, the next delivery must be signed with the new secret rather than the
        // old one.
        string rotated = (await (await client.PostAsync($"{API}/queues/q/webhooks/hook/rotate-secret", null)).Json()).GetProperty("secret").GetString();
        Assert.NotEqual(secret, rotated);
        // A base64 body is delivered as its raw bytes, which read back here as the text "bytes".
        await client.Publish("q", new { bodyBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("bytes")) });
        var second = await receiver.Next();
        Assert.Equal(("bytes", Sign(rotated, "bytes")), (second.Body, second.Signature));

        // Gives the service time to record the delivery result before the webhook is read back.
        await Task.Delay(300);
        var webhook = await client.Get($"{API}/queues/q/webhooks/hook");
        Assert.NotEqual(System.Text.Json.JsonValueKind.Null, webhook.GetProperty("lastSuccessAt").ValueKind);
        Assert.False(webhook.TryGetProperty("secret", out _));
        // A depth of 0 means both delivered messages left the queue.
        Assert.Equal(0, (await client.Get($"{API}/queues/q")).GetProperty("stats").GetProperty("depth").GetInt32());

        var consumer = (await client.Get($"{API}/queues/q/consumers")).GetProperty("items")[0];
        Assert.Equal(("hook", "webhook"), (consumer.GetProperty("name").GetString(), consumer.GetProperty("kind").GetString()));
        // Deleting the consumer named after the webhook removes the webhook too.
        await client.DeleteAsync($"{API}/queues/q/consumers/hook");
        Assert.Equal("webhook_not_found", (await client.Get($"{API}/queues/q/webhooks/hook")).Code());
        Assert.Equal(0, (await client.Get($"{API}/queues/q/webhooks")).GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task FailedDeliveryIsRecordedAndTheMessageStays()
    {
        using var receiver = new Receiver { Status = 500 };
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put($"{API}/queues/q", new { maxDeliveryAttempts = 0 });
        await client.Put($"{API}/queues/q/webhooks/hook", new { url = receiver.Url });

        await client.Publish("q", new { body = 1 });
        // Two requests for one message show that a delivery answered with 500 is attempted again.
        await receiver.Next();
        await receiver.Next();

        var webhook = await client.Get($"{API}/queues/q/webhooks/hook");
        Assert.Contains("500", webhook.GetProperty("lastFailure").GetString());
        Assert.True(webhook.GetProperty("consecutiveFailures").GetInt32() >= 1);
        // The failed message stays queued, with depth 1.
        Assert.Equal(1, (await client.Get($"{API}/queues/q")).GetProperty("stats").GetProperty("depth").GetInt32());
    }

    [Fact]
    public async Task DisabledWebhookReceivesNothing()
    {
        using var receiver = new Receiver();
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put($"{API}/queues/q");
        await client.Put($"{API}/queues/q/webhooks/hook", new { url = receiver.Url });
        // A second PUT to the same webhook answers 200 and replaces it, this time disabled.
        var replaced = await client.Put($"{API}/queues/q/webhooks/hook", new { url = receiver.Url, enabled = false });
        Assert.Equal(HttpStatusCode.OK, replaced.StatusCode);

        await client.Publish("q", new { body = 1 });
        await Task.Delay(500);
        // Half a second with nothing on the channel is taken as no delivery attempt.
        Assert.False(receiver.Requests.Reader.TryRead(out _));
        Assert.Equal(1, (await client.Get($"{API}/queues/q")).GetProperty("stats").GetProperty("depth").GetInt32());
    }
}
