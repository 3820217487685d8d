namespace CatMQ.Service.Tests;

public class PageTests
{
    [Fact]
    public async Task QueuePageRendersItsScriptsOrTheError()
    {
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put("/api/v1/queues/orders");

        string page = await client.GetStringAsync("/queue/orders");
        Assert.Contains("<title>orders Queue</title>", page);
        Assert.Contains("<canvas id=\"queueChart\"", page);
        Assert.Contains("window.chartDataUrl = '/queue/orders?handler=ChartData'", page);
        Assert.Contains("/lib/chartjs/queueChart.js?v=", page);
        Assert.Contains("/lib/chartjs/chart.umd.min.js", page);
        Assert.Contains("Chart", await client.GetStringAsync("/lib/chartjs/chart.umd.min.js"));
        Assert.Contains("function fmt(", await client.GetStringAsync("/js/site.js"));
        Assert.DoesNotContain("alert-danger", page);

        Assert.Contains("The queue '&lt;b&gt;' does not exist.", await client.GetStringAsync("/queue/%3Cb%3E"));
    }

    [Fact]
    public async Task HandlersAnswerTheFieldsThePageReads()
    {
        using var service = new Service();
        var client = service.CreateClient();
        await client.Put("/api/v1/queues/orders", new { maxDeliveryAttempts = 3 });
        await client.Publish("orders", new { body = 1 });
        await client.Post("/api/v1/queues/orders/messages/receive", new { consumer = "worker", waitSeconds = 0 });

        var data = await client.Get("/queue/orders?handler=QueueData");
        Assert.Equal(("Ephemeral", "3", 1, 1, 1), (data.GetProperty("persistenceScheme").GetString(), data.GetProperty("maxDeliveryAttempts").GetString(),
            data.GetProperty("queueDepth").GetInt32(), data.GetProperty("currentOutstandingDeliveries").GetInt32(), data.GetProperty("currentSubscriberCount").GetInt32()));

        var subscriber = (await client.Get("/queue/orders?handler=QueueSubscribers&queueName=orders"))[0];
        Assert.Equal(("worker", 1), (subscriber.GetProperty("remotePeer").GetString(), subscriber.GetProperty("attemptedDeliveryCount").GetInt32()));
        Assert.True(Guid.TryParse(subscriber.GetProperty("subscriberId").GetString(), out _));

        // The history is sampled every 5 seconds.
        var chart = await client.Get("/queue/orders?handler=ChartData");
        for (int i = 0; i < 70 && chart.GetProperty("labels").GetArrayLength() == 0; i++)
        {
            await Task.Delay(100);
            chart = await client.Get("/queue/orders?handler=ChartData");
        }
        var datasets = chart.GetProperty("datasets");
        Assert.Equal(("Depth", 1), (datasets[0].GetProperty("label").GetString(), datasets[0].GetProperty("data")[0].GetInt32()));
        Assert.Equal(1, datasets[1].GetProperty("data")[0].GetInt32());
    }
}
