// Stand-in for the HS Data API, the server the agent reports to, which can't be had here.
// It does the real work on this machine: issues tokens to the configured agent, hands out each
// task of TasksFile once, receives runs and gzip JSONL batches into OutputPath/<runId>/, checks
// the commit against the batches received, keeps each run's state in OutputPath/<runId>/run.json,
// appends the agent's events to OutputPath/logs.jsonl and offers Update:Package when it is set.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var config = app.Configuration;
var output = Path.GetFullPath(config["OutputPath"]!, app.Environment.ContentRootPath);
var tasks = new ConcurrentQueue<JsonNode?>(JsonNode.Parse(File.ReadAllText(
    Path.GetFullPath(config["TasksFile"]!, app.Environment.ContentRootPath)))!.AsArray());
var tokens = new ConcurrentDictionary<string, DateTime>();
var runs = new ConcurrentDictionary<string, Run>();
var package = config["Update:Package"];
Directory.CreateDirectory(output);

void Save(Run run)
{
    Directory.CreateDirectory(Path.Combine(output, run.RunId));
    File.WriteAllText(Path.Combine(output, run.RunId, "run.json"), JsonSerializer.Serialize(run));
}

// Every call but auth carries a valid Bearer token
app.Use(async (context, next) =>
{
    var token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
    if (context.Request.Path != "/api/agent/auth" && !(tokens.TryGetValue(token, out var expiry) && expiry > DateTime.UtcNow))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapPost("/api/agent/auth", (AuthRequest request) =>
{
    if (request.AgentId != config["AgentId"] || request.ClientSecret != config["ClientSecret"])
        return Results.Unauthorized();
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    var expiry = DateTime.UtcNow.AddSeconds(config.GetValue("TokenLifetimeSeconds", 3600));
    tokens[token] = expiry;
    return Results.Ok(new { AccessToken = token, DataExpiracao = expiry });
});

app.MapPost("/api/agent/checkin", (HttpRequest http, JsonObject request) =>
{
    app.Logger.LogInformation("Check-in: {Request}", request.ToJsonString());
    var handedOut = new List<JsonNode?>();
    while (tasks.TryDequeue(out var task)) handedOut.Add(task);
    object? update = string.IsNullOrEmpty(package) ? null : new
    {
        Version = config["Update:Version"],
        DownloadUrl = $"{http.Scheme}://{http.Host}/updates/package.zip",
        Sha256 = string.IsNullOrEmpty(config["Update:Sha256"])
            ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(package))) : config["Update:Sha256"]
    };
    return Results.Ok(new { Tasks = handedOut, Update = update });
});

app.MapGet("/updates/package.zip", () => Results.File(Path.GetFullPath(package!), "application/zip"));

app.MapPost("/api/agent/logs", (JsonObject logEvent) =>
{
    lock (output) File.AppendAllText(Path.Combine(output, "logs.jsonl"), logEvent.ToJsonString() + "\n");
    return Results.Ok();
});

app.MapPost("/api/ingest/runs", (StartRunRequest request) =>
{
    var run = new Run(Guid.NewGuid().ToString(), request.TaskId, request.CdCarga, "RUNNING", null);
    runs[run.RunId] = run;
    Save(run);
    return Results.Ok(new { run.RunId, run.Status });
});

app.MapPost("/api/ingest/runs/{runId}/batches", async (string runId, HttpRequest http) =>
{
    if (!runs.TryGetValue(runId, out var run)) return Results.NotFound();
    var dataset = http.Headers["X-Dataset"].ToString();
    var batchNumber = http.Headers["X-Batch-Number"].ToString();
    using var gzip = new GZipStream(http.Body, CompressionMode.Decompress);
    var jsonl = await new StreamReader(gzip).ReadToEndAsync();
    var rows = jsonl.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
    if (rows.ToString() != http.Headers["X-Rows"].ToString())
        return Results.BadRequest($"X-Rows {http.Headers["X-Rows"]} but the batch holds {rows} rows");
    await File.WriteAllTextAsync(Path.Combine(output, runId, $"{dataset}-{batchNumber}.jsonl"), jsonl);
    run.Batches.AddOrUpdate(dataset, 1, (_, count) => count + 1);
    return Results.Ok(new { BatchId = $"{runId}/{dataset}/{batchNumber}" });
});

app.MapPost("/api/ingest/runs/{runId}/commit", (string runId, CommitRunRequest request) =>
{
    if (!runs.TryGetValue(runId, out var run)) return Results.NotFound();
    var expected = request.ExpectedBatches.Where(b => b.Count > 0).ToDictionary(b => b.Dataset, b => b.Count);
    if (expected.Count != run.Batches.Count || expected.Any(b => run.Batches.GetValueOrDefault(b.Key) != b.Value))
        return Results.Conflict(new { Expected = expected, Received = run.Batches });
    runs[runId] = run = run with { Status = "COMMITTED" };
    Save(run);
    return Results.Ok(new { run.RunId, run.Status });
});

app.MapPost("/api/ingest/runs/{runId}/error", (string runId, FinalizeRunWithErrorRequest request) =>
{
    if (!runs.TryGetValue(runId, out var run)) return Results.NotFound();
    runs[runId] = run = run with { Status = "FAILED", ErrorMessage = request.ErrorMessage };
    Save(run);
    return Results.Ok(new { run.RunId, run.Status });
});

app.MapGet("/api/ingest/runs/{runId}", (string runId) =>
    runs.TryGetValue(runId, out var run) ? Results.Ok(new { run.RunId, run.Status, run.ErrorMessage }) : Results.NotFound());

app.Run();

record AuthRequest(string AgentId, string ClientSecret);
record StartRunRequest(string AgentId, string TaskId, int CdCarga, string TipoRun);
record ExpectedBatch(string Dataset, int Count);
record CommitRunRequest(int CdCarga, List<ExpectedBatch> ExpectedBatches);
record FinalizeRunWithErrorRequest(int CdCarga, string ErrorMessage, string? ErrorDetails);
record Run(string RunId, string TaskId, int CdCarga, string Status, string? ErrorMessage)
{
    public ConcurrentDictionary<string, int> Batches { get; init; } = new();
}
