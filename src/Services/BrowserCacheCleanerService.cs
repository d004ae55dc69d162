/*
 * Finds browser cache files and deletes the ones the user selects. The constructor builds a fixed
 * map from browser name to cache root folders: the default-profile and shader caches for Chrome
 * and Edge, and the cache2 folder of every Firefox profile present at construction time. ScanAsync
 * walks every existing root on one background task, turns each file into a selected CleanItem, and
 * reports progress once per browser. CleanAsync deletes the path of each selected item. Errors are
 * swallowed at every level, so unreadable files or folders are simply skipped.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using CleanMaster.Models;

namespace CleanMaster.Services;

public class BrowserCacheCleanerService
{
    /// <summary>
    /// Each key is the browser name, and it also becomes part of each item's Category and
    /// Description. The "Mozilla Firefox" key switches on the cache2 rule in ScanDirectory.
    /// </summary>
    private readonly Dictionary<string, List<string>> _browserPaths = new();

    public BrowserCacheCleanerService()
    {
        InitializeBrowserPaths();
    }

    private void InitializeBrowserPaths()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        _browserPaths["Google Chrome"] = new List<string>
        {
            Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Cache"),
            Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Code Cache"),
            Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "GPUCache"),
            Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Service Worker", "CacheStorage"),
            Path.Combine(localAppData, "Google", "Chrome", "User Data", "ShaderCache")
        };

        _browserPaths["Microsoft Edge"] = new List<string>
        {
            Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Cache"),
            Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Code Cache"),
            Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "GPUCache"),
            Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Service Worker", "CacheStorage"),
            Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "ShaderCache")
        };

        // Firefox roots are the cache2 folders of each profile, so ScanDirectory only descends
        // into subfolders whose path contains "cache2".
        _browserPaths["Mozilla Firefox"] = new List<string>();
        // Profiles are looked for under both local and roaming AppData, and only once. Profiles
        // created later are not seen until a new instance is built.
        foreach (var profiles in new[] { Path.Combine(localAppData, "Mozilla", "Firefox", "Profiles"), Path.Combine(appData, "Mozilla", "Firefox", "Profiles") })
        {
            if (Directory.Exists(profiles))
                foreach (var profile in Directory.GetDirectories(profiles))
                    _browserPaths["Mozilla Firefox"].Add(Path.Combine(profile, "cache2"));
        }
    }

    public async Task<List<CleanItem>> ScanAsync(IProgress<int>? progress = null)
    {
        var items = new List<CleanItem>();
        // The map always has three keys, so progress goes 33, 66, 100. For example, (int)(2/3*100)
        // truncates 66.7 to 66.
        var browserList = new List<string>(_browserPaths.Keys);
        var totalBrowsers = browserList.Count;
        var currentBrowser = 0;

        // All scanning runs on this single task, so the shared items list is filled without
        // locking.
        await Task.Run(() =>
        {
            foreach (var browser in browserList)
            {
                var paths = _browserPaths[browser];
                foreach (var path in paths)
                {
                    // Each root has its own try, so a failing root doesn't stop the remaining
                    // roots or browsers.
                    try
                    {
                        if (Directory.Exists(path))
                        {
                            ScanDirectory(path, browser, items);
                        }
                    }
                    catch { }
                }
                currentBrowser++;
                progress?.Report((int)((double)currentBrowser / totalBrowsers * 100));
            }
        });

        return items;
    }

    private void ScanDirectory(string path, string browser, List<CleanItem> items)
    {
        try
        {
            // Files are listed one level at a time and subfolders are recursed manually. If
            // listing fails here, only this folder and its subtree are skipped.
            var files = Directory.GetFiles(path, "*.*", SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                try
                {
                    var fileInfo = new FileInfo(file);
                    // Files with .db, .sqlite or .json extensions are skipped, compared
                    // case-insensitively.
                    if (fileInfo.Extension.Equals(".db", StringComparison.OrdinalIgnoreCase) ||
                        fileInfo.Extension.Equals(".sqlite", StringComparison.OrdinalIgnoreCase) ||
                        fileInfo.Extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Items start selected. Size is the file's byte length at scan time.
                    items.Add(new CleanItem
                    {
                        Name = fileInfo.Name,
                        Path = fileInfo.FullName,
                        Size = fileInfo.Length,
                        Category = browser + "缓存",
                        LastModified = fileInfo.LastWriteTime,
                        IsSelected = true,
                        Description = $"{browser}浏览器缓存文件"
                    });
                }
                catch { }
            }

            var subDirs = Directory.GetDirectories(path);
            foreach (var subDir in subDirs)
            {
                // Subfolder paths begin with their root, which already ends in cache2, so for
                // Firefox this test passes for every subfolder below a root.
                if (browser == "Mozilla Firefox" && subDir.Contains("cache2"))
                {
                    ScanDirectory(subDir, browser, items);
                }
                else if (browser != "Mozilla Firefox")
                {
                    ScanDirectory(subDir, browser, items);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Only successful deletions are counted. Paths that no longer exist are passed over silently.
    /// Progress counts unselected items too. An empty list reports no progress and returns 0.
    /// </summary>
    public async Task<int> CleanAsync(List<CleanItem> items, IProgress<int>? progress = null)
    {
        int deletedCount = 0;
        int totalItems = items.Count;

        await Task.Run(() =>
        {
            for (int i = 0; i < totalItems; i++)
            {
                var item = items[i];
                if (item.IsSelected)
                {
                    try
                    {
                        if (File.Exists(item.Path))
                        {
                            File.Delete(item.Path);
                            deletedCount++;
                        }
                        else if (Directory.Exists(item.Path))
                        {
                            // Folder paths are deleted recursively. Items from ScanAsync are
                            // files, but callers may pass folder items.
                            Directory.Delete(item.Path, true);
                            deletedCount++;
                        }
                    }
                    catch { }
                }
                progress?.Report((int)((double)(i + 1) / totalItems * 100));
            }
        });

        return deletedCount;
    }

    /// <summary>
    /// A browser counts as installed when any one of its cache roots exists. For Firefox, that
    /// means at least one profile must have a cache2 folder.
    /// </summary>
    public List<string> GetInstalledBrowsers()
    {
        var installedBrowsers = new List<string>();
        foreach (var kvp in _browserPaths)
        {
            foreach (var path in kvp.Value)
            {
                if (Directory.Exists(path))
                {
                    if (!installedBrowsers.Contains(kvp.Key))
                        installedBrowsers.Add(kvp.Key);
                    break;
                }
            }
        }
        return installedBrowsers;
    }
}
