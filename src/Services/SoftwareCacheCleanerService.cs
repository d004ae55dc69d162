/*
 * Finds and deletes cache files of a fixed list of ten programs. The constructor resolves each
 * program's cache folders from the current user's special folders. ScanAsync walks those folders
 * on a worker thread, turns each readable file into a selected CleanItem tagged with the program's
 * name, and groups them into one SoftwareCacheResult per program that has any files. CleanAsync
 * receives a flat list of such items, deletes the selected ones that still exist and returns how
 * many it removed. Progress is reported as a whole percentage after each program or item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CleanMaster.Models;

namespace CleanMaster.Services
{
    /// <summary>
    /// 软件缓存清理服务
    /// </summary>
    public class SoftwareCacheCleanerService
    {
        /// <summary>
        /// Built once in the constructor and only read afterwards. Each entry may list several
        /// folders, some of which may not exist on a given machine.
        /// </summary>
        private readonly List<SoftwareCacheInfo> _softwareList;

        public SoftwareCacheCleanerService()
        {
            _softwareList = InitializeSoftwareList();
        }

        /// <summary>
        /// 初始化支持的软件列表
        /// </summary>
        private List<SoftwareCacheInfo> InitializeSoftwareList()
        {
            // Resolved once here, so every path in the list is absolute and stays fixed for this
            // instance's lifetime.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            return new List<SoftwareCacheInfo>
            {
                new SoftwareCacheInfo
                {
                    // Name doubles as the Category of each scanned file and as the SoftwareName of
                    // the result, so it identifies the program in both places.
                    Name = "微信",
                    Icon = "💬",
                    CachePaths = new List<string>
                    {
                        Path.Combine(userProfile, "Documents", "WeChat Files", "All Users", "Cache"),
                        Path.Combine(userProfile, "Documents", "WeChat Files", "All Users", "log")
                    }
                },
                new SoftwareCacheInfo
                {
                    Name = "QQ",
                    Icon = "🐧",
                    CachePaths = new List<string>
                    {
                        Path.Combine(localAppData, "Tencent", "QQ", "UserDataInfo", "CacheData"),
                        Path.Combine(appData, "Tencent", "QQ", "Temp")
                    }
                },
                new SoftwareCacheInfo
                {
                    Name = "钉钉",
                    Icon = "📱",
                    CachePaths = new List<string>
                    {
                        Path.Combine(localAppData, "DingTalk", "Cache")
                    }
                },
                new SoftwareCacheInfo
                {
                    Name = "网易云音乐",
                    Icon = "🎵",
                    CachePaths = new List<string>
                    {
                        Path.Combine(localAppData, "Netease", "CloudMusic", "Cache"),
                        Path.Combine(appData, "Netease", "CloudMusic", "cache")
                    }
                },
                new SoftwareCacheInfo
                {
                    Name = "百度网盘",
                    Icon = "☁\uFE0F",
                    CachePaths = new List<string>
                    {
                        Path.Combine(appData, "baidu", "BaiduNetdisk", "cache")
                    }
                },
                new SoftwareCacheInfo
                {
                    Name = "迅雷",
                    Icon = "⚡",
                    CachePaths = new List<string>
                    {
                        Path.Combine(appData, "Thunder Network", "Thunder", "Cache")
                    }
                },
                new SoftwareCacheInfo
                {
                    Name = "腾讯视频",
                    Icon = "📺",
                    CachePaths = new List<string>
                    {
                        Path.Combine(appData, "Tencent", "QQLive", "Cache")
                    }
                },
                new SoftwareCacheInfo
                {
                    Name = "爱奇艺",
                    Icon = "🎬",
                    CachePaths = new List<string>
                    {
                        Path.Combine(localAppData, "IQIYI Video", "Cache")
                    }
                },
                new SoftwareCacheInfo
                {
                    Name = "Steam",
                    Icon = "🎮",
                    CachePaths = new List<string>
                    {
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam", "appcache"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "appcache")
                    }
                },
                new SoftwareCacheInfo
                {
                    Name = "Visual Studio Code",
                    Icon = "💻",
                    CachePaths = new List<string>
                    {
                        Path.Combine(appData, "Code", "Cache"),
                        Path.Combine(appData, "Code", "CachedData")
                    }
                }
            };
        }

        /// <summary>
        /// 扫描所有支持的软件缓存
        /// </summary>
        public async Task<List<SoftwareCacheResult>> ScanAsync(IProgress<int>? progress = null)
        {
            // Only programs with at least one found file end up here, so this list can be shorter
            // than _softwareList or even empty.
            var results = new List<SoftwareCacheResult>();
            int totalSoftware = _softwareList.Count;
            int currentIndex = 0;

            await Task.Run(() =>
            {
                // Programs are scanned one after another on a single worker thread, so results,
                // totalSize and cacheItems need no locking.
                foreach (var software in _softwareList)
                {
                    try
                    {
                        var cacheItems = new List<CleanItem>();
                        long totalSize = 0;

                        // A program's size and item list add up across all of its folders. A
                        // missing folder is skipped silently.
                        foreach (var cachePath in software.CachePaths)
                        {
                            if (Directory.Exists(cachePath))
                            {
                                try
                                {
                                    // All files in every subfolder are listed at once; unreadable
                                    // subfolders are left out.
                                    var files = Directory.GetFiles(cachePath, "*.*", SystemTempCleanerService.AllFiles);
                                    foreach (var file in files)
                                    {
                                        try
                                        {
                                            // FileInfo.Length throws if the file vanished after
                                            // listing. The catch below then drops only that file.
                                            var fileInfo = new FileInfo(file);
                                            totalSize += fileInfo.Length;

                                            // Every found file starts selected, so CleanAsync
                                            // deletes all of them unless a caller clears
                                            // IsSelected.
                                            cacheItems.Add(new CleanItem
                                            {
                                                Name = fileInfo.Name,
                                                Path = fileInfo.FullName,
                                                Size = fileInfo.Length,
                                                Category = software.Name,
                                                LastModified = fileInfo.LastWriteTime,
                                                IsSelected = true,
                                                Description = "软件缓存文件"
                                            });
                                        }
                                        catch { }
                                    }
                                }
                                catch { }
                            }
                        }

                        // 如果有缓存文件，添加到结果中
                        if (cacheItems.Count > 0)
                        {
                            // ItemCount equals CacheItems.Count at creation, and TotalSize is the
                            // sum of those files' lengths. For example, two files of 1000 and 3000
                            // bytes give 2 and 4000.
                            results.Add(new SoftwareCacheResult
                            {
                                SoftwareName = software.Name,
                                Icon = software.Icon,
                                CacheItems = cacheItems,
                                TotalSize = totalSize,
                                ItemCount = cacheItems.Count
                            });
                        }
                    }
                    catch { }

                    // Progress counts programs, not files. With ten entries each step adds 10,
                    // giving 10, 20 and so on up to 100, including steps for programs that failed
                    // or had nothing.
                    currentIndex++;
                    progress?.Report((int)((double)currentIndex / totalSoftware * 100));
                }
            });

            return results;
        }

        /// <summary>
        /// 清理软件缓存
        /// </summary>
        public async Task<int> CleanAsync(List<CleanItem> items, IProgress<int>? progress = null)
        {
            // Counts only files that File.Delete removed without throwing.
            int deletedCount = 0;
            int totalItems = items.Count;

            await Task.Run(() =>
            {
                for (int i = 0; i < totalItems; i++)
                {
                    var item = items[i];
                    // Every selected file that still exists is passed to File.Delete regardless of
                    // category, so only file items belong in this list; one already gone is not counted.
                    if (item.IsSelected && File.Exists(item.Path))
                    {
                        try
                        {
                            // A locked or protected file throws here. It is skipped and left
                            // uncounted, and the loop carries on.
                            File.Delete(item.Path);
                            deletedCount++;
                        }
                        catch { }
                    }

                    // Reported per item whether or not it was deleted. With 4 items the reports
                    // are 25, 50, 75 and 100, and an empty list reports nothing and returns 0.
                    progress?.Report((int)((double)(i + 1) / totalItems * 100));
                }
            });

            return deletedCount;
        }
    }
}
