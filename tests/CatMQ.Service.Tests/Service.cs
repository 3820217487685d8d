using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using System.Net.Http.Json;
using System.Text.Json;

// The service keeps its data folder in a static setting, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CatMQ.Service.Tests;

/// <summary>
/// The real service as Program builds it, over its own temporary data folder.
/// </summary>
public sealed class Service(string dataPath = null) : WebApplicationFactory<Program>
{
    public string DataPath { get; } = dataPath ?? Path.Combine(Path.GetTempPath(), "catmq-tests", Guid.NewGuid().ToString("N"));

    private readonly bool ownsDataPath = dataPath == null;

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("DataPath", DataPath);

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        if (ownsDataPath && Directory.Exists(DataPath))
        {
            Directory.Delete(DataPath, recursive: true);
        }
    }
}

public static class Http
{
    public static async Task<JsonElement> Json(this HttpResponseMessage response)
        => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    public static async Task<JsonElement> Post(this HttpClient client, string url, object body)
        => await (await client.PostAsJsonAsync(url, body)).Json();

    public static async Task<JsonElement> Get(this HttpClient client, string url)
        => await (await client.GetAsync(url)).Json();

    public static Task<HttpResponseMessage> Put(this HttpClient client, string url, object body = null)
        => client.PutAsJsonAsync(url, body ?? new { });

    /// <summary>
    /// Publishes one message and answers its message id.
    /// </summary>
    public static async Task<string> Publish(this HttpClient client, string queue, object message)
        => (await client.Post($"/api/v1/queues/{queue}/messages", message)).GetProperty("results")[0].GetProperty("messageId").GetString();

    public static string Code(this JsonElement problem) => problem.GetProperty("code").GetString();
}
