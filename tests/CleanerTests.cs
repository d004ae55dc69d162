using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CleanMaster.Services;
using Xunit;

namespace CleanMaster.Tests;

public class CleanerTests
{
    [Fact]
    public async Task SystemTemp_ListsTempFilesAndCleansOnlySelected()
    {
        var folder = Path.Combine(Scratch.Temp, "temp-job");
        var keep = Scratch.WriteFile(Path.Combine(folder, "keep.tmp"), 3);
        var drop = Scratch.WriteFile(Path.Combine(folder, "sub", "drop.tmp"), 7);
        var service = new SystemTempCleanerService();

        var items = (await service.ScanAsync()).Where(i => i.Path.StartsWith(folder)).OrderBy(i => i.Size).ToList();

        Assert.Equal(new[] { (keep, 3L), (drop, 7L) }, items.Select(i => (i.Path, i.Size)));
        items[0].IsSelected = false;
        Assert.Equal(1, await service.CleanAsync(items));
        Assert.True(File.Exists(keep));
        Assert.False(File.Exists(drop));
    }

    [Fact]
    public async Task SystemTemp_CleanCountsOnlyDeletedFiles()
    {
        var blocked = Path.Combine(Scratch.Temp, "blocked-folder");
        Directory.CreateDirectory(blocked);
        var file = Scratch.WriteFile(Path.Combine(Scratch.Temp, "count.tmp"), 1);
        var items = new[] { blocked, file }
            .Select(p => new Models.CleanItem { Path = p, IsSelected = true }).ToList();

        Assert.Equal(1, await new SystemTempCleanerService().CleanAsync(items));
        Assert.True(Directory.Exists(blocked));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task SystemTemp_ReadsTempFolderOnceWhenItIsLocalAppDataTemp()
    {
        var localTemp = Path.Combine(Scratch.Data, "Temp");
        var file = Scratch.WriteFile(Path.Combine(localTemp, "once.tmp"), 5);
        Environment.SetEnvironmentVariable("TMPDIR", localTemp);
        try
        {
            var items = (await new SystemTempCleanerService().ScanAsync()).Where(i => i.Path == file).ToList();

            Assert.Equal(5L, Assert.Single(items).Size);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", Scratch.Temp);
            File.Delete(file);
        }
    }

    [Fact]
    public void MainView_StartsNoScanOrCleanWhileOneRuns()
    {
        var view = new ViewModels.MainViewModel { IsScanning = true };
        Assert.False(view.QuickCleanCommand.CanExecute(null));

        view.IsScanning = false;
        view.IsCleaning = true;
        Assert.False(view.ScanCommand.CanExecute(null));

        view.IsCleaning = false;
        Assert.True(view.ScanCommand.CanExecute(null) && view.QuickCleanCommand.CanExecute(null));
    }

    [Fact]
    public async Task BrowserCache_ListsCacheFilesButNotDatabasesAndOnlyFirefoxCache2()
    {
        var chrome = Path.Combine(Scratch.Data, "Google", "Chrome", "User Data", "Default", "Cache");
        var cached = Scratch.WriteFile(Path.Combine(chrome, "Cache_Data", "data_1"), 4);
        foreach (var ext in new[] { "db", "json", "sqlite" })
            Scratch.WriteFile(Path.Combine(chrome, "index." + ext), 1);
        var profile = Path.Combine(Scratch.Config, "Mozilla", "Firefox", "Profiles", "abc.default");
        var firefoxCached = Scratch.WriteFile(Path.Combine(profile, "cache2", "entries", "E1"), 2);
        Scratch.WriteFile(Path.Combine(profile, "bookmarkbackups", "backup.jsonlz4"), 2);
        var service = new BrowserCacheCleanerService();

        var items = await service.ScanAsync();

        Assert.Equal(new[] { cached, firefoxCached }.OrderBy(p => p), items.Select(i => i.Path).OrderBy(p => p));
        Assert.Equal(2, await service.CleanAsync(items));
        Assert.False(File.Exists(cached));
        Assert.False(File.Exists(firefoxCached));
        Assert.True(File.Exists(Path.Combine(chrome, "index.db")));
    }

    [Fact]
    public async Task SoftwareCache_SumsOneProgramsCacheAndCleansIt()
    {
        var cache = Path.Combine(Scratch.Config, "Code", "Cache");
        var first = Scratch.WriteFile(Path.Combine(cache, "a"), 10);
        var second = Scratch.WriteFile(Path.Combine(cache, "deep", "b"), 5);
        var service = new SoftwareCacheCleanerService();

        var result = Assert.Single(await service.ScanAsync());

        Assert.Equal("Visual Studio Code", result.SoftwareName);
        Assert.Equal((15L, 2), (result.TotalSize, result.ItemCount));
        Assert.Equal(2, await service.CleanAsync(result.CacheItems));
        Assert.False(File.Exists(first) || File.Exists(second));
    }
}
