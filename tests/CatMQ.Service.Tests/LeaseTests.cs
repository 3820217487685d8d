/*
 * Drives the lease-based HTTP API end to end: receiving under a lease, acknowledging with each
 * disposition, extending and lapsing leases, waiting receives, AllConsumers fan-out, queue limits
 * and consumer removal. Receive, Ack and Stats wrap the receive, ack and queue endpoints, while
 * Post, Get, Put, Publish, Json and Code are extensions used as they stand. Each test builds its
 * own Service, which is why the serial numbers the tests expect start at 1.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace CatMQ.Service.Tests;

public class LeaseTests
{
    private const string API = "/api/v1";

    /// <summary>
    /// By default leases up to 10 messages for 60 seconds without waiting; the items array comes
    /// back empty when nothing is due.
    /// </summary>
    private static async Task<JsonElement> Receive(HttpClient client, string queue, string consumer, int max = 10, int waitSeconds = 0, int leaseSeconds = 60)
        => (await client.Post($"{API}/queues/{queue}/messages/receive", new { consumer, max, waitSeconds, leaseSeconds })).GetProperty("items");

    /// <summary>
    /// The lease id read from the received message picks the lease; deferSeconds goes as null
    /// unless a defer is asked for.
    /// </summary>
    private static Task<HttpResponseMessage> Ack(HttpClient client, JsonElement message, string disposition, int? deferSeconds = null)
        => client.PostAsJsonAsync($"{API}/leases/{message.GetProperty("leaseId").GetString()}/ack", new { disposition, deferSeconds });

    private static async Task<JsonElement> Stats(HttpClient client, string queue)
        => (await client.Get($"{API}/queues/{queue}")).GetProperty("stats");

    [Fact]
    public async Task ReceivedMessageIsAcknowledgedAsConsumed()
    {
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put($"{API}/queues/q");
        await client.Publish("q", new { body = new { n = 1 } });

        // A first receive is delivery attempt 1 and leaves one outstanding delivery until it is
        // acknowledged.
        var message = (await Receive(client, "q", "worker"))[0];
        Assert.Equal(1, message.GetProperty("body").GetProperty("n").GetInt32());
        Assert.Equal(1, message.GetProperty("deliveryAttempt").GetInt32());
        Assert.Equal(1, (await Stats(client, "q")).GetProperty("outstandingDeliveries").GetInt32());
        // A leased message is out for delivery and cannot be deleted.
        Assert.Equal("message_in_delivery", (await (await client.DeleteAsync($"{API}/queues/q/messages/1")).Json()).Code());

        // A consumed ack answers 204 and removes the message, so depth falls to 0 and
        // deliveredCount, a string in this API, reads "1".
        Assert.Equal(HttpStatusCode.NoContent, (await Ack(client, message, "consumed")).StatusCode);
        var stats = await Stats(client, "q");
        Assert.Equal(0, stats.GetProperty("depth").GetInt32());
        Assert.Equal("1", stats.GetProperty("deliveredCount").GetString());
        // The ack ended the lease, so acknowledging it again finds no lease.
        Assert.Equal("lease_not_found", (await (await Ack(client, message, "consumed")).Json()).Code());
        // A consumer name with a space is refused as an invalid request.
        Assert.Equal("invalid_request", (await client.Post($"{API}/queues/q/messages/receive", new { consumer = "bad name" })).Code());
    }

    [Fact]
    public async Task DispositionsRedeliverRemoveOrDeadLetter()
    {
        using var service = new Service();
        var client = service.CreateClient();
        // An empty deadLetter object still gives the queue a dead-letter queue, read below as
        // q.dlq.
        await client.Put($"{API}/queues/q", new { consumptionScheme = "firstConsumer", deadLetter = new { } });
        for (int i = 1; i <= 4; i++)
        {
            await client.Publish("q", new { body = i });
        }
        // All four are leased at once; message 5 is published after, deferred a second, so it is
        // not among them.
        var leased = await Receive(client, "q", "w");
        Assert.Equal(4, leased.GetArrayLength());
        await client.Publish("q", new { body = 5, deferSeconds = 1 });

        // Each lease gets its own disposition: 1 goes back for redelivery, 2 waits a second, 3 is
        // removed and 4 moves to the dead-letter queue.
        await Ack(client, leased[0], "notConsumed");
        await Ack(client, leased[1], "defer", deferSeconds: 1);
        await Ack(client, leased[2], "drop");
        await Ack(client, leased[3], "deadLetter");
        // An unknown disposition is refused as invalid_request even for a lease already
        // acknowledged, so the request is checked before the lease is looked up.
        Assert.Equal("invalid_request", (await (await Ack(client, leased[0], "later")).Json()).Code());

        // Only message 1 is due now, as 2 and 5 are deferred and 3 and 4 gone, and this second
        // receive is its delivery attempt 2.
        var again = await Receive(client, "q", "w");
        Assert.Equal("1", again[0].GetProperty("serialNumber").GetString());
        Assert.Equal(2, again[0].GetProperty("deliveryAttempt").GetInt32());
        Assert.Equal(1, again.GetArrayLength());
        var stats = await Stats(client, "q");
        Assert.Equal(("1", "1", "1"), (stats.GetProperty("droppedCount").GetString(), stats.GetProperty("deadLetteredCount").GetString(),
            stats.GetProperty("deferredCount").GetString()));

        // After 1.2 seconds both deferrals have passed, and 2 and 5 come back in serial order.
        await Task.Delay(1200);
        Assert.Equal(["2", "5"], (await Receive(client, "q", "w")).EnumerateArray().Select(o => o.GetProperty("serialNumber").GetString()));

        // The dead-lettered message keeps its body 4 but is serial number 1 in q.dlq.
        Assert.Equal(4, (await client.Get($"{API}/queues/q.dlq/messages/1")).GetProperty("body").GetInt32());
        // Redrive moves it back to q, where it comes out as serial 6, after the five already used.
        Assert.Equal(1, (await client.Post($"{API}/queues/q/redrive", new { })).GetProperty("movedCount").GetInt32());
        Assert.Equal(0, (await Stats(client, "q.dlq")).GetProperty("depth").GetInt32());
        Assert.Equal("6", (await Receive(client, "q", "w"))[0].GetProperty("serialNumber").GetString());
    }

    [Fact]
    public async Task ExpiredLeaseIsRefusedAndItsMessageRedelivered()
    {
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put($"{API}/queues/q");
        await client.Publish("q", new { body = 1 });
        await client.Publish("q", new { body = 2 });
        // One-second leases; only the second is extended, to 60 seconds, so its new expiry is well
        // over 30 seconds past the old one.
        var leased = await Receive(client, "q", "w", leaseSeconds: 1);
        var extended = await client.Post($"{API}/leases/{leased[1].GetProperty("leaseId").GetString()}/extend", new { leaseSeconds = 60 });
        Assert.True(extended.GetProperty("expiresUtc").GetDateTime() > leased[1].GetProperty("leaseExpiresAt").GetDateTime().AddSeconds(30));

        // After 1.5 seconds the first lease has lapsed: ack and extend both answer lease_expired,
        // and the lapse counts as one failed delivery.
        await Task.Delay(1500);
        Assert.Equal("lease_expired", (await (await Ack(client, leased[0], "consumed")).Json()).Code());
        Assert.Equal("lease_expired", (await client.Post($"{API}/leases/{leased[0].GetProperty("leaseId").GetString()}/extend", new { leaseSeconds = 5 })).Code());
        Assert.Equal("1", (await Stats(client, "q")).GetProperty("failedCount").GetString());

        // The batch ack answers per item in request order, so one lapsed, one unknown and one live
        // lease give three statuses rather than failing the whole call.
        var results = (await client.Post($"{API}/leases/ack", new
        {
            acks = new[]
            {
                new { leaseId = leased[0].GetProperty("leaseId").GetString(), disposition = "consumed" },
                new { leaseId = "unknown", disposition = "consumed" },
                new { leaseId = leased[1].GetProperty("leaseId").GetString(), disposition = "consumed" },
            }
        })).GetProperty("results");
        Assert.Equal(["leaseExpired", "notFound", "acked"], results.EnumerateArray().Select(o => o.GetProperty("status").GetString()));

        // The lapsed message, body 1, is delivered again as attempt 2.
        var again = (await Receive(client, "q", "w"))[0];
        Assert.Equal((1, 2), (again.GetProperty("body").GetInt32(), again.GetProperty("deliveryAttempt").GetInt32()));
    }

    [Fact]
    public async Task WaitingReceiveReturnsWhenAMessageIsPublished()
    {
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put($"{API}/queues/q");
        // With nothing queued, a one-second wait ends empty.
        Assert.Equal(0, (await Receive(client, "q", "w", waitSeconds: 1)).GetArrayLength());

        var clock = Stopwatch.StartNew();
        // Not awaited yet: the receive waits up to 20 seconds, the publish comes 300 ms later, and
        // the under-5-seconds check shows it returned on the publish rather than at the timeout.
        var waiting = Receive(client, "q", "w", waitSeconds: 20);
        await Task.Delay(300);
        await client.Publish("q", new { body = 1 });
        Assert.Equal(1, (await waiting).GetArrayLength());
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task AllConsumersGetTheMessageUntilEachIsDone()
    {
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put($"{API}/queues/q", new { consumptionScheme = "allConsumers" });
        // Receiving once before the publish makes a and b consumers of the queue, so the message
        // is due to both.
        await Receive(client, "q", "a");
        await Receive(client, "q", "b");
        await client.Publish("q", new { body = 1 });

        var a = (await Receive(client, "q", "a"))[0];
        var b = (await Receive(client, "q", "b"))[0];
        Assert.Equal(a.GetProperty("messageId").GetString(), b.GetProperty("messageId").GetString());
        // After a consumes, the message stays for b: depth is still 1 and a gets nothing more.
        await Ack(client, a, "consumed");
        Assert.Equal(1, (await Stats(client, "q")).GetProperty("depth").GetInt32());
        Assert.Equal(0, (await Receive(client, "q", "a")).GetArrayLength());
        // NotInterested from b also ends its part, and with both done the message leaves the
        // queue.
        await Ack(client, b, "notInterested");
        Assert.Equal(0, (await Stats(client, "q")).GetProperty("depth").GetInt32());
    }

    [Fact]
    public async Task LimitsBoundDeliveriesAndDeadLetterByAttemptsAndAge()
    {
        using var service = new Service();
        var client = service.CreateClient();
        // One outstanding delivery, one attempt and one second of age, with a dead-letter queue to
        // catch what these limits remove.
        await client.Put($"{API}/queues/q", new { maxOutstandingDeliveries = 1, maxDeliveryAttempts = 1, maxMessageAgeSeconds = 1, deadLetter = new { } });
        await client.Publish("q", new { body = 1 });
        await client.Publish("q", new { body = 2 });

        var leased = await Receive(client, "q", "w");
        // MaxOutstandingDeliveries 1 leases only one of the two messages.
        Assert.Equal(1, leased.GetArrayLength());
        // With MaxDeliveryAttempts 1, a single notConsumed uses up the message's attempts and
        // sends it to q.dlq.
        await Ack(client, leased[0], "notConsumed");
        Assert.Equal(1, (await Stats(client, "q.dlq")).GetProperty("depth").GetInt32());

        // After 1.5 seconds message 2 is over its one-second age: it leaves q, counts as expired
        // and becomes the second entry in q.dlq.
        await Task.Delay(1500);
        Assert.Equal(0, (await Stats(client, "q")).GetProperty("depth").GetInt32());
        Assert.Equal("1", (await Stats(client, "q")).GetProperty("expiredCount").GetString());
        Assert.Equal(2, (await Stats(client, "q.dlq")).GetProperty("depth").GetInt32());

        // A 60-second throttle: the first message is received and consumed, and the second is then
        // held back though it is due.
        await client.Put($"{API}/queues/throttled", new { deliveryThrottleMilliseconds = 60000 });
        await client.Publish("throttled", new { body = 1 });
        await client.Publish("throttled", new { body = 2 });
        await Ack(client, (await Receive(client, "throttled", "w"))[0], "consumed");
        Assert.Equal(0, (await Receive(client, "throttled", "w")).GetArrayLength());
    }

    [Fact]
    public async Task ConsumersAreListedAndARemovedOneReleasesItsLeases()
    {
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put($"{API}/queues/q", new { consumptionScheme = "firstConsumer" });
        await client.Publish("q", new { body = 1 });
        // a leases the only message, so b's receive gets nothing but still makes b a listed
        // consumer.
        Assert.Equal(1, (await Receive(client, "q", "a")).GetArrayLength());
        await Receive(client, "q", "b");

        var consumers = (await client.Get($"{API}/queues/q/consumers")).GetProperty("items");
        // Listed by name in the order a, b, and a lease consumer has kind lease.
        Assert.Equal(["a", "b"], consumers.EnumerateArray().Select(o => o.GetProperty("name").GetString()));
        Assert.Equal("lease", consumers[0].GetProperty("kind").GetString());

        // Deleting a ends its lease, and the message it held can at once be received by b.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{API}/queues/q/consumers/a")).StatusCode);
        Assert.Equal(1, (await client.Get($"{API}/queues/q/consumers")).GetProperty("items").GetArrayLength());
        Assert.Equal(1, (await Receive(client, "q", "b")).GetArrayLength());
    }
}
