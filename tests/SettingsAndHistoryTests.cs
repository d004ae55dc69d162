using System;
using System.IO;
using System.Linq;
using CleanMaster.Models;
using CleanMaster.Services;
using Xunit;

namespace CleanMaster.Tests;

public class SettingsAndHistoryTests
{
    [Fact]
    public void Settings_SaveLoadMalformedAndReset()
    {
        var service = SettingsService.Instance;
        var path = Path.Combine(Scratch.Config, "LorvoRio", "settings.json");

        Assert.True(service.SaveSettings(new AppSettings { AutoCleanEnabled = true, AutoCleanIntervalMinutes = 10080, ScanRegistry = false, Language = "ja-JP" }));
        var loaded = service.Load();
        Assert.Equal((true, 10080, false, "ja-JP"), (loaded.AutoCleanEnabled, loaded.AutoCleanIntervalMinutes, loaded.ScanRegistry, loaded.Language));

        File.WriteAllText(path, "{ not json");
        Assert.Equal((false, 1440, true, ""), (service.Load().AutoCleanEnabled, service.Current.AutoCleanIntervalMinutes, service.Current.ScanRegistry, service.Current.Language));

        service.SaveSettings(new AppSettings { ScanSystemTemp = false });
        service.Reset();
        Assert.True(service.Load().ScanSystemTemp);
    }

    [Fact]
    public void ScheduledClean_IsOneTimerAcrossInstances()
    {
        new AutoTaskService().StartScheduledClean(24);
        Assert.True(new AutoTaskService().IsScheduledCleanRunning());

        new AutoTaskService().StopScheduledClean();
        Assert.False(new AutoTaskService().IsScheduledCleanRunning());
    }

    [Fact]
    public void History_KeepsNewestHundredWithinRetentionSumsThemAndReadsThemBack()
    {
        SettingsService.Instance.SaveSettings(new AppSettings { HistoryRetentionDays = 7 });
        var service = new CleanHistoryService();
        service.ClearHistory();

        service.AddRecord(new CleanHistoryRecord { CleanTime = DateTime.Now.AddDays(-6), TotalSize = 1000, TotalCount = 1, Description = "kept" });
        service.AddRecord(new CleanHistoryRecord { CleanTime = DateTime.Now.AddDays(-8), TotalSize = 1000, TotalCount = 1, Description = "old" });
        service.AddRecord(new CleanHistoryRecord { CleanTime = DateTime.Now, TotalSize = 1, TotalCount = 1, Description = "new" });
        Assert.Equal(new[] { "new", "kept" }, service.GetAllRecords().Select(r => r.Description));

        for (int i = 1; i <= 101; i++)
            service.AddRecord(new CleanHistoryRecord { CleanTime = DateTime.Now, TotalSize = i, TotalCount = 1, Description = i.ToString() });

        var records = new CleanHistoryService().GetAllRecords();
        Assert.Equal(100, records.Count);
        Assert.Equal("101", records[0].Description);
        Assert.Equal("2", records.Last().Description);
        Assert.Equal((Enumerable.Range(2, 100).Sum(i => (long)i), 100, 100), service.GetStatistics());
    }
}
