/*
 * Exercises the agent's update service through a host built on ApiHandler. The tests cover version
 * comparison against the running assembly, SHA-256 checking, and restoring replaced files when
 * copying a package fails. They also check whether the worker downloads an offered update,
 * depending on FlAutoUpdate.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using ObtaLix.Config;
using ObtaLix.Models;
using ObtaLix.Services;

namespace ObtaLix.Tests;

public class UpdateTests
{
    private readonly ApiHandler _api = new();

    [Theory]
    [InlineData("1.0.1", true)]
    [InlineData("1.0.0.0", false)]
    [InlineData("0.9", false)]
    public async Task Update_IsAvailableOnlyForANewerVersionThanTheRunningOne(string offered, bool available)
    {
        using var host = _api.BuildHost();
        Assert.Equal(new Version(1, 0, 0, 0), typeof(Program).Assembly.GetName().Version);

        Assert.Equal(available, await host.Services.GetRequiredService<IUpdateService>().IsUpdateAvailableAsync(new UpdateInfo { Version = offered }));
    }

    [Fact]
    public async Task Update_ValidationAcceptsTheRightSha256AndRefusesAnother()
    {
        using var host = _api.BuildHost();
        var file = Path.GetTempFileName();
        await File.WriteAllBytesAsync(file, new byte[] { 1, 2, 3 });
        var updates = host.Services.GetRequiredService<IUpdateService>();

        // The expected hash is lowercase hex of the file's exact bytes, and a hash of other
        // content must be refused.
        Assert.True(await updates.ValidateUpdateAsync(file, Convert.ToHexStringLower(SHA256.HashData(new byte[] { 1, 2, 3 }))));
        Assert.False(await updates.ValidateUpdateAsync(file, Convert.ToHexStringLower(SHA256.HashData(new byte[] { 1, 2 }))));
    }

    [Fact]
    public async Task Update_ACopyThatFailsPartwayRestoresTheReplacedFilesFromTheBackup()
    {
        using var host = _api.BuildHost();
        var app = AppContext.BaseDirectory;
        var package = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(package, "update-test-dir"));
        File.WriteAllText(Path.Combine(package, "update-test.txt"), "new");
        File.WriteAllText(Path.Combine(package, "update-test-dir", "update-test"), "new");
        ZipFile.CreateFromDirectory(package, package + ".zip");
        File.WriteAllText(Path.Combine(app, "update-test.txt"), "old");
        // A directory sits where the package's update-test-dir/update-test file must be written,
        // so copying that entry fails with an IOException.
        Directory.CreateDirectory(Path.Combine(app, "update-test-dir", "update-test"));

        await Assert.ThrowsAnyAsync<IOException>(() => host.Services.GetRequiredService<IUpdateService>().ApplyUpdateAsync(package + ".zip"));

        // The file that could have been replaced must hold its old text again after the failure.
        Assert.Equal("old", File.ReadAllText(Path.Combine(app, "update-test.txt")));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(0)]
    public async Task Worker_HandsAnOfferedUpdateOnOnlyWithFlAutoUpdate_AndAWrongHashAppliesNothing(int flAutoUpdate)
    {
        // The route runs after the call is recorded, so a count of 1 means the first check-in, and
        // only that one hands out the task. Every check-in offers an update whose hash "00" can't
        // match a SHA-256 of the downloaded bytes.
        _api.Routes["/api/agent/checkin"] = _ => ApiHandler.Json(new
        {
            tasks = _api.Count("/api/agent/checkin") == 1 ? new[] { WorkerTests.FailingTask } : new object[0],
            update = new { version = "99.0", downloadUrl = "http://localhost/updates/package.zip", sha256 = "00" }
        });
        _api.Routes["/updates/package.zip"] = _ => new HttpResponseMessage { Content = new ByteArrayContent(new byte[] { 1, 2, 3 }) };
        using var host = _api.BuildHost($"--UpdateSettings:FlAutoUpdate={flAutoUpdate}");

        await WorkerTests.RunUntil(host, () => _api.Count("/api/ingest/runs/run-1/error") > 0);

        // With FlAutoUpdate=1 the package is fetched once, and with 0 it is never fetched. Either
        // way, no file may remain under the update path and the task's run reports exactly one
        // error.
        Assert.Equal(flAutoUpdate, _api.Count("/updates/package.zip"));
        var updatePath = host.Services.GetRequiredService<IOptions<UpdateSettings>>().Value.UpdatePath;
        Assert.Empty(Directory.Exists(updatePath) ? Directory.GetFiles(updatePath, "*", SearchOption.AllDirectories) : Array.Empty<string>());
        Assert.Equal(1, _api.Count("/api/ingest/runs/run-1/error"));
    }
}
