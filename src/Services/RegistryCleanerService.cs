/*
 * Reports and empties a fixed set of Windows history keys in the registry. The constructor fills
 * _checkItems once. ScanAsync opens each listed key read-only on a worker thread and turns every
 * key holding values or subkeys into one CleanItem, whose Path is the hive name plus the subkey
 * path. CleanAsync takes such items back, and CleanRegistryItem maps each one to its check item by
 * matching that path, then deletes every value and subkey under it. Errors at each level are
 * swallowed, so scans can return partial lists and cleans partial counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Threading.Tasks;
using CleanMaster.Models;

namespace CleanMaster.Services
{
    /// <summary>
    /// 注册表清理服务
    /// </summary>
    public class RegistryCleanerService
    {
        /// <summary>
        /// Shared by ScanAsync and CleanRegistryItem. Its order decides which entry Find returns
        /// when an item path contains more than one SubKeyPath.
        /// </summary>
        private readonly List<RegistryCheckItem> _checkItems = new();

        public RegistryCleanerService()
        {
            InitializeCheckItems();
        }

        /// <summary>
        /// 初始化检查项目
        /// </summary>
        private void InitializeCheckItems()
        {
            // 检查常见的历史记录注册表项
            _checkItems.Add(new RegistryCheckItem
            {
                Category = "MUI缓存",
                RootKey = Registry.LocalMachine,
                SubKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\MUICache",
                Description = "多语言用户界面缓存"
            });

            _checkItems.Add(new RegistryCheckItem
            {
                Category = "最近文件记录",
                RootKey = Registry.CurrentUser,
                SubKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\RecentDocs",
                Description = "最近使用的文档记录"
            });

            _checkItems.Add(new RegistryCheckItem
            {
                Category = "运行历史",
                RootKey = Registry.CurrentUser,
                SubKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\RunMRU",
                Description = "运行对话框历史记录"
            });

            _checkItems.Add(new RegistryCheckItem
            {
                Category = "搜索历史",
                RootKey = Registry.CurrentUser,
                SubKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\WordWheelQuery",
                Description = "Windows搜索历史记录"
            });
        }

        /// <summary>
        /// 扫描无效注册表项
        /// </summary>
        public async Task<List<CleanItem>> ScanAsync(IProgress<int>? progress = null)
        {
            var items = new List<CleanItem>();
            int totalItems = _checkItems.Count;
            int currentItem = 0;

            await Task.Run(() =>
            {
                // Runs sequentially on one worker thread, so adding to the items list needs no
                // lock.
                foreach (var checkItem in _checkItems)
                {
                    try
                    {
                        var keyItems = ScanRegistryKey(checkItem);
                        items.AddRange(keyItems);
                    }
                    catch { }

                    // Progress advances even when a key fails, so the last report is 100. With the
                    // four check items the reports are 25, 50, 75 and 100.
                    currentItem++;
                    progress?.Report((int)((double)currentItem / totalItems * 100));
                }
            });

            return items;
        }

        /// <summary>
        /// 扫描注册表项
        /// </summary>
        private List<CleanItem> ScanRegistryKey(RegistryCheckItem checkItem)
        {
            var items = new List<CleanItem>();

            try
            {
                // Opened read-only. OpenSubKey gives null when the key does not exist, which
                // leaves the returned list empty.
                using var key = checkItem.RootKey.OpenSubKey(checkItem.SubKeyPath, false);
                if (key != null)
                {
                    var valueNames = key.GetValueNames();
                    var subKeyNames = key.GetSubKeyNames();

                    // Values and direct subkeys are counted together, without recursing. Size is
                    // this count times 100, so 3 values and 2 subkeys give 5 entries and a Size of
                    // 500.
                    int totalValues = valueNames.Length + subKeyNames.Length;
                    
                    if (totalValues > 0)
                    {
                        // At most one item is produced per key. Path starts with the hive's Name,
                        // e.g. HKEY_CURRENT_USER\SOFTWARE\...\RunMRU, which CleanRegistryItem
                        // later matches back to this check item. LastModified is the scan time,
                        // not the key's own time.
                        items.Add(new CleanItem
                        {
                            Name = checkItem.Category,
                            Path = $"{checkItem.RootKey.Name}\\{checkItem.SubKeyPath}",
                            Size = totalValues * 100,
                            Category = "注册表",
                            LastModified = DateTime.Now,
                            IsSelected = true,
                            Description = $"{checkItem.Description} (共 {totalValues} 项)"
                        });
                    }
                }
            }
            catch { }

            return items;
        }

        /// <summary>
        /// 清理无效注册表项
        /// </summary>
        public async Task<int> CleanAsync(List<CleanItem> items, IProgress<int>? progress = null)
        {
            int cleanedCount = 0;
            int totalItems = items.Count;

            await Task.Run(() =>
            {
                for (int i = 0; i < totalItems; i++)
                {
                    var item = items[i];
                    // Only selected items carrying the category that ScanRegistryKey sets are
                    // touched. Other items are skipped but still advance the progress.
                    if (item.IsSelected && item.Category == "注册表")
                    {
                        try
                        {
                            CleanRegistryItem(item);
                            // Counted whenever CleanRegistryItem returns without throwing, which
                            // includes the cases where no check item matches or the key no longer
                            // exists.
                            cleanedCount++;
                        }
                        catch { }
                    }

                    // An empty list never enters the loop, so nothing is reported and 0 is
                    // returned.
                    progress?.Report((int)((double)(i + 1) / totalItems * 100));
                }
            });

            return cleanedCount;
        }

        /// <summary>
        /// 清理单个注册表项
        /// </summary>
        private void CleanRegistryItem(CleanItem item)
        {
            // The key to clear comes from the matching check item rather than from parsing
            // item.Path, so only the four listed keys can be opened here.
            var checkItem = _checkItems.Find(ci => item.Path.Contains(ci.SubKeyPath));
            if (checkItem != null)
            {
                // Opened writable; if access is denied the exception reaches CleanAsync, which then
                // does not count the item as cleaned.
                using var key = checkItem.RootKey.OpenSubKey(checkItem.SubKeyPath, true);
                if (key != null)
                {
                    // 清理所有值
                    foreach (var valueName in key.GetValueNames())
                    {
                        try
                        {
                            // A value that cannot be deleted is skipped, so the remaining values
                            // are still tried.
                            key.DeleteValue(valueName);
                        }
                        catch { }
                    }

                    // 清理所有子键
                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        try
                        {
                            // DeleteSubKeyTree removes the subkey with everything below it. A
                            // failure leaves that subkey in place and moves on to the next.
                            key.DeleteSubKeyTree(subKeyName);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// 备份注册表（暂未实现，直接返回成功）
        /// </summary>
        public async Task<bool> BackupRegistryAsync(string backupPath)
        {
            return await Task.Run(() =>
            {
                try
                {
                    return true;
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// 注册表检查项
        /// </summary>
        public class RegistryCheckItem
        {
            public string Category { get; set; }
            /// <summary>
            /// A hive key such as Registry.CurrentUser. Its Name begins the Path of every scanned
            /// item.
            /// </summary>
            public RegistryKey RootKey { get; set; }
            public string SubKeyPath { get; set; }
            public string Description { get; set; }
        }
    }
}
