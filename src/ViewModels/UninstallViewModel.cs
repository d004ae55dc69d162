/*
 * Backs the installed-software view. It scans apps through UninstallService into a full list and
 * shows a filtered, sorted copy in Apps. Changing FilterText, SortBy or ShowSystemApps rebuilds
 * Apps from the full list, and the count and size totals are computed from Apps and re-announced
 * after each rebuild. Uninstalling asks for confirmation, then only launches the app's uninstaller
 * off the UI thread. The app stays in the list until a refresh rescans.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CleanMaster.Models;
using CleanMaster.Services;
using CleanMaster.Utils;

namespace CleanMaster.ViewModels;

public class UninstallViewModel : ViewModelBase
{
    private readonly UninstallService _service;
    private bool    _isLoading;
    private string  _statusMessage;
    private string  _filterText;
    /// <summary>
    /// System components are hidden unless this is switched on.
    /// </summary>
    private bool    _showSystemApps = false;
    /// <summary>
    /// Recognised sort keys are "Size", "InstallDate" and "Publisher". Any other value sorts by
    /// Name.
    /// </summary>
    private string  _sortBy         = "Name";

    public UninstallViewModel()
    {
        _service = new UninstallService();
        Apps     = new ObservableCollection<InstalledApp>();

        LoadCommand      = new RelayCommand(async _ => await LoadAsync());
        RefreshCommand   = new RelayCommand(async _ => await LoadAsync());
        // The uninstall command is enabled only for an InstalledApp whose CanUninstall is true.
        UninstallCommand = new RelayCommand(async p => await UninstallAppAsync(p as InstalledApp),
                                            p => p is InstalledApp app && app.CanUninstall);
    }

    public ObservableCollection<InstalledApp> Apps { get; }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public string FilterText
    {
        get => _filterText;
        set { if (SetProperty(ref _filterText, value)) ApplyFilter(); }
    }

    public string SortBy
    {
        get => _sortBy;
        set { if (SetProperty(ref _sortBy, value)) ApplyFilter(); }
    }

    public bool ShowSystemApps
    {
        get => _showSystemApps;
        set { if (SetProperty(ref _showSystemApps, value)) ApplyFilter(); }
    }

    public int TotalCount => Apps.Count;

    /// <summary>
    /// Non-positive sizes, which are unknown, count as zero in the total.
    /// </summary>
    public long TotalSizeBytes => Apps.Sum(a => a.SizeBytes > 0 ? a.SizeBytes : 0);

    public string TotalSizeFormatted
    {
        get
        {
            var b = TotalSizeBytes;
            // Uses binary units. For example, 1,610,612,736 bytes shows as 1.5 GB and 1,536 bytes
            // as 1.5 KB.
            if (b >= 1024L * 1024 * 1024) return $"{b / 1073741824.0:F1} GB";
            if (b >= 1024L * 1024)        return $"{b / 1048576.0:F1} MB";
            if (b >= 1024)                return $"{b / 1024.0:F1} KB";
            return $"{b} B";
        }
    }

    public ICommand LoadCommand      { get; }
    public ICommand RefreshCommand   { get; }
    public ICommand UninstallCommand { get; }

    /// <summary>
    /// Holds the full scan result. Apps is only a filtered view of it.
    /// </summary>
    private List<InstalledApp> _allApps = new();

    public async Task LoadAsync()
    {
        IsLoading     = true;
        StatusMessage = "⏳ 正在扫描已安装软件...";
        Apps.Clear();

        try
        {
            _allApps = await _service.ScanAsync();
            ApplyFilter();
            StatusMessage = $"✅ 共发现 {TotalCount} 个已安装软件";
            NotifyStats();
        }
        catch
        {
            // The previous _allApps stays, but Apps remains empty until a filter change or a
            // successful reload.
            StatusMessage = "❌ 扫描失败";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task UninstallAppAsync(InstalledApp? app)
    {
        if (app == null) return;

        // A modal dialog on the calling thread. Anything other than Yes cancels before any state
        // changes.
        var confirm = System.Windows.MessageBox.Show(
            $"确定要卸载「{app.Name}」吗？\n\n卸载器启动后请按提示完成操作。",
            "确认卸载", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        IsLoading     = true;
        StatusMessage = $"⏳ 正在启动卸载程序：{app.Name}...";

        // The service returns a success flag and a message, and runs on a thread-pool thread so
        // the UI stays responsive.
        var (ok, message) = await Task.Run(() => _service.Uninstall(app));

        if (ok)
        {
            // Success means only that the uninstaller started. The list is unchanged until the
            // user refreshes.
            StatusMessage = "✅ 已启动卸载程序，请按卸载向导完成操作后点击刷新";
        }
        else
        {
            StatusMessage = $"❌ 卸载失败：{message}";
            System.Windows.MessageBox.Show($"启动卸载程序失败：\n{message}", "卸载错误",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }

        IsLoading = false;
    }

    private void ApplyFilter()
    {
        Apps.Clear();
        // A null filter counts as empty. The keyword is matched against lowercased Name and
        // Publisher.
        var keyword = FilterText?.Trim().ToLower() ?? "";

        var filtered = _allApps.AsEnumerable();

        // System components are filtered out first, then the keyword filter applies.
        if (!ShowSystemApps)
            filtered = filtered.Where(a => !a.IsSystemComponent);

        if (!string.IsNullOrEmpty(keyword))
            filtered = filtered.Where(a => (a.Name ?? "").ToLower().Contains(keyword)
                                        || (a.Publisher ?? "").ToLower().Contains(keyword));

        // 排序
        filtered = SortBy switch
        {
            "Size"        => filtered.OrderByDescending(a => a.SizeBytes),
            "InstallDate" => filtered.OrderByDescending(a => a.InstallDateRaw ?? ""),
            "Publisher"   => filtered.OrderBy(a => a.Publisher ?? ""),
            _             => filtered.OrderBy(a => a.Name ?? ""),
        };

        // The sequence is sorted by now: Size and InstallDate descending, Publisher and Name
        // ascending. The raw install date is compared as text, with missing dates as empty
        // strings, so they land last.
        foreach (var app in filtered)
            Apps.Add(app);

        // Re-announcing the totals keeps count and size in step with the rebuilt Apps.
        NotifyStats();
    }

    private void NotifyStats()
    {
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(TotalSizeBytes));
        OnPropertyChanged(nameof(TotalSizeFormatted));
    }
}
