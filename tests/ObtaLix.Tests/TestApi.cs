/*
 * Stands in for the agent's remote API. Every HttpClient of a built host goes to one handler,
 * which records each request with its path and body. It answers from a route the test set for that
 * path, or else from a built-in default. Tests set Routes before starting the host, then assert on
 * the recorded calls.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ObtaLix.Tests;

/// <summary>
/// Answers the agent's HTTP calls in the tests, as the HS Data API would, and records them.
/// </summary>
public class ApiHandler : HttpMessageHandler
{
    public record Call(HttpRequestMessage Request, string Path, byte[] Body)
    {
        public string Text => Encoding.UTF8.GetString(Body);
    }

    /// <summary>
    /// Locked on itself, as requests may come from several threads.
    /// </summary>
    public List<Call> Calls { get; } = new();
    public Dictionary<string, Func<Call, HttpResponseMessage>> Routes { get; } = new();

    public int Count(string path) { lock (Calls) return Calls.Count(c => c.Path == path); }
    /// <summary>
    /// Leaves out log uploads so order assertions see only protocol calls.
    /// </summary>
    public List<string> Paths() { lock (Calls) return Calls.Select(c => c.Path).Where(p => p != "/api/agent/logs").ToList(); }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Read here, before any response is built, so route functions and later assertions can
        // look at the body.
        var body = request.Content == null ? Array.Empty<byte>() : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        var call = new Call(request, request.RequestUri!.AbsolutePath, body);
        lock (Calls) Calls.Add(call);
        if (Routes.TryGetValue(call.Path, out var route)) return route(call);
        // Counting includes this call, so the first auth gets token-1 and the next gets token-2.
        return call.Path switch
        {
            "/api/agent/auth" => Json(new { accessToken = "token-" + Count(call.Path), dataExpiracao = DateTime.UtcNow.AddHours(1) }),
            "/api/agent/checkin" => Json(new { tasks = Array.Empty<object>() }),
            "/api/ingest/runs" => Json(new { runId = "run-1" }),
            _ when call.Path.EndsWith("/batches") => Json(new { batchId = Guid.NewGuid() }),
            _ => Json(new { })
        };
    }

    public static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json") };

    /// <summary>
    /// The agent's host as Program builds it, with every HttpClient sent to this handler.
    /// </summary>
    public IHost BuildHost(params string[] args)
    {
        // A fresh spool folder per host keeps tests from sharing spooled or update files. Caller
        // args come after the defaults, so they can add or override settings.
        var spool = Path.Combine(Path.GetTempPath(), "obtalix-tests", Guid.NewGuid().ToString());
        var builder = Program.CreateBuilder(new[]
        {
            $"--AgentSettings:LocalSpoolPath={spool}",
            $"--UpdateSettings:UpdatePath={Path.Combine(spool, "updates")}"
        }.Concat(args).ToArray());
        builder.Services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => this));
        return builder.Build();
    }

    /// <summary>
    /// Left empty so that disposal by a client or the client factory doesn't end the one instance
    /// shared by all clients.
    /// </summary>
    protected override void Dispose(bool disposing) { }
}
