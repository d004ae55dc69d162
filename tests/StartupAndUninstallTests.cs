using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CleanMaster.Models;
using CleanMaster.Services;
using Xunit;

namespace CleanMaster.Tests;

public class StartupAndUninstallTests
{
    [Fact]
    public void Startup_DisableParksShortcutBesideFolderAndEnableRestoresIt()
    {
        var folder = Path.Combine(Scratch.Root, "Startup");
        var shortcut = Scratch.WriteFile(Path.Combine(folder, "Tool.lnk"), 1);
        var parked = Path.Combine(folder + "_disabled_by_privovel", "Tool.lnk");
        var service = new StartupManagerService();

        Assert.True(service.Disable(new StartupItem { Name = "Tool", Command = shortcut, Source = StartupSource.StartupFolder }));
        Assert.True(File.Exists(parked) && !File.Exists(shortcut));

        Assert.True(service.Enable(new StartupItem { Name = "Tool", Command = parked, Source = StartupSource.StartupFolder }));
        Assert.True(File.Exists(shortcut) && !File.Exists(parked));

        Assert.False(service.Disable(new StartupItem { Name = "Tool", Command = shortcut, Source = StartupSource.StartupFolder, IsSystemRequired = true }));
        Assert.True(File.Exists(shortcut));
    }

    [Fact]
    public void Uninstall_StartsQuotedAndUnquotedUninstallerWithItsArguments()
    {
        var folder = Path.Combine(Scratch.Root, "Program Files", "App");
        var record = Path.Combine(folder, "args.txt");
        var uninstaller = WriteRecorder(Path.Combine(folder, "uninst.exe"), record);

        var (ok, _) = new UninstallService().Uninstall(new InstalledApp { UninstallString = $"\"{uninstaller}\" /S /D=x" });

        Assert.True(ok);
        Assert.Equal("/S /D=x", WaitForRecord(record));

        File.Delete(record);
        Assert.True(new UninstallService().Uninstall(new InstalledApp { UninstallString = $"{uninstaller} /S" }).success);
        Assert.Equal("/S", WaitForRecord(record));
    }

    [Fact]
    public void Uninstall_MsiExecCommandPassesOnlyItsArguments()
    {
        var bin = Path.Combine(Scratch.Root, "bin");
        var record = Path.Combine(bin, "msi-args.txt");
        WriteRecorder(Path.Combine(bin, "msiexec.exe"), record);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            Assert.True(new UninstallService().Uninstall(new InstalledApp { UninstallString = "MsiExec.exe /X{ABC}" }).success);
            Assert.Equal("/X{ABC}", WaitForRecord(record));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void Uninstall_WithoutCommandFails()
    {
        Assert.Equal((false, "未找到卸载程序"), new UninstallService().Uninstall(new InstalledApp()));
    }

    /// <summary>Writes an executable script that records its arguments in a file.</summary>
    private static string WriteRecorder(string path, string record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, $"#!/bin/sh\necho \"$*\" > '{record}.part' && mv '{record}.part' '{record}'\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private static string WaitForRecord(string record)
    {
        var watch = Stopwatch.StartNew();
        while (!File.Exists(record) && watch.ElapsedMilliseconds < 10000)
            Thread.Sleep(50);
        return File.ReadAllText(record).Trim();
    }
}
