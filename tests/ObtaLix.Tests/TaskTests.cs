/*
 * Runs the task processing service end to end against the MariaDB sample source, with the API
 * calls recorded. It then reads the gzip batches back to check query order, batching by rows and
 * bytes, column names and value forms, the commit body, and finalization with an error when a
 * query fails.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ObtaLix.Models;
using ObtaLix.Services;

namespace ObtaLix.Tests;

/// <summary>
/// The task job on the MariaDB sample source loaded by stubs/mariadb.sh.
/// </summary>
public class TaskTests
{
    private readonly ApiHandler _api = new();
    private readonly IHost _host;

    public TaskTests() => _host = _api.BuildHost();

    /// <summary>
    /// CdCarga 101 is the value the commit and error bodies are checked for. The dates fill the
    /// {{FROM_DATE}} and {{TO_DATE}} placeholders in the movement queries.
    /// </summary>
    private static TaskInfo SampleTask(int maxRows, int maxBytes, params DatasetInfo[] datasets) => new()
    {
        TaskId = "t1", CdCarga = 101, TipoRun = "AUTO", FromDate = "2024-01-01", ToDate = "2024-12-31",
        Source = new DataSourceInfo { TipoFonte = "MYSQL", Host = "localhost", Port = 3306, Database = "obtalix_sample", User = "obtalix", Password = "obtalix" },
        Datasets = datasets.ToList(),
        Upload = new UploadSettings { MaxRowsPerBatch = maxRows, MaxBytesPerBatch = maxBytes }
    };

    private static DatasetInfo Dataset(string name, params (int Ordem, string Sql)[] queries) =>
        new() { Name = name, Queries = queries.Select(q => new QueryInfo { Ordem = q.Ordem, Sql = q.Sql }).ToList() };

    /// <summary>
    /// Each /batches call for the dataset is decoded, in send order, into its rows; one JSON line
    /// is one row.
    /// </summary>
    private List<JsonElement[]> Batches(string dataset)
    {
        var compression = _host.Services.GetRequiredService<ICompressionService>();
        return _api.Calls.Where(c => c.Path.EndsWith("/batches") && c.Request.Headers.GetValues("X-Dataset").Single() == dataset)
            .Select(c => Encoding.UTF8.GetString(compression.DecompressGzip(c.Body)).Split('\n')
                .Select(line => JsonDocument.Parse(line).RootElement).ToArray())
            .ToList();
    }

    /// <summary>
    /// Five cadastro rows split into 2, 2 and 1 at two rows per batch. A 150-byte limit with a high
    /// row limit leaves one row per batch, so the byte limit alone gives five batches.
    /// </summary>
    [Theory]
    [InlineData(2, 1_000_000, new[] { 2, 2, 1 })]
    [InlineData(1000, 150, new[] { 1, 1, 1, 1, 1 })]
    public async Task Task_IsExtractedInOrdemOrder_BatchedByRowsAndBytes_SentAndCommitted(int maxRows, int maxBytes, int[] cadastroBatchSizes)
    {
        var task = SampleTask(maxRows, maxBytes,
            Dataset("rh_cadastro", (1, "SELECT id, nome, cargo, dt_admissao, salario FROM rh_cadastro ORDER BY id")),
            Dataset("rh_movimentos",
                (2, "SELECT id, 'DESLIGAMENTO' AS movimento FROM rh_cadastro WHERE dt_desligamento BETWEEN {{FROM_DATE}} AND {{TO_DATE}} ORDER BY id"),
                (1, "SELECT id, 'ADMISSAO' AS movimento FROM rh_cadastro WHERE dt_admissao BETWEEN {{FROM_DATE}} AND {{TO_DATE}} ORDER BY id")));

        await _host.Services.GetRequiredService<ITaskProcessingService>().ProcessTaskAsync(task);

        var cadastro = Batches("rh_cadastro");
        Assert.Equal(cadastroBatchSizes, cadastro.Select(b => b.Length));
        var bruno = cadastro.SelectMany(b => b).Single(r => r.GetProperty("ID").GetInt32() == 2);
        // Column names come back upper-case and in SELECT order.
        Assert.Equal(new[] { "ID", "NOME", "CARGO", "DT_ADMISSAO", "SALARIO" }, bruno.EnumerateObject().Select(p => p.Name));
        Assert.Equal(JsonValueKind.Null, bruno.GetProperty("CARGO").ValueKind);
        // A NULL column stays JSON null, and a date is written as ISO text with no offset.
        Assert.Equal("2024-01-15T00:00:00", bruno.GetProperty("DT_ADMISSAO").GetString());

        var movimentos = Batches("rh_movimentos").SelectMany(b => b)
            .Select(r => $"{r.GetProperty("MOVIMENTO").GetString()} {r.GetProperty("ID").GetInt32()}");
        Assert.Equal(new[] { "ADMISSAO 2", "ADMISSAO 3", "ADMISSAO 4", "DESLIGAMENTO 3", "DESLIGAMENTO 5" }, movimentos);

        var batch = _api.Calls.First(c => c.Path == "/api/ingest/runs/run-1/batches");
        // Batch numbers start at 1. X-Rows carries the batch's row count, and the body is sent
        // with gzip content encoding.
        Assert.Equal(("1", cadastroBatchSizes[0].ToString(), "gzip"), (batch.Request.Headers.GetValues("X-Batch-Number").Single(),
            batch.Request.Headers.GetValues("X-Rows").Single(), batch.Request.Content!.Headers.ContentEncoding.Single()));

        var commit = JsonDocument.Parse(_api.Calls.Single(c => c.Path == "/api/ingest/runs/run-1/commit").Text).RootElement;
        Assert.Equal(101, commit.GetProperty("CdCarga").GetInt32());
        // The commit lists each dataset in task order with the number of batches actually sent for
        // it.
        Assert.Equal($"rh_cadastro:{cadastroBatchSizes.Length} rh_movimentos:{Batches("rh_movimentos").Count}",
            string.Join(" ", commit.GetProperty("ExpectedBatches").EnumerateArray().Select(b => $"{b.GetProperty("Dataset").GetString()}:{b.GetProperty("Count").GetInt32()}")));
        Assert.Equal(0, _api.Count("/api/ingest/runs/run-1/error"));
    }

    [Fact]
    public async Task Task_WithFailingQuery_FinalizesRunWithTheErrorAndCommitsNothing()
    {
        // The second dataset queries a table that does not exist, while the first dataset is
        // valid.
        var task = SampleTask(10, 1_000_000, Dataset("rh_cadastro", (1, "SELECT id FROM rh_cadastro")), Dataset("quebrado", (1, "SELECT * FROM tabela_inexistente")));

        await _host.Services.GetRequiredService<ITaskProcessingService>().ProcessTaskAsync(task);

        var error = JsonDocument.Parse(_api.Calls.Single(c => c.Path == "/api/ingest/runs/run-1/error").Text).RootElement;
        Assert.Equal(101, error.GetProperty("CdCarga").GetInt32());
        // The error body carries the task's CdCarga and a message naming the missing table. No
        // commit is sent, even though the first dataset ran.
        Assert.Contains("tabela_inexistente", error.GetProperty("ErrorMessage").GetString());
        Assert.Equal(0, _api.Count("/api/ingest/runs/run-1/commit"));
    }

    [Fact]
    public async Task RunStatus_IsReadFromTheApi_AndAnUnknownRunThrows()
    {
        var ingest = _host.Services.GetRequiredService<IIngestService>();
        _api.Routes["/api/ingest/runs/run-7"] = _ => ApiHandler.Json(new { runId = "run-7", status = "COMMITTED" });
        // A 404 for run-8 must make GetRunStatusAsync throw instead of returning an empty status.
        _api.Routes["/api/ingest/runs/run-8"] = _ => ApiHandler.Json(new { }, HttpStatusCode.NotFound);

        var status = await ingest.GetRunStatusAsync("run-7");

        Assert.Equal(("run-7", "COMMITTED"), (status.RunId, status.Status));
        // The status is read with a GET on the run's own path.
        Assert.Equal(HttpMethod.Get, _api.Calls.Last().Request.Method);
        await Assert.ThrowsAnyAsync<Exception>(() => ingest.GetRunStatusAsync("run-8"));
    }
}
