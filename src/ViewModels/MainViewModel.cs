/*
 * Drives the main cleaning screen. A scan walks each junk category enabled in the settings, calls
 * the matching service, adds one ScanResult per category and every found item to CleanItems, and
 * keeps running totals. A clean takes the selected results, passes their selected items to the
 * service that found them, records statistics, history and a heartbeat, and then rescans. Files
 * that survive the clean can be force-deleted if a dialog is accepted. IsScanning and IsCleaning
 * together form IsProcessing, which gates all three commands so a scan and a clean never overlap;
 * the quick clean, also fired by the scheduled task, is a scan followed by a clean.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using CleanMaster.Models;
using CleanMaster.Services;
using CleanMaster.Utils;
using CleanMaster.Views;

namespace CleanMaster.ViewModels;

/// <summary>
/// 主窗口视图模型
/// </summary>
public class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The services are built once in the constructor and live as long as this view model, so
    /// scanning and cleaning a category use the same instance.
    /// </summary>
    private readonly SystemTempCleanerService _systemTempCleaner;
    private readonly BrowserCacheCleanerService _browserCacheCleaner;
    private readonly RecycleBinCleanerService _recycleBinCleaner;
    private readonly LargeFileScannerService _largeFileScanner;
    private readonly DuplicateFileDetectorService _duplicateFileDetector;
    private readonly RegistryCleanerService _registryCleaner;
    private readonly SoftwareCacheCleanerService _softwareCacheCleaner;
    private readonly UpdateService _updateService;
    private readonly CleanHistoryService _cleanHistory;

    public MainViewModel()
    {
        _systemTempCleaner = new SystemTempCleanerService();
        _browserCacheCleaner = new BrowserCacheCleanerService();
        _recycleBinCleaner = new RecycleBinCleanerService();
        _largeFileScanner = new LargeFileScannerService();
        _duplicateFileDetector = new DuplicateFileDetectorService();
        _registryCleaner = new RegistryCleanerService();
        _softwareCacheCleaner = new SoftwareCacheCleanerService();
        _updateService = new UpdateService();
        _cleanHistory = new CleanHistoryService();

        // This class only clears and refills these two collections afterwards, so bound views keep
        // the same instances across scans.
        ScanResults = new ObservableCollection<ScanResult>();
        CleanItems = new ObservableCollection<CleanItem>();

        // Both command bodies are async void lambdas, so any exception must be caught inside
        // ScanAsync or CleanAsync. None starts while a scan or clean runs, so two scans never
        // fill the same lists at once.
        ScanCommand = new RelayCommand(async _ => await ScanAsync(), _ => !IsProcessing);
        CleanCommand = new RelayCommand(async _ => await CleanAsync(), _ => !IsProcessing && TotalJunkCount > 0);
        QuickCleanCommand = new RelayCommand(async _ => await QuickCleanAsync(), _ => !IsProcessing);
        // The scheduled clean fires on a pool thread and runs the quick clean on the UI thread.
        AutoTaskService.AutoCleanTriggered += (_, _) => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // When a scan or clean is already running, CanExecute is false and the scheduled run
            // is skipped rather than queued.
            if (QuickCleanCommand.CanExecute(null)) QuickCleanCommand.Execute(null);
        });
    }

    #region 属性

    /// <summary>
    /// 扫描结果列表
    /// </summary>
    public ObservableCollection<ScanResult> ScanResults { get; set; }

    /// <summary>
    /// 清理项列表
    /// </summary>
    public ObservableCollection<CleanItem> CleanItems { get; set; }

    /// <summary>
    /// 是否正在扫描
    /// </summary>
    private bool _isScanning;
    public bool IsScanning
    {
        get => _isScanning;
        set
        {
            // IsProcessing is computed from both flags and has no setter, so its change is raised
            // by hand whenever either flag reports a change.
            if (SetProperty(ref _isScanning, value))
            {
                OnPropertyChanged(nameof(IsProcessing));
            }
        }
    }

    /// <summary>
    /// 是否正在清理
    /// </summary>
    private bool _isCleaning;
    public bool IsCleaning
    {
        get => _isCleaning;
        set
        {
            if (SetProperty(ref _isCleaning, value))
            {
                OnPropertyChanged(nameof(IsProcessing));
            }
        }
    }

    /// <summary>
    /// 是否正在处理（扫描或清理）
    /// </summary>
    public bool IsProcessing => IsScanning || IsCleaning;

    /// <summary>
    /// 扫描进度
    /// </summary>
    private int _scanProgress;
    public int ScanProgress
    {
        get => _scanProgress;
        set => SetProperty(ref _scanProgress, value);
    }

    /// <summary>
    /// 状态消息
    /// </summary>
    private string _scanStatusMessage;
    public string ScanStatusMessage
    {
        get => _scanStatusMessage;
        set => SetProperty(ref _scanStatusMessage, value);
    }

    /// <summary>
    /// 当前扫描项
    /// </summary>
    private string _currentScanItem;
    public string CurrentScanItem
    {
        get => _currentScanItem;
        set => SetProperty(ref _currentScanItem, value);
    }

    /// <summary>
    /// 总垃圾大小
    /// </summary>
    private long _totalJunkSize;
    public long TotalJunkSize
    {
        get => _totalJunkSize;
        set
        {
            // The formatted text is derived from this value, so bindings to it are told to refresh
            // along with it.
            if (SetProperty(ref _totalJunkSize, value))
            {
                OnPropertyChanged(nameof(TotalJunkSizeFormatted));
            }
        }
    }

    /// <summary>
    /// 总垃圾数量
    /// </summary>
    private int _totalJunkCount;
    public int TotalJunkCount
    {
        get => _totalJunkCount;
        set
        {
            // The clean command's CanExecute reads this count, so it is re-queried on every
            // change; the call goes through the dispatcher and is skipped when no WPF application
            // exists.
            if (SetProperty(ref _totalJunkCount, value))
            {
                // 通知命令更新状态
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    (CleanCommand as RelayCommand)?.RaiseCanExecuteChanged();
                });
            }
        }
    }

    /// <summary>
    /// 格式化后的总垃圾大小
    /// </summary>
    public string TotalJunkSizeFormatted
    {
        get
        {
            // Divides by 1024 until the value is under 1024 or TB is reached, then shows up to two
            // decimals: 1536 bytes gives "1.5 KB" and 0 gives "0 B".
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double size = TotalJunkSize;
            int order = 0;
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            return $"{size:0.##} {sizes[order]}";
        }
    }

    #endregion

    #region 命令

    public ICommand ScanCommand { get; }
    public ICommand CleanCommand { get; }
    public ICommand QuickCleanCommand { get; }

    #endregion

    #region 方法

    /// <summary>
    /// 执行扫描
    /// </summary>
    private async Task ScanAsync()
    {
        // The lists and totals are reset before the try block, so a scan that fails partway keeps
        // whatever the earlier steps found.
        IsScanning = true;
        ScanProgress = 0;
        ScanResults.Clear();
        CleanItems.Clear();
        TotalJunkSize = 0;
        TotalJunkCount = 0;

        // 获取扫描设置
        var settings = SettingsService.Instance.Current;

        try
        {
            int step = 0;
            
            // 计算启用的扫描选项数量
            int enabledOptionsCount = 
                (settings.ScanSystemTemp ? 1 : 0) +
                (settings.ScanBrowserCache ? 1 : 0) +
                (settings.ScanRecycleBin ? 1 : 0) +
                (settings.ScanRegistry ? 1 : 0) +
                (settings.ScanSoftwareCache ? 1 : 0);
            
            // With nothing enabled no step runs, and the divisor of 1 only avoids division by
            // zero; the scan then ends at 100 with zero items.
            if (enabledOptionsCount == 0) enabledOptionsCount = 1;
            // Integer division: with three options enabled each step is worth 33, so three
            // finished steps reach 99 and the final assignment below lifts the bar to 100.
            int perStep = 100 / enabledOptionsCount;

            // 1. 扫描系统临时文件
            if (settings.ScanSystemTemp)
            {
                ScanStatusMessage = "🔍 正在扫描系统临时文件...";
                CurrentScanItem = "系统临时文件";
                // The Progress<int> is created here on the UI thread, so its callback runs there
                // and may set bound properties; step is read when the callback runs, not when the
                // callback is created.
                var systemTempItems = await _systemTempCleaner.ScanAsync(new Progress<int>(p =>
                {
                    // Maps the service's 0–100 into this step's slice: with perStep 33 and step 1,
                    // p = 50 gives 33 + 1650 / 100 = 33 + 16 = 49.
                    ScanProgress = step * perStep + (p * perStep / 100);
                    ScanStatusMessage = $"🔍 扫描系统临时文件... {p}%";
                }));
                AddScanResult("系统临时文件", systemTempItems);
                step++;
                ScanProgress = step * perStep;
            }

            // 2. 扫描浏览器缓存
            if (settings.ScanBrowserCache)
            {
                ScanStatusMessage = "🌐 正在扫描浏览器缓存...";
                CurrentScanItem = "浏览器缓存";
                var browserCacheItems = await _browserCacheCleaner.ScanAsync(new Progress<int>(p =>
                {
                    ScanProgress = step * perStep + (p * perStep / 100);
                    ScanStatusMessage = $"🌐 扫描浏览器缓存... {p}%";
                }));
                AddScanResult("浏览器缓存", browserCacheItems);
                step++;
                ScanProgress = step * perStep;
            }

            // 3. 扫描回收站
            if (settings.ScanRecycleBin)
            {
                ScanStatusMessage = "🗑️ 正在扫描回收站...";
                CurrentScanItem = "回收站";
                // The recycle bin is only measured, not listed: it adds one result with no Items
                // and nothing to CleanItems, and nothing at all when its size is 0.
                var (recycleSize, recycleCount) = await _recycleBinCleaner.GetRecycleBinInfoAsync();
                if (recycleSize > 0)
                {
                    ScanResults.Add(new ScanResult
                    {
                        Category = CleanCategory.RecycleBin,
                        CategoryName = "回收站",
                        TotalSize = recycleSize,
                        ItemCount = (int)recycleCount,
                        CanClean = true,
                        Icon = "🗑️",
                        Description = "清空回收站以释放空间"
                    });
                    TotalJunkSize += recycleSize;
                    TotalJunkCount += (int)recycleCount;
                }
                step++;
                ScanProgress = step * perStep;
                ScanStatusMessage = "✅ 回收站扫描完成";
            }

            // 4. 扫描注册表
            if (settings.ScanRegistry)
            {
                ScanStatusMessage = "⚙️ 正在扫描注册表...";
                CurrentScanItem = "注册表";
                var registryItems = await _registryCleaner.ScanAsync(new Progress<int>(p =>
                {
                    ScanProgress = step * perStep + (p * perStep / 100);
                    ScanStatusMessage = $"⚙️ 扫描注册表... {p}%";
                }));
                AddScanResult("注册表", registryItems);
                step++;
                ScanProgress = step * perStep;
            }

            // 5. 扫描常用软件缓存
            if (settings.ScanSoftwareCache)
            {
                ScanStatusMessage = "📱 正在扫描常用软件缓存...";
                CurrentScanItem = "软件缓存";
                // Each result returned here is one program's cache, added as its own SoftwareCache
                // ScanResult with that program's name, icon and items.
                var softwareCacheResults = await _softwareCacheCleaner.ScanAsync(new Progress<int>(p =>
                {
                    ScanProgress = step * perStep + (p * perStep / 100);
                    ScanStatusMessage = $"📱 扫描软件缓存... {p}%";
                }));
                
                foreach (var result in softwareCacheResults)
                {
                    ScanResults.Add(new ScanResult
                    {
                        Category = CleanCategory.SoftwareCache,
                        CategoryName = result.SoftwareName,
                        TotalSize = result.TotalSize,
                        ItemCount = result.ItemCount,
                        CanClean = true,
                        Icon = result.Icon,
                        Description = $"扫描到 {result.ItemCount} 个缓存文件",
                        Items = result.CacheItems
                    });
                    TotalJunkSize += result.TotalSize;
                    TotalJunkCount += result.ItemCount;
                    foreach (var item in result.CacheItems)
                    {
                        CleanItems.Add(item);
                    }
                }
                step++;
                // This last step sets 100 directly rather than step * perStep.
                ScanProgress = 100;
            }

            // Forces 100 whatever rounding left, for example 99 with three options enabled.
            ScanProgress = 100;
            ScanStatusMessage = $"✨ 扫描完成! 发现 {TotalJunkCount} 个项目,共 {TotalJunkSizeFormatted}";
            CurrentScanItem = "完成";
            
            // 记录扫描次数
            _updateService.RecordScan();
        }
        catch (Exception ex)
        {
            // An exception from any service stops the remaining steps; the message shows its text
            // and RecordScan is not reached.
            ScanStatusMessage = $"❌ 扫描出错: {ex.Message}";
            CurrentScanItem = "错误";
        }
        finally
        {
            // Cleared on every path, so IsProcessing drops and the commands become available again
            // even after an error.
            IsScanning = false;
        }
    }

    /// <summary>
    /// 添加扫描结果
    /// </summary>
    private void AddScanResult(string category, System.Collections.Generic.List<CleanItem> items)
    {
        // An empty list adds no result, so a category with nothing found does not appear.
        if (items.Count > 0)
        {
            long totalSize = 0;
            foreach (var item in items)
            {
                totalSize += item.Size;
                CleanItems.Add(item);
            }
            
            // Only these three names map to their own category; any other name falls back to
            // SystemTemp, so a new caller needs its name added here.
            var cleanCategory = category switch
            {
                "系统临时文件" => CleanCategory.SystemTemp,
                "浏览器缓存" => CleanCategory.BrowserCache,
                "注册表" => CleanCategory.Registry,
                _ => CleanCategory.SystemTemp
            };
            
            // The result keeps the same list that was fed into CleanItems, so selection changes on
            // either side concern the same item objects.
            ScanResults.Add(new ScanResult
            {
                Category = cleanCategory,
                CategoryName = category,
                TotalSize = totalSize,
                ItemCount = items.Count,
                CanClean = true,
                Icon = GetCategoryIcon(cleanCategory),
                Description = GetCategoryDescription(cleanCategory),
                Items = items
            });
            
            TotalJunkSize += totalSize;
            TotalJunkCount += items.Count;
        }
    }

    /// <summary>
    /// 执行清理
    /// </summary>
    private async Task CleanAsync()
    {
        // When confirmation is on and the user answers anything but Yes, nothing is touched and
        // IsCleaning never becomes true.
        var settings = SettingsService.Instance.Current;
        if (settings.ConfirmBeforeClean && System.Windows.MessageBox.Show("确定要清理选中的项目吗？", "确认清理",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;

        IsCleaning = true;
        ScanStatusMessage = "正在清理...";

        try
        {
            int totalCleaned = 0;
            int totalSkipped = 0;
            long cleanedSize = 0;
            var allFailedItems = new System.Collections.Generic.List<CleanItem>();
            // Snapshot of the selected results, iterated across the awaits below and later used
            // for the history record's category names.
            var selectedResults = ScanResults.Where(r => r.IsSelected).ToList();
            
            foreach (var result in selectedResults)
            {
                if (result.Category == CleanCategory.RecycleBin)
                {
                    await _recycleBinCleaner.EmptyRecycleBinAsync();
                    // The whole bin is emptied regardless of per-item selection, so the full
                    // scanned count and size are credited.
                    totalCleaned += result.ItemCount;
                    cleanedSize += result.TotalSize;
                }
                else if (result.Items != null && result.Items.Count > 0)
                {
                    // Only the items left selected inside a category are passed on; a category
                    // with none selected is skipped.
                    var itemsToClean = result.Items.Where(i => i.IsSelected).ToList();
                    if (itemsToClean.Count > 0)
                    {
                        int cleaned = 0;
                        // The category set at scan time picks the service; any other category
                        // leaves cleaned at 0.
                        switch (result.Category)
                        {
                            case CleanCategory.SystemTemp:
                                cleaned = await _systemTempCleaner.CleanAsync(itemsToClean);
                                break;
                            case CleanCategory.BrowserCache:
                                cleaned = await _browserCacheCleaner.CleanAsync(itemsToClean);
                                break;
                            case CleanCategory.Registry:
                                cleaned = await _registryCleaner.CleanAsync(itemsToClean);
                                break;
                            case CleanCategory.SoftwareCache:
                                cleaned = await _softwareCacheCleaner.CleanAsync(itemsToClean);
                                break;
                        }
                        
                        // Size is credited by checking the disk afterwards rather than from the
                        // returned count: each selected item whose Path no longer names an
                        // existing file adds its Size.
                        cleanedSize += itemsToClean.Where(i => !System.IO.File.Exists(i.Path)).Sum(i => i.Size);
                        // 统计跳过的文件数
                        int skipped = itemsToClean.Count - cleaned;
                        // Example: 10 selected items and a service reporting 7 give skipped 3; the
                        // failed list then receives whichever of the 10 files still exist, which
                        // need not be exactly 3.
                        if (skipped > 0)
                        {
                            // 找出未清理的文件
                            var notCleanedItems = itemsToClean.Where(i => System.IO.File.Exists(i.Path)).ToList();
                            allFailedItems.AddRange(notCleanedItems);
                            totalCleaned += cleaned;
                            totalSkipped += skipped;
                        }
                        else
                        {
                            totalCleaned += cleaned;
                        }
                    }
                }
            }

            if (totalSkipped > 0)
            {
                ScanStatusMessage = $"✅ 清理完成! 成功 {totalCleaned} 个，跳过 {totalSkipped} 个";
            }
            else
            {
                ScanStatusMessage = $"✨ 清理完成! 成功清理 {totalCleaned} 个项目";
            }
            
            // 记录清理统计
            _updateService.RecordClean(cleanedSize, totalCleaned);
            // The history description is the status message just built, so it carries the cleaned
            // and skipped counts.
            if (settings.SaveHistory)
                _cleanHistory.AddRecord(new CleanHistoryRecord { CleanTime = DateTime.Now, TotalSize = cleanedSize, TotalCount = totalCleaned,
                    Categories = selectedResults.Select(r => r.CategoryName).ToList(), Description = ScanStatusMessage });
            if (settings.ShowNotificationAfterClean)
                System.Windows.MessageBox.Show(ScanStatusMessage, "清理完成", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            
            // 发送后端统计（心跳）
            try
            {
                // Any heartbeat failure is swallowed, so a network problem never replaces the
                // clean's result message with an error.
                await _updateService.SendHeartbeatAsync();
            }
            catch { }
            
            // Rescanning clears ScanResults and CleanItems, but allFailedItems was copied
            // beforehand and stays valid for the deep-clean prompt. The clean's message is shown
            // again after the rescan's.
            var cleanMessage = ScanStatusMessage;
            await ScanAsync();
            ScanStatusMessage = cleanMessage;
            
            // 如果有被跳过的文件，询问是否深度清理
            if (allFailedItems.Count > 0)
            {
                // Deep cleaning needs both a true dialog result and the dialog's own yes flag.
                var dialog = new DeepCleanDialog(totalCleaned, allFailedItems.Count);
                if (dialog.ShowDialog() == true && dialog.UserClickedYes)
                {
                    // 执行深度清理
                    IsCleaning = true;
                    // IsCleaning is still true here because the finally block has not run yet;
                    // progress restarts at 0 for the per-file loop.
                    ScanProgress = 0;
                    CurrentScanItem = "准备深度清理...";
                    ScanStatusMessage = "🔥 正在深度清理残留文件...";
                    
                    // allFailedItems holds only files that still existed after the first pass, and
                    // deepCleaned counts only those this pass deleted, so stillFailed is the files
                    // that stayed in place.
                    int deepCleaned = await ForceCleanAsync(allFailedItems);
                    int stillFailed = allFailedItems.Count - deepCleaned;
                    
                    if (stillFailed > 0)
                    {
                        ScanStatusMessage = $"✅ 深度清理完成! 成功 {deepCleaned} 个，仍有 {stillFailed} 个无法清理";
                    }
                    else
                    {
                        ScanStatusMessage = $"✨ 深度清理完成! 成功清理全部 {deepCleaned} 个残留文件";
                    }
                    
                    // 重新扫描
                    var deepCleanMessage = ScanStatusMessage;
                    // The deep clean's message is saved and restored around this rescan in the
                    // same way as the first one.
                    await ScanAsync();
                    ScanStatusMessage = deepCleanMessage;
                }
            }
        }
        catch (Exception ex)
        {
            // An exception from a service, the recording calls or a dialog ends the clean here,
            // and any later rescan or deep-clean prompt is skipped.
            ScanStatusMessage = $"清理出错: {ex.Message}";
        }
        finally
        {
            IsCleaning = false;
        }
    }
    
    /// <summary>
    /// 强制清理文件（深度清理模式）
    /// </summary>
    private async Task<int> ForceCleanAsync(System.Collections.Generic.List<CleanItem> items)
    {
        // The loop runs on a pool thread so the retry pauses do not freeze the window; cleaned is
        // changed only on that thread and read after the await.
        int cleaned = 0;
        int total = items.Count;
        
        await Task.Run(() =>
        {
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // Progress is the share of files handled so far: with 4 files it reads 25, 50, 75,
                // 100. An empty list never enters the loop, so total 0 is never divided by.
                int progress = (int)((i + 1) * 100.0 / total);
                
                // Bound properties are set through a synchronous dispatcher call, so each file's
                // label is shown before its deletion is tried.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    ScanProgress = progress;
                    CurrentScanItem = $"正在强制清理: {System.IO.Path.GetFileName(item.Path)}";
                });
                
                try
                {
                    // 重试多次删除
                    for (int retry = 0; retry < 3; retry++)
                    {
                        try
                        {
                            // Up to three attempts, with a 500 ms pause after each of the first
                            // two failures; a file already gone counts nothing and the remaining
                            // attempts pass without pausing.
                            if (System.IO.File.Exists(item.Path))
                            {
                                System.IO.File.Delete(item.Path);
                                cleaned++;
                                break;
                            }
                        }
                        catch
                        {
                            // No pause follows the last attempt, so a locked file costs about one
                            // second before the next file.
                            if (retry < 2)
                            {
                                System.Threading.Thread.Sleep(500); // 等待文件释放
                            }
                        }
                    }
                }
                catch { }
            }
        });
        
        return cleaned;
    }

    /// <summary>
    /// 快速清理
    /// </summary>
    private async Task QuickCleanAsync()
    {
        // A quick clean is a full scan with the current settings followed by the normal clean,
        // which may still ask for confirmation; when nothing is found no clean starts.
        await ScanAsync();
        if (TotalJunkCount > 0)
        {
            await CleanAsync();
        }
    }

    /// <summary>
    /// 获取分类图标
    /// </summary>
    private string GetCategoryIcon(CleanCategory category)
    {
        // Only AddScanResult calls this, so only SystemTemp, BrowserCache and Registry reach it;
        // software cache and recycle bin results set their icons directly.
        return category switch
        {
            CleanCategory.SystemTemp => "📁",
            CleanCategory.BrowserCache => "🌐",
            CleanCategory.RecycleBin => "🗑️",
            CleanCategory.LargeFiles => "📦",
            CleanCategory.DuplicateFiles => "📋",
            CleanCategory.Registry => "⚙️",
            _ => "📄"
        };
    }

    /// <summary>
    /// 获取分类描述
    /// </summary>
    private string GetCategoryDescription(CleanCategory category)
    {
        // Categories not listed get an empty description.
        return category switch
        {
            CleanCategory.SystemTemp => "系统和应用程序临时文件",
            CleanCategory.BrowserCache => "浏览器缓存和Cookie",
            CleanCategory.RecycleBin => "回收站中的文件",
            CleanCategory.LargeFiles => "占用空间较大的文件",
            CleanCategory.DuplicateFiles => "重复的文件",
            CleanCategory.Registry => "无效的注册表项",
            _ => ""
        };
    }

    #endregion
}
