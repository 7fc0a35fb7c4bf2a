/*
 * Checks that the worker checks in again after a failed check-in and hands each received task on
 * to processing, which here ends in a run error report.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ObtaLix.Tests;

public class WorkerTests
{
    internal static readonly object FailingTask = new { taskId = "t1", cdCarga = 7, source = new { tipoFonte = "POSTGRES" }, datasets = new[] { new { name = "d1", queries = new[] { new { ordem = 1, sql = "SELECT 1" } } } } };

    /// <summary>
    /// Polls every 100 ms for up to 100 rounds, about ten seconds, then stops the host whether or
    /// not done became true, leaving the verdict to the assertions.
    /// </summary>
    internal static async Task RunUntil(IHost host, Func<bool> done)
    {
        await host.StartAsync();
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        await host.StopAsync();
    }

    [Fact]
    public async Task Worker_AfterFailedCheckIn_ChecksInAgainAndHandsEachTaskToProcessing()
    {
        var api = new ApiHandler();
        var checkIns = 0;
        // Only the first check-in fails with 500 and only the second hands out the task. The
        // one-second interval keeps the retry within the polling window.
        api.Routes["/api/agent/checkin"] = _ => ++checkIns == 1
            ? ApiHandler.Json(new { }, HttpStatusCode.InternalServerError)
            : ApiHandler.Json(new { tasks = checkIns == 2 ? new[] { FailingTask } : new object[0] });
        using var host = api.BuildHost("--AgentSettings:CheckInIntervalSeconds=1");

        await RunUntil(host, () => api.Count("/api/ingest/runs/run-1/error") > 0);

        Assert.Equal(new[] { "/api/agent/auth", "/api/agent/checkin", "/api/agent/checkin", "/api/ingest/runs", "/api/ingest/runs/run-1/error" },
            api.Paths().Take(5));
    }
}
