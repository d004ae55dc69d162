/*
 * Keeps clean records in clean_history.json under roaming AppData. The file is loaded once in the
 * constructor, and the whole file is rewritten after every AddRecord or ClearHistory. Reads and
 * statistics work only on the in-memory list.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using CleanMaster.Models;

namespace CleanMaster.Services;

/// <summary>
/// Keeps the newest record first, at most 100 and none older than HistoryRetentionDays, saved to clean_history.json after every change.
/// </summary>
public class CleanHistoryService
{
    private readonly string _historyFilePath;
    /// <summary>
    /// This list is the only source for reads. Records loaded from the file are not trimmed until
    /// the next AddRecord.
    /// </summary>
    private List<CleanHistoryRecord> _history;

    public CleanHistoryService()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var appFolder = Path.Combine(appData, "CleanMaster");
        if (!Directory.Exists(appFolder))
            Directory.CreateDirectory(appFolder);

        _historyFilePath = Path.Combine(appFolder, "clean_history.json");
        LoadHistory();
    }

    public void AddRecord(CleanHistoryRecord record)
    {
        // Insertion order decides "newest", and the count cap is applied before the age cutoff.
        // With 30 retention days, records whose CleanTime is more than 30 days before now are
        // dropped. The retention setting is read on every add.
        _history.Insert(0, record);
        if (_history.Count > 100)
            _history.RemoveRange(100, _history.Count - 100);
        var oldest = DateTime.Now.AddDays(-SettingsService.Instance.Current.HistoryRetentionDays);
        _history.RemoveAll(r => r.CleanTime < oldest);
        SaveHistory();
    }

    public List<CleanHistoryRecord> GetAllRecords()
    {
        // A new list is returned, so callers cannot reorder the stored one, though the records
        // themselves are shared.
        return new List<CleanHistoryRecord>(_history);
    }

    public List<CleanHistoryRecord> GetRecentRecords(int count)
    {
        // Math.Min handles counts larger than the list. A negative count makes GetRange throw.
        int actualCount = Math.Min(count, _history.Count);
        return _history.GetRange(0, actualCount);
    }

    public void ClearHistory()
    {
        _history.Clear();
        SaveHistory();
    }

    public (long totalSize, int totalCount, int sessionCount) GetStatistics()
    {
        long totalSize = 0;
        int totalCount = 0;

        foreach (var record in _history)
        {
            // Sizes are summed in a long, so large totals across up to 100 records don't overflow
            // int.
            totalSize += record.TotalSize;
            totalCount += record.TotalCount;
        }

        return (totalSize, totalCount, _history.Count);
    }

    private void LoadHistory()
    {
        _history = new List<CleanHistoryRecord>();
        try
        {
            if (File.Exists(_historyFilePath))
            {
                var json = File.ReadAllText(_historyFilePath);
                // A file containing JSON null gives an empty list. A corrupt file also gives an
                // empty list, which the next save overwrites.
                _history = JsonSerializer.Deserialize<List<CleanHistoryRecord>>(json) ?? new List<CleanHistoryRecord>();
            }
        }
        catch
        {
            _history = new List<CleanHistoryRecord>();
        }
    }

    private void SaveHistory()
    {
        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(_history, options);
            // Write failures are ignored, and the in-memory list keeps the change.
            File.WriteAllText(_historyFilePath, json);
        }
        catch { }
    }
}
