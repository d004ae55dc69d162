using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CleanMaster.Services;
using UpdateServer;
using Xunit;

namespace CleanMaster.Tests;

public class UpdateServiceTests
{
    private static readonly byte[] Installer = new Random(7).GetItems<byte>(new byte[256], 100_000);

    [Fact]
    public async Task NewerVersionOnServer_IsOfferedHeartbeatIsTakenAndInstallerDownloads()
    {
        using var server = StartServer("1.0.4", out var service);

        var info = await service.CheckForUpdatesAsync();
        Assert.Equal((true, "1.0.4", "修复若干问题", (long?)Installer.Length), (info.HasUpdate, info.LatestVersion, info.ReleaseNotes, info.UpdateSize));
        Assert.True(await service.SendHeartbeatAsync());

        var progress = new ProgressRecorder();
        var path = await service.DownloadUpdateAsync(info.UpdateUrl, progress);
        Assert.Equal(Path.GetFullPath(Scratch.Temp), Path.GetDirectoryName(path));
        Assert.Equal(Installer, File.ReadAllBytes(path));
        Assert.Equal(100, progress.Values[^1]);
    }

    [Fact]
    public async Task SameVersionOnServer_IsNoUpdate()
    {
        using var server = StartServer("1.0.3", out var service);

        Assert.False((await service.CheckForUpdatesAsync()).HasUpdate);
    }

    [Fact]
    public async Task NothingListening_GivesNoUpdateAndFailedHeartbeat()
    {
        Environment.SetEnvironmentVariable("CLEANMASTER_API_URL", $"http://127.0.0.1:{FreePort()}/api/front/client");
        var service = new UpdateService();

        Assert.False((await service.CheckForUpdatesAsync()).HasUpdate);
        Assert.False(await service.SendHeartbeatAsync());
    }

    private static StandInServer StartServer(string latestVersion, out UpdateService service)
    {
        var installer = Path.Combine(Scratch.Root, "server", "installer.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(installer)!);
        File.WriteAllBytes(installer, Installer);
        var port = FreePort();
        var server = new StandInServer(port, Version.Parse(latestVersion), installer, false, "修复若干问题");
        server.Start();
        Environment.SetEnvironmentVariable("CLEANMASTER_API_URL", $"http://127.0.0.1:{port}/api/front/client");
        service = new UpdateService();
        return server;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private sealed class ProgressRecorder : IProgress<int>
    {
        public List<int> Values { get; } = new();
        public void Report(int value) => Values.Add(value);
    }
}
