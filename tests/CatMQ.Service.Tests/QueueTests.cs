/*
 * Runs the queue service's HTTP API end to end, each test starting its own host over a fresh data
 * folder through Service and calling it with the Http extension helpers. A test typically creates
 * a queue with PUT, publishes with Publish, then reads JSON answers with Get or Json and problem
 * codes with Code. Later steps often name messages by serial number, and the tests expect those
 * numbers to count from 1 in publish order. The restart test shares one data folder between two
 * Service instances to see what a persistent queue carries over.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace CatMQ.Service.Tests;

public class QueueTests
{
    /// <summary>
    /// Prefix for every route here; Http.Publish writes the same prefix inline, so both must change
    /// together.
    /// </summary>
    private const string API = "/api/v1";

    [Fact]
    public async Task HealthAndGarbageCollection()
    {
        // Created without a path, so disposing the factory also deletes its temporary data folder.
        using var service = new Service();
        var client = service.CreateClient();

        Assert.Equal("ok", (await client.Get($"{API}/health")).GetProperty("status").GetString());
        // Raw PostAsync is used because a 204 has an empty body, which the Post helper would try
        // to parse as JSON.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync($"{API}/system/gc", null)).StatusCode);
    }

    [Fact]
    public async Task AccountsAndApiKeysAreDeletedFromAccountsJson()
    {
        using var service = new Service();
        var client = service.CreateClient();
        Guid account = Guid.NewGuid(), key = Guid.NewGuid();
        var others = Enumerable.Range(0, 20).Select(_ => Guid.NewGuid()).ToList();
        // The file is written after CreateClient has started the host, so the deletes below expect
        // these accounts to be read from this file.
        Directory.CreateDirectory(service.DataPath);
        // Builds a JSON array of one account holding one API key, followed by 20 accounts with
        // only an id, each prefixed by a comma; with two others x and y it reads
        // [{"id":"A","apiKeys":[{"id":"K"}]},{"id":"x"},{"id":"y"}].
        File.WriteAllText(Path.Combine(service.DataPath, "accounts.json"),
            $$"""[{"id":"{{account}}","apiKeys":[{"id":"{{key}}"}]}{{string.Concat(others.Select(o => $$""",{"id":"{{o}}"}"""))}}]""");

        // Deletions at the same moment each keep the others'.
        await Task.WhenAll(others.Select(o => client.DeleteAsync($"{API}/accounts/{o}")));

        // Each delete is sent twice: the first answers 204, and the repeat's problem body must
        // carry the not-found code for the key and then for the account.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{API}/accounts/{account}/api-keys/{key}")).StatusCode);
        Assert.Equal("api_key_not_found", (await (await client.DeleteAsync($"{API}/accounts/{account}/api-keys/{key}")).Json()).Code());
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{API}/accounts/{account}")).StatusCode);
        Assert.Equal("account_not_found", (await (await client.DeleteAsync($"{API}/accounts/{account}")).Json()).Code());
        // Exactly "[]" means none of the 20 concurrent deletes undid another's removal.
        Assert.Equal("[]", File.ReadAllText(Path.Combine(service.DataPath, "accounts.json")));
    }

    [Fact]
    public async Task QueuesAreListedInPagesByName()
    {
        using var service = new Service();
        var client = service.CreateClient();
        // Names are created out of order so that the listing order below must come from sorting.
        foreach (var name in new[] { "b", "A", "c" })
        {
            await client.Put($"{API}/queues/{name}");
        }

        var first = await client.Get($"{API}/queues?limit=2");
        // A limit of 2 over three queues yields the first two names and a nextCursor string that
        // is passed back unchanged.
        Assert.Equal(["A", "b"], first.GetProperty("items").EnumerateArray().Select(o => o.GetProperty("name").GetString()));
        var second = await client.Get($"{API}/queues?limit=2&cursor={first.GetProperty("nextCursor").GetString()}");
        Assert.Equal("c", second.GetProperty("items")[0].GetProperty("name").GetString());
        // A null nextCursor marks the last page.
        Assert.Equal(JsonValueKind.Null, second.GetProperty("nextCursor").ValueKind);

        // GetAsync is used here so the status and content-type header can be checked along with
        // the problem code.
        var badLimit = await client.GetAsync($"{API}/queues?limit=0");
        Assert.Equal(HttpStatusCode.BadRequest, badLimit.StatusCode);
        Assert.Equal("application/problem+json", badLimit.Content.Headers.ContentType.MediaType);
        Assert.Equal("invalid_request", (await badLimit.Json()).Code());
    }

    [Fact]
    public async Task QueueIsCreatedUpdatedPatchedAndDeletedWithItsDeadLetterQueue()
    {
        using var service = new Service();
        var client = service.CreateClient();

        var created = await client.Put($"{API}/queues/Orders", new { maxDepth = 5, maxDeliveryAttempts = 3, deadLetter = new { maxMessageAgeSeconds = 60 } });
        // The first PUT of a name creates the queue and answers 201; a later PUT of the same name
        // answers 200.
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var dto = await created.Json();
        // Fields the request left out come back filled: ephemeral persistence and 100 outstanding
        // deliveries.
        Assert.Equal("ephemeral", dto.GetProperty("settings").GetProperty("persistence").GetString());
        Assert.Equal(100, dto.GetProperty("settings").GetProperty("maxOutstandingDeliveries").GetInt32());

        // The deadLetter object creates a second queue named with ".dlq" appended, carrying the
        // settings given inside that object.
        var deadLetter = await client.Get($"{API}/queues/Orders.dlq");
        Assert.True(deadLetter.GetProperty("isDeadLetter").GetBoolean());
        Assert.Equal(60, deadLetter.GetProperty("settings").GetProperty("maxMessageAgeSeconds").GetInt32());

        // Names are compared without case, and the queue keeps the name it was created with.
        var updated = await client.Put($"{API}/queues/orders", new { maxDepth = 7, deadLetter = new { } });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        Assert.Equal("Orders", (await updated.Json()).GetProperty("name").GetString());

        var persistence = await client.Put($"{API}/queues/orders", new { persistence = "persistent" });
        // Persistence is fixed once the queue exists, so asking to change it is a 409 conflict.
        Assert.Equal(HttpStatusCode.Conflict, persistence.StatusCode);
        Assert.Equal("queue_persistence_immutable", (await persistence.Json()).Code());

        // In PATCH, an explicit null clears maxDepth, while maxDeliveryAttempts is set to the new
        // value.
        var patched = await (await client.PatchAsJsonAsync($"{API}/queues/orders", new { maxDepth = (int?)null, maxDeliveryAttempts = 4 })).Json();
        Assert.Equal(JsonValueKind.Null, patched.GetProperty("settings").GetProperty("maxDepth").ValueKind);
        Assert.Equal(4, patched.GetProperty("settings").GetProperty("maxDeliveryAttempts").GetInt32());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{API}/queues/orders")).StatusCode);
        var missing = await client.GetAsync($"{API}/queues/orders");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("queue_not_found", (await missing.Json()).Code());
        // Deleting the queue also removes its dead-letter queue.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{API}/queues/orders.dlq")).StatusCode);
    }

    [Fact]
    public async Task MessagesArePublishedInTheirBodyFormsAndListedInPages()
    {
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put($"{API}/queues/q");

        // The JSON-object body is sent as is; the returned id is checked against the listing
        // below.
        string json = await client.Publish("q", new { body = new { a = 1 }, messageType = "order" });
        await client.Publish("q", new { body = "plain", contentType = "text/plain", deferSeconds = 60 });
        // A binary body is sent as base64 together with custom headers.
        await client.Publish("q", new { bodyBase64 = "aGVsbG8=", contentType = "application/octet-stream", headers = new { h = "v" } });

        // With includeBody=true the listing carries bodies; items follow publish order, so item 0
        // is the JSON message and item 1 the deferred text.
        var first = await client.Get($"{API}/queues/q/messages?limit=2&includeBody=true");
        var items = first.GetProperty("items");
        Assert.Equal(json, items[0].GetProperty("messageId").GetString());
        Assert.Equal(1, items[0].GetProperty("body").GetProperty("a").GetInt32());
        Assert.Equal("order", items[0].GetProperty("messageType").GetString());
        Assert.Equal("plain", items[1].GetProperty("body").GetString());
        Assert.NotEqual(JsonValueKind.Null, items[1].GetProperty("deferredUntil").ValueKind);
        // The cursor is the serial number of the page's last item; passing cursor=2 resumes after
        // serial 2, so the next item is serial 3.
        Assert.Equal("2", first.GetProperty("nextCursor").GetString());

        var second = await client.Get($"{API}/queues/q/messages?limit=2&cursor=2");
        var binary = second.GetProperty("items")[0];
        Assert.Equal("3", binary.GetProperty("serialNumber").GetString());
        Assert.Equal("v", binary.GetProperty("headers").GetProperty("h").GetString());
        // Without includeBody the listing omits both body forms, while the single-message GET
        // below returns the base64 body.
        Assert.False(binary.TryGetProperty("bodyBase64", out _));
        Assert.False(binary.TryGetProperty("body", out _));
        Assert.Equal("aGVsbG8=", (await client.Get($"{API}/queues/q/messages/3")).GetProperty("bodyBase64").GetString());

        Assert.Equal("invalid_request", (await client.Get($"{API}/queues/q/messages?cursor=-1")).Code());
        // Setting body and bodyBase64 together is rejected with 400.
        var both = await client.PostAsJsonAsync($"{API}/queues/q/messages", new { body = "x", bodyBase64 = "eA==" });
        Assert.Equal(HttpStatusCode.BadRequest, both.StatusCode);
        Assert.Equal("queue_not_found", (await client.Post($"{API}/queues/nosuch/messages", new { body = 1 })).Code());
    }

    [Fact]
    public async Task BatchRejectsBadItemsBesideAcceptedOnesAndKeysAreIdempotent()
    {
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put($"{API}/queues/q");

        // The batch form answers one result per item, in request order; the empty text/plain body
        // is rejected while its neighbours are still accepted.
        var results = (await client.Post($"{API}/queues/q/messages", new
        {
            messages = new object[] { new { body = 1 }, new { body = "", contentType = "text/plain" }, new { body = 3 } }
        })).GetProperty("results");
        Assert.Equal(["accepted", "rejected", "accepted"], results.EnumerateArray().Select(o => o.GetProperty("status").GetString()));
        Assert.Equal("invalid_request", results[1].GetProperty("error").Code());

        // The same idempotency key sent twice yields "duplicate" and the first message's id.
        var once = (await client.Post($"{API}/queues/q/messages", new { body = 4, idempotencyKey = "k" })).GetProperty("results")[0];
        var twice = (await client.Post($"{API}/queues/q/messages", new { body = 4, idempotencyKey = "k" })).GetProperty("results")[0];
        Assert.Equal("duplicate", twice.GetProperty("status").GetString());
        Assert.Equal(once.GetProperty("messageId").GetString(), twice.GetProperty("messageId").GetString());
        // A depth of 3 means the two accepted batch items plus the one keyed message; neither the
        // rejected item nor the duplicate was stored.
        Assert.Equal(3, (await client.Get($"{API}/queues/q")).GetProperty("stats").GetProperty("depth").GetInt32());
    }

    [Fact]
    public async Task FullQueueAnswers429AndBatchItemsAreRejectedAsFull()
    {
        using var service = new Service();
        var client = service.CreateClient();
        // A maxDepth of 1 means the single publish below fills the queue.
        await client.Put($"{API}/queues/q", new { maxDepth = 1 });
        await client.Publish("q", new { body = 1 });

        // A single publish to the full queue fails the whole request with 429, Retry-After 1 and
        // queue_full.
        var full = await client.PostAsJsonAsync($"{API}/queues/q/messages", new { body = 2 });
        Assert.Equal(HttpStatusCode.TooManyRequests, full.StatusCode);
        Assert.Equal("1", full.Headers.RetryAfter.ToString());
        Assert.Equal("queue_full", (await full.Json()).Code());

        // In batch form the request still parses as JSON, and the failure is carried in the item's
        // error with status 429.
        var batch = await client.Post($"{API}/queues/q/messages", new { messages = new[] { new { body = 2 } } });
        Assert.Equal(429, batch.GetProperty("results")[0].GetProperty("error").GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task MessagesAreFetchedDeletedAndPurged()
    {
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put($"{API}/queues/q");
        // Serials 1 to 3 get bodies equal to their serial, so message 2 has body 2.
        for (int i = 1; i <= 3; i++)
        {
            await client.Publish("q", new { body = i });
        }

        Assert.Equal(2, (await client.Get($"{API}/queues/q/messages/2")).GetProperty("body").GetInt32());
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{API}/queues/q/messages/2")).StatusCode);
        // A deleted serial number is not answered with the next message.
        Assert.Equal("message_not_found", (await client.Get($"{API}/queues/q/messages/2")).Code());
        Assert.Equal("message_not_found", (await (await client.DeleteAsync($"{API}/queues/q/messages/2")).Json()).Code());
        // Serial 0 is never a message because numbering starts at 1.
        Assert.Equal("message_not_found", (await client.Get($"{API}/queues/q/messages/0")).Code());

        // DELETE on the messages collection purges the whole queue.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{API}/queues/q/messages")).StatusCode);
        Assert.Equal(0, (await client.Get($"{API}/queues/q")).GetProperty("stats").GetProperty("depth").GetInt32());
        // Serial numbers are never reused.
        await client.Publish("q", new { body = 4 });
        Assert.Equal("4", (await client.Get($"{API}/queues/q/messages")).GetProperty("items")[0].GetProperty("serialNumber").GetString());
    }

    [Fact]
    public async Task PersistentQueueKeepsSettingsAndMessagesAcrossARestart()
    {
        // Passing an explicit path makes the factory leave the folder on dispose, so both hosts
        // see it and the test deletes it at the end.
        string dataPath = Path.Combine(Path.GetTempPath(), "catmq-tests", Guid.NewGuid().ToString("N"));
        // The first host is disposed at the end of this block before the second one opens the same
        // folder.
        using (var service = new Service(dataPath))
        {
            var client = service.CreateClient();
            await client.Put($"{API}/queues/kept", new { persistence = "persistent", maxDepth = 5, deadLetter = new { } });
            await client.Put($"{API}/queues/lost");
            // The webhook is disabled, so its unreachable URL is never called.
            await client.Put($"{API}/queues/kept/webhooks/hook", new { url = "http://127.0.0.1:9/", enabled = false });
            await client.Publish("kept", new { body = 1 });
            await client.Publish("kept", new { body = "two", contentType = "text/plain" });
            await client.DeleteAsync($"{API}/queues/kept/messages/2");
            // waitSeconds 0 leases message 1 at once, and the defer disposition returns it to the
            // queue deferred by an hour.
            var leased = (await client.Post($"{API}/queues/kept/messages/receive", new { consumer = "w", waitSeconds = 0 })).GetProperty("items")[0];
            await client.PostAsJsonAsync($"{API}/leases/{leased.GetProperty("leaseId").GetString()}/ack", new { disposition = "defer", deferSeconds = 3600 });
        }

        using (var service = new Service(dataPath))
        {
            var client = service.CreateClient();
            var queue = await client.Get($"{API}/queues/kept");
            Assert.Equal(5, queue.GetProperty("settings").GetProperty("maxDepth").GetInt32());
            // A depth of 1 leaves only message 1, because message 2 was deleted before the
            // restart.
            Assert.Equal(1, queue.GetProperty("stats").GetProperty("depth").GetInt32());
            var kept = await client.Get($"{API}/queues/kept/messages/1");
            Assert.Equal(1, kept.GetProperty("body").GetInt32());
            Assert.NotEqual(JsonValueKind.Null, kept.GetProperty("deferredUntil").ValueKind);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"{API}/queues/kept.dlq")).StatusCode);
            // The ephemeral queue does not come back after the restart.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{API}/queues/lost")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"{API}/queues/kept/webhooks/hook")).StatusCode);

            await client.Publish("kept", new { body = 3 });
            // The new message gets serial 3, not 2, so the counter survives the restart past the
            // deleted message; cursor=1 skips message 1.
            Assert.Equal("3", (await client.Get($"{API}/queues/kept/messages?cursor=1")).GetProperty("items")[0].GetProperty("serialNumber").GetString());
        }
        Directory.Delete(dataPath, recursive: true);
    }
}
