/*
 * Checks the Razor pages end to end: the queue page's markup, scripts and static assets, how the
 * queues and messages pages list what the engine holds, HTML encoding of names in errors and
 * links, and the JSON the queue page's handlers answer with.
 */
namespace CatMQ.Service.Tests;

public class PageTests
{
    [Fact]
    public async Task QueuePageRendersItsScriptsOrTheError()
    {
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put("/api/v1/queues/orders");

        // The page carries the chart handler's URL for its script, and each asset it refers to
        // must appear quoted in the page and be served non-empty.
        string page = await client.GetStringAsync("/queue/orders");
        Assert.Contains("<title>orders Queue</title>", page);
        Assert.Contains("<canvas id=\"queueChart\"", page);
        Assert.Contains("window.chartDataUrl = '/queue/orders?handler=ChartData'", page);
        Assert.Contains("/lib/chartjs/queueChart.js?v=", page);
        Assert.Contains("/lib/chartjs/chart.umd.min.js", page);
        Assert.Contains("Chart", await client.GetStringAsync("/lib/chartjs/chart.umd.min.js"));
        foreach (string file in new[] { "/lib/bootstrap/bootstrap.min.css", "/lib/bootstrap-icons/bootstrap-icons.min.css", "/lib/bootstrap/bootstrap.bundle.min.js" })
        {
            Assert.Contains($"\"{file}\"", page);
            Assert.NotEmpty(await client.GetByteArrayAsync(file));
        }
        Assert.NotEmpty(await client.GetByteArrayAsync("/lib/bootstrap-icons/fonts/bootstrap-icons.woff2"));
        Assert.Contains("function fmt(", await client.GetStringAsync("/js/site.js"));
        // An existing queue renders no error alert.
        Assert.DoesNotContain("alert-danger", page);

        // The route value decodes to <b>, which the error text shows encoded.
        Assert.Contains("The queue '&lt;b&gt;' does not exist.", await client.GetStringAsync("/queue/%3Cb%3E"));
        // %23 is an encoded #, which stays encoded in the link to the messages page so it is not
        // read as a fragment.
        await client.Put("/api/v1/queues/a%23b");
        Assert.Contains("href=\"/messages/a%23b\"", await client.GetStringAsync("/queue/a%23b"));
    }

    [Fact]
    public async Task QueuesAndMessagesPagesListWhatTheEngineHolds()
    {
        using var service = new Service();
        var client = service.CreateClient();
        // A new service starts with no queues.
        Assert.Contains("No queues.", await client.GetStringAsync("/Queues"));
        await client.Put("/api/v1/queues/orders");
        await client.Put("/api/v1/queues/alpha");
        await client.Publish("orders", new { body = 1, messageType = "first" });
        await client.Publish("orders", new { body = 2, messageType = "second" });

        string queues = await client.GetStringAsync("/Queues");
        // alpha is listed before orders, and orders shows the count 2 in the right-aligned cell
        // after its link.
        Assert.Matches(@"<a href=""/queue/alpha"">alpha</a>(.|\n)*<a href=""/queue/orders"">orders</a></td>\s*<td class=""text-end"">2</td>", queues);

        string messages = await client.GetStringAsync("/messages/orders");
        Assert.Contains("<td>first</td>", messages);
        Assert.Contains("<td>second</td>", messages);
        // The messages page encodes the quotes too, as &#x27;, where the queue page shows them
        // plain.
        Assert.Contains("The queue &#x27;&lt;b&gt;&#x27; does not exist.", await client.GetStringAsync("/messages/%3Cb%3E"));
    }

    [Fact]
    public async Task HandlersAnswerTheFieldsThePageReads()
    {
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put("/api/v1/queues/orders", new { maxDeliveryAttempts = 3 });
        await client.Publish("orders", new { body = 1 });
        // One receive leaves one outstanding delivery and one subscriber, the values the QueueData
        // check expects.
        await client.Post("/api/v1/queues/orders/messages/receive", new { consumer = "worker", waitSeconds = 0 });

        var data = await client.Get("/queue/orders?handler=QueueData");
        // maxDeliveryAttempts comes back as the string "3".
        Assert.Equal(("Ephemeral", "3", 1, 1, 1), (data.GetProperty("persistenceScheme").GetString(), data.GetProperty("maxDeliveryAttempts").GetString(),
            data.GetProperty("queueDepth").GetInt32(), data.GetProperty("currentOutstandingDeliveries").GetInt32(), data.GetProperty("currentSubscriberCount").GetInt32()));

        // The lease consumer's name shows as the subscriber's remotePeer, with one attempted
        // delivery, and its id parses as a GUID.
        var subscriber = (await client.Get("/queue/orders?handler=QueueSubscribers&queueName=orders"))[0];
        Assert.Equal(("worker", 1), (subscriber.GetProperty("remotePeer").GetString(), subscriber.GetProperty("attemptedDeliveryCount").GetInt32()));
        Assert.True(Guid.TryParse(subscriber.GetProperty("subscriberId").GetString(), out _));

        // The history is sampled every 5 seconds.
        var chart = await client.Get("/queue/orders?handler=ChartData");
        // Polls every 100 ms for up to 70 tries, about 7 seconds, until a first sample appears.
        for (int i = 0; i < 70 && chart.GetProperty("labels").GetArrayLength() == 0; i++)
        {
            await Task.Delay(100);
            chart = await client.Get("/queue/orders?handler=ChartData");
        }
        var datasets = chart.GetProperty("datasets");
        // The first sample shows depth 1 and, in the second dataset, one outstanding delivery.
        Assert.Equal(("Depth", 1), (datasets[0].GetProperty("label").GetString(), datasets[0].GetProperty("data")[0].GetInt32()));
        Assert.Equal(1, datasets[1].GetProperty("data")[0].GetInt32());
    }
}
