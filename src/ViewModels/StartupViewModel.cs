/*
 * Drives the startup-items view. It loads items from StartupManagerService into a full list and
 * shows a filtered, sorted copy in StartupItems. It also enables or disables single items, running
 * the service call on a thread-pool thread. IsEnabled is flipped only after the service reports
 * success. Every reload or filter change rebuilds StartupItems from the full list and re-announces
 * the three counts, which are computed from the displayed items rather than the full list.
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

public class StartupViewModel : ViewModelBase
{
    private readonly StartupManagerService _service;
    private bool          _isLoading;
    private string        _statusMessage;
    private string        _filterText;
    private List<StartupItem> _allItems = new();

    public StartupViewModel()
    {
        _service      = new StartupManagerService();
        StartupItems  = new ObservableCollection<StartupItem>();

        // RelayCommand takes an Action, so these async lambdas run fire-and-forget and return at
        // their first await.
        LoadCommand    = new RelayCommand(async _ => await LoadAsync());
        // Only non-system-required StartupItem parameters enable the toggle. ToggleAsync checks
        // this again.
        ToggleCommand  = new RelayCommand(async p => await ToggleAsync(p as StartupItem),
                                          p => p is StartupItem item && !item.IsSystemRequired);
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
    }

    public ObservableCollection<StartupItem> StartupItems { get; }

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

    public int TotalCount    => StartupItems.Count;
    /// <summary>
    /// The counts are recomputed on each get over the displayed items, so an active filter narrows
    /// them.
    /// </summary>
    public int EnabledCount  => StartupItems.Count(i => i.IsEnabled);
    public int DisabledCount => StartupItems.Count(i => !i.IsEnabled);

    public ICommand LoadCommand    { get; }
    public ICommand ToggleCommand  { get; }
    public ICommand RefreshCommand { get; }

    public async Task LoadAsync()
    {
        IsLoading     = true;
        StatusMessage = "⏳ 正在扫描启动项...";
        // Clearing first keeps stale rows from showing during the scan.
        StartupItems.Clear();

        try
        {
            _allItems = await _service.ScanAsync();
            // The filter text still set is applied to the fresh scan.
            ApplyFilter();

            // These counts describe the filtered view, not the whole scan.
            StatusMessage = $"✅ 共发现 {TotalCount} 个启动项，其中 {EnabledCount} 个已启用，{DisabledCount} 个已禁用";
            NotifyStats();
        }
        catch
        {
            // If the scan fails, _allItems keeps the previous scan, but the view stays empty until
            // the filter changes or a reload succeeds.
            StatusMessage = "❌ 扫描失败，请以管理员身份运行";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task ToggleAsync(StartupItem? item)
    {
        // The command parameter can be anything, so the null and system-required guard is repeated
        // here.
        if (item == null || item.IsSystemRequired) return;

        IsLoading = true;

        if (item.IsEnabled)
        {
            StatusMessage = $"⏳ 正在禁用 {item.Name}...";
            // The service call runs off the UI thread. The item is updated after the await, back
            // on the calling context.
            bool ok = await Task.Run(() => _service.Disable(item));
            if (ok)
            {
                // The item keeps its place in the list, since no refilter or resort happens after
                // a toggle.
                item.IsEnabled = false;
                StatusMessage  = $"✅ 已禁用 {item.Name}";
            }
            else
            {
                StatusMessage = "❌ 禁用失败，可能需要管理员权限";
            }
        }
        else
        {
            StatusMessage = $"⏳ 正在启用 {item.Name}...";
            bool ok = await Task.Run(() => _service.Enable(item));
            if (ok)
            {
                item.IsEnabled = true;
                StatusMessage  = $"✅ 已启用 {item.Name}";
            }
            else
            {
                StatusMessage = "❌ 启用失败，请重试";
            }
        }

        // Re-announcing the counts makes EnabledCount and DisabledCount reflect the flipped item.
        NotifyStats();
        IsLoading = false;
    }

    private void ApplyFilter()
    {
        StartupItems.Clear();
        // A null filter counts as empty. Lowercasing both sides makes the match case-insensitive.
        var keyword = FilterText?.Trim().ToLower() ?? "";

        // An item matches if the keyword is a substring of its DisplayName, Name or Command, with
        // null treated as empty.
        var filtered = string.IsNullOrEmpty(keyword)
            ? _allItems
            : _allItems.Where(i => (i.DisplayName ?? "").ToLower().Contains(keyword)
                                || (i.Name        ?? "").ToLower().Contains(keyword)
                                || (i.Command     ?? "").ToLower().Contains(keyword));

        // Ordering by !IsSystemRequired puts false first, so system-required items lead and each
        // group is sorted by Name.
        foreach (var item in filtered.OrderBy(i => !i.IsSystemRequired).ThenBy(i => i.Name))
            StartupItems.Add(item);

        NotifyStats();
    }

    private void NotifyStats()
    {
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(EnabledCount));
        OnPropertyChanged(nameof(DisabledCount));
    }
}
