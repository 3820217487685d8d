/*
 * Starts the web service: sets up console logging, resolves the data folder, registers the queue
 * engine and idempotency store as singletons with controllers and Razor Pages, starts the engine
 * and stops it once the app has stopped.
 */
using CatMQ.Service.Api;
using CatMQ.Service.Configuration;
using NTDLS.CatMQ.Server;
using Serilog;

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

var builder = WebApplication.CreateBuilder(args);

// The engine's queues and accounts.json share one data folder, relative to the content root.
string dataPath = Path.GetFullPath(builder.Configuration["DataPath"] ?? "data", builder.Environment.ContentRootPath);
Configs.DataPath = dataPath;

builder.Services.AddSingleton(new CMqServer(dataPath));
builder.Services.AddSingleton<IdempotencyStore>();
builder.Services.AddControllers();
builder.Services.AddRazorPages();

var app = builder.Build();

var mqServer = app.Services.GetRequiredService<CMqServer>();
mqServer.Start();
app.Lifetime.ApplicationStopped.Register(mqServer.Stop);

app.UseStaticFiles();
app.MapControllers();
app.MapRazorPages();

app.Run();

public partial class Program { }
