/*
 * Each test builds a host from a new ApiHandler (xUnit creates a new class instance per test) and
 * checks one service on its own. The tests cover gzip and SHA256, the local batch queue's order
 * and retry counts, the retry service's attempt limit, connection strings per database type, and
 * remote logging that must not throw when the API fails.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ObtaLix.Models;
using ObtaLix.Services;

namespace ObtaLix.Tests;

public class ServiceTests
{
    private readonly ApiHandler _api = new();
    private readonly IHost _host;

    public ServiceTests() => _host = _api.BuildHost();

    private T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    [Fact]
    public void Compression_RoundTripsGzip_AndHashesAsLowercaseHex()
    {
        var compression = Get<ICompressionService>();
        // A hundred identical JSON lines repeat enough that the gzip output must come out shorter
        // than the input.
        var data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("{\"A\":1}\n", 100)));

        var compressed = compression.CompressGzip(data);

        // Every gzip stream starts with the bytes 0x1f 0x8b.
        Assert.Equal(new byte[] { 0x1f, 0x8b }, compressed.Take(2));
        Assert.True(compressed.Length < data.Length);
        Assert.Equal(data, compression.DecompressGzip(compressed));
        // This is the expected SHA-256 of the three bytes of "abc", written as lowercase hex, the
        // same form that UpdateInfo.Sha256 uses.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
            compression.CalculateSha256Hash(Encoding.UTF8.GetBytes("abc")));
    }

    [Fact]
    public async Task LocalQueue_ListsOldestFirst_IncrementsRetry_AndRemoves()
    {
        var queue = Get<ILocalQueueService>();
        var first = await queue.EnqueueBatchAsync("run-1", "d1", 1, new byte[] { 1, 2 }, 10, "h1");
        // The pause gives the second batch a later enqueue time, so the oldest-first order
        // asserted below cannot tie.
        await Task.Delay(20);
        var second = await queue.EnqueueBatchAsync("run-1", "d1", 2, new byte[] { 3 }, 5, "h2");

        Assert.Equal(1, await queue.IncrementRetryCountAsync(first));
        // IncrementRetryCountAsync returns the new count, so two calls on the first batch give 1
        // and then 2.
        Assert.Equal(2, await queue.IncrementRetryCountAsync(first));
        var queued = await queue.GetQueuedBatchesAsync();
        Assert.Equal(new[] { first, second }, queued.Select(b => b.QueueId));
        Assert.Equal(2, queued[0].RetryCount);
        Assert.Equal(new byte[] { 1, 2 }, queued[0].CompressedData);

        Assert.True(await queue.RemoveFromQueueAsync(first));
        Assert.False(await queue.RemoveFromQueueAsync(first));
        // Once a batch is removed, removing it again gives false, and incrementing its retry count
        // gives 0 instead of throwing.
        Assert.Equal(0, await queue.IncrementRetryCountAsync(first));
        Assert.Equal(second, Assert.Single(await queue.GetQueuedBatchesAsync()).QueueId);
    }

    [Fact]
    public async Task Retry_SucceedsAfterFailures_AndGivesUpAfterMaxAttempts()
    {
        var retry = Get<IRetryService>();
        var calls = 0;

        // With 3 attempts and no delay, calls 1 and 2 throw and call 3 returns 3, so the result is
        // 3.
        var result = await retry.ExecuteWithRetryAsync(_ => ++calls < 3 ? throw new IOException("falha") : Task.FromResult(calls), "op", 3, 0);
        Assert.Equal(3, result);

        calls = 0;
        await Assert.ThrowsAsync<IOException>(() => retry.ExecuteWithRetryAsync(_ => { calls++; throw new IOException("falha"); }, "op", 4, 0));
        // When every attempt fails, the function runs exactly the given number of times (4), and
        // the last IOException propagates with its own type.
        Assert.Equal(4, calls);
    }

    [Fact]
    public void ConnectionFactory_BuildsMySqlAndSqlServerWithOptions_AndRefusesOtherTypes()
    {
        var factory = Get<IDatabaseConnectionFactory>();
        // Options mix a string timeout with JSON booleans. Both builders must read "15" as the
        // timeout, and the MySQL builder must turn ssl true into SSL Mode=Required.
        var source = JsonSerializer.Deserialize<DataSourceInfo>(
            """{"TipoFonte":"sqlserver","Host":"db.local","Port":1433,"Database":"rh","User":"u","Password":"p","Options":{"timeout":"15","encrypt":false,"trustServerCertificate":true,"ssl":true}}""")!;

        var sqlServer = factory.CreateConnection(source).ConnectionString;
        Assert.Contains("Data Source=db.local,1433", sqlServer);
        Assert.Contains("Connect Timeout=15", sqlServer);
        Assert.Contains("Encrypt=False", sqlServer);
        Assert.Contains("TrustServerCertificate=True", sqlServer);

        source.TipoFonte = "MYSQL";
        var mySql = factory.CreateConnection(source).ConnectionString;
        Assert.Contains("Server=db.local;Port=1433", mySql);
        Assert.Contains("Database=rh", mySql);
        Assert.Contains("Connection Timeout=15", mySql);
        Assert.Contains("SSL Mode=Required", mySql);

        source.TipoFonte = "POSTGRES";
        // POSTGRES and ORACLE are recognized types that throw NotImplementedException. DB2, which
        // is not recognized, throws NotSupportedException instead.
        Assert.Throws<NotImplementedException>(() => factory.CreateConnection(source));
        source.TipoFonte = "ORACLE";
        Assert.Throws<NotImplementedException>(() => factory.CreateConnection(source));
        source.TipoFonte = "DB2";
        Assert.Throws<NotSupportedException>(() => factory.CreateConnection(source));

        // Type names match regardless of case, as "sqlserver", "MYSQL" and "MySql" all do above.
        // The supported list is returned upper-case and holds only MYSQL and SQLSERVER.
        Assert.True(factory.IsSupported("MySql"));
        Assert.False(factory.IsSupported("postgres"));
        Assert.Equal(new[] { "MYSQL", "SQLSERVER" }, factory.GetSupportedDatabaseTypes());
    }

    [Fact]
    public async Task RemoteLog_PostsTheEvent_AndAnApiErrorDoesNotThrow()
    {
        var logging = Get<ILoggingService>();

        await logging.LogErrorAsync("TASK_PROCESSING_ERROR", "falhou", new InvalidOperationException("boom"), "TaskId: t1");
        var post = _api.Calls.Single(c => c.Path == "/api/agent/logs");
        Assert.Equal(HttpMethod.Post, post.Request.Method);
        using var json = JsonDocument.Parse(post.Text);
        Assert.Equal("TASK_PROCESSING_ERROR", json.RootElement.GetProperty("eventType").GetString());
        Assert.Equal("ERROR", json.RootElement.GetProperty("level").GetString());
        // The exception's message must reach the event's details field, not only the message
        // argument.
        Assert.Contains("boom", json.RootElement.GetProperty("details").GetString());

        // There are no asserts from here on: these calls pass only if logging swallows a 500 from
        // the logs route, and then a failing authentication after the token is invalidated.
        _api.Routes["/api/agent/logs"] = _ => ApiHandler.Json(new { }, HttpStatusCode.InternalServerError);
        await logging.LogInfoAsync("X", "y");
        _api.Routes["/api/agent/auth"] = _ => throw new HttpRequestException("sem rede");
        Get<IAuthenticationService>().InvalidateToken();
        await logging.LogWarningAsync("X", "y");
    }
}
