/*
 * Edits the stored settings. The constructor copies the current settings into the controls, and
 * Save reads every control back into a new AppSettings. Save then stores it through the shared
 * settings service, updates auto-start and the scheduled clean through this window's own
 * AutoTaskService, and closes. Reset only refills the controls from a freshly constructed
 * AppSettings, so nothing changes until Save, which also asks for a restart when the language
 * changed. The checkbox handlers keep each dependent input enabled only while its checkbox is
 * checked.
 */
using System.Windows;
using System.Windows.Controls;
using CleanMaster.Models;
using CleanMaster.Services;

namespace CleanMaster.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// A singleton instance. Save writes through it, and the language check reads its Current.
        /// </summary>
        private readonly SettingsService _settingsService;
        private readonly AutoTaskService _autoTaskService;

        public SettingsWindow()
        {
            InitializeComponent();

            _settingsService = SettingsService.Instance;
            _autoTaskService = new AutoTaskService();

            LoadSettings();
        }

        /// <summary>
        /// Fills the controls from the given settings, or from the stored ones when the argument is
        /// null; Reset passes a new AppSettings.
        /// </summary>
        private void LoadSettings(AppSettings? shown = null)
        {
            var s = shown ?? _settingsService.Current;

            // 基础设置
            chkAutoClean.IsChecked = s.AutoCleanEnabled;
            chkStartWithWindows.IsChecked = s.StartWithWindows;
            chkConfirmBeforeClean.IsChecked = s.ConfirmBeforeClean;

            // 清理间隔下拉框
            foreach (ComboBoxItem item in cmbCleanFrequency.Items)
            {
                // Items are matched by their Tag text against the interval in minutes, e.g. 1440
                // matches a Tag of "1440".
                if (item.Tag?.ToString() == s.AutoCleanIntervalMinutes.ToString())
                {
                    cmbCleanFrequency.SelectedItem = item;
                    break;
                }
            }
            // When no item is selected, e.g. because no item carries the stored interval, the
            // first item is used.
            if (cmbCleanFrequency.SelectedIndex < 0)
            {
                cmbCleanFrequency.SelectedIndex = 0; // 默认每天一次
            }

            // 扫描选项
            chkScanSystemTemp.IsChecked = s.ScanSystemTemp;
            chkScanBrowserCache.IsChecked = s.ScanBrowserCache;
            chkScanRecycleBin.IsChecked = s.ScanRecycleBin;
            chkScanRegistry.IsChecked = s.ScanRegistry;
            chkScanSoftwareCache.IsChecked = s.ScanSoftwareCache;
            chkScanLargeFiles.IsChecked = s.ScanLargeFiles;
            txtLargeFileMB.Text = s.LargeFileSizeMB.ToString();
            chkScanDuplicates.IsChecked = s.ScanDuplicates;
            chkDeepScan.IsChecked = s.DeepScanEnabled;

            // 历史设置
            chkSaveHistory.IsChecked = s.SaveHistory;
            txtHistoryDays.Text = s.HistoryRetentionDays.ToString();

            // 通知设置
            chkShowNotification.IsChecked = s.ShowNotificationAfterClean;

            // 语言设置
            foreach (ComboBoxItem item in cmbLanguage.Items)
            {
                if (item.Tag?.ToString() == s.Language)
                {
                    cmbLanguage.SelectedItem = item;
                    break;
                }
            }
            if (cmbLanguage.SelectedIndex < 0)
            {
                cmbLanguage.SelectedIndex = 0; // 默认跟随系统
            }

            // 禁用相关控件
            cmbCleanFrequency.IsEnabled = s.AutoCleanEnabled;
            // These enabled states are set directly because assigning IsChecked raises no Checked
            // or Unchecked event when the value is unchanged, so the change handlers cannot be
            // relied on here.
            txtLargeFileMB.IsEnabled = s.ScanLargeFiles;
            txtHistoryDays.IsEnabled = s.SaveHistory;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // 解析数字
            int.TryParse(txtLargeFileMB.Text, out int largeFileMB);
            // A failed parse leaves 0, so text like "abc" or "-5" becomes 1; there is no upper
            // limit.
            if (largeFileMB < 1) largeFileMB = 1;

            int.TryParse(txtHistoryDays.Text, out int historyDays);
            if (historyDays < 1) historyDays = 1;

            // Stays 1440 when nothing is selected or the selected Tag is not an integer.
            int autoCleanInterval = 1440; // 默认每天一次
            if (cmbCleanFrequency.SelectedItem is ComboBoxItem freqItem)
            {
                if (int.TryParse(freqItem.Tag?.ToString(), out int interval))
                {
                    autoCleanInterval = interval;
                }
            }

            // 解析语言选择
            string selectedLanguage = "";
            if (cmbLanguage.SelectedItem is ComboBoxItem langItem)
            {
                selectedLanguage = langItem.Tag?.ToString() ?? "";
            }
            // Compared before SaveSettings runs, so the stored value is the one in place before
            // this save.
            bool languageChanged = selectedLanguage != _settingsService.Current.Language;

            // A null IsChecked, the indeterminate state of a three-state box, counts as off for
            // every flag.
            var settings = new AppSettings
            {
                AutoCleanEnabled = chkAutoClean.IsChecked ?? false,
                AutoCleanIntervalMinutes = autoCleanInterval,
                StartWithWindows = chkStartWithWindows.IsChecked ?? false,
                ConfirmBeforeClean = chkConfirmBeforeClean.IsChecked ?? false,
                ScanSystemTemp = chkScanSystemTemp.IsChecked ?? false,
                ScanBrowserCache = chkScanBrowserCache.IsChecked ?? false,
                ScanRecycleBin = chkScanRecycleBin.IsChecked ?? false,
                ScanRegistry = chkScanRegistry.IsChecked ?? false,
                ScanSoftwareCache = chkScanSoftwareCache.IsChecked ?? false,
                ScanLargeFiles = chkScanLargeFiles.IsChecked ?? false,
                LargeFileSizeMB = largeFileMB,
                ScanDuplicates = chkScanDuplicates.IsChecked ?? false,
                DeepScanEnabled = chkDeepScan.IsChecked ?? false,
                SaveHistory = chkSaveHistory.IsChecked ?? false,
                HistoryRetentionDays = historyDays,
                ShowNotificationAfterClean = chkShowNotification.IsChecked ?? false,
                Language = selectedLanguage
            };

            _settingsService.SaveSettings(settings);

            // 更新开机自启
            _autoTaskService.SetAutoStart(settings.StartWithWindows);

            // 更新定时清理
            if (settings.AutoCleanEnabled)
            {
                // The same conversion as at startup: minutes become whole hours by integer
                // division, e.g. 1440 → 24.
                _autoTaskService.StartScheduledClean(settings.AutoCleanIntervalMinutes / 60);
            }
            else
            {
                _autoTaskService.StopScheduledClean();
            }

            // TryFindResource returns null for a missing key, which selects the built-in text. A
            // resource that is found must be a string, or the cast throws.
            if (languageChanged)
            {
                // 语言改变后需要重启程序才能生效
                System.Windows.MessageBox.Show(
                    (string)(Application.Current.TryFindResource("MsgRestartRequired") ?? "语言设置已保存，重启程序后生效。"),
                    (string)(Application.Current.TryFindResource("MsgSavedTitle") ?? "提示"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(
                    (string)(Application.Current.TryFindResource("MsgSaved") ?? "设置已保存！"),
                    (string)(Application.Current.TryFindResource("MsgSavedTitle") ?? "提示"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }

            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            var result = System.Windows.MessageBox.Show(
                (string)(Application.Current.TryFindResource("MsgResetConfirm") ?? "确定要恢复所有默认设置吗？"),
                (string)(Application.Current.TryFindResource("MsgResetTitle") ?? "恢复默认"),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            // Answering No leaves the controls as they were.
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // Only the controls show the defaults; the stored settings change when Save is clicked.
                LoadSettings(new AppSettings());
                System.Windows.MessageBox.Show(
                    (string)(Application.Current.TryFindResource("MsgResetDone") ?? "已恢复默认设置，点击保存生效。"),
                    (string)(Application.Current.TryFindResource("MsgSavedTitle") ?? "提示"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
        }

        private void chkAutoClean_Changed(object sender, RoutedEventArgs e)
        {
            // The field is null until InitializeComponent has created that control, so this check
            // keeps an early event from throwing.
            if (cmbCleanFrequency != null)
                cmbCleanFrequency.IsEnabled = chkAutoClean.IsChecked ?? false;
        }

        private void chkScanLargeFiles_Changed(object sender, RoutedEventArgs e)
        {
            // This is the same guard as in the auto-clean handler. The size box is editable only
            // while large-file scanning is checked.
            if (txtLargeFileMB != null)
                txtLargeFileMB.IsEnabled = chkScanLargeFiles.IsChecked ?? false;
        }

        private void chkSaveHistory_Changed(object sender, RoutedEventArgs e)
        {
            // This is the same guard again. The retention days box is editable only while history
            // saving is checked.
            if (txtHistoryDays != null)
                txtHistoryDays.IsEnabled = chkSaveHistory.IsChecked ?? false;
        }
    }
}
