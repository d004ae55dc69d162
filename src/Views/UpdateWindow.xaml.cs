/*
 * Shows an available update's versions and release notes, lets the user download it and start its
 * installer, and reports download progress as it goes. A forced update hides the remind-later
 * button and retitles the window, so the window offers no button to postpone. On failure the
 * buttons and progress panel return to their starting state so the download can be tried again.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CleanMaster.Services;

namespace CleanMaster.Views;

public partial class UpdateWindow : Window
{
    private readonly UpdateService _updateService;
    private readonly UpdateInfo _updateInfo;
    private bool _isForceUpdate;

    public UpdateWindow(UpdateService updateService, UpdateInfo updateInfo)
    {
        InitializeComponent();
        _updateService = updateService;
        _updateInfo = updateInfo;
        _isForceUpdate = updateInfo.IsForceUpdate;
        InitializeUI();
    }

    private void InitializeUI()
    {
        // 设置版本信息
        CurrentVersionText.Text = _updateService.CurrentVersion;
        LatestVersionText.Text = _updateInfo.LatestVersion;
        
        // 设置更新说明
        ReleaseNotesText.Text = _updateInfo.ReleaseNotes ?? "暂无更新说明";
        
        // 如果是强制更新,调整UI
        if (_isForceUpdate)
        {
            // Without this button only the update button or the window frame remain.
            RemindLaterButton.Visibility = Visibility.Collapsed;
            Title = "重要更新 - 必须安装";
        }
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Both buttons stay disabled during the download, so a second download cannot start
            // and remind-later cannot close the window partway through.
            UpdateButton.IsEnabled = false;
            RemindLaterButton.IsEnabled = false;
            ProgressPanel.Visibility = Visibility.Visible;

            // 开始下载
            var progress = new Progress<int>(percent =>
            {
                // The Progress<int> is created on the UI thread and already reports there, so
                // Dispatcher.Invoke then runs the update directly.
                Dispatcher.Invoke(() =>
                {
                    DownloadProgress.Value = percent;
                    ProgressText.Text = $"正在下载更新... {percent}%";
                });
            });

            var installerPath = await _updateService.DownloadUpdateAsync(_updateInfo.UpdateUrl, progress);

            ProgressText.Text = "下载完成，正在安装...";
            // Keeps the install message on screen for a second before InstallUpdate runs.
            await Task.Delay(1000);

            // 启动安装程序
            _updateService.InstallUpdate(installerPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"更新失败: {ex.Message}\n\n您可以访问官网手动下载更新。", 
                "更新错误", MessageBoxButton.OK, MessageBoxImage.Error);
            
            UpdateButton.IsEnabled = true;
            RemindLaterButton.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void RemindLaterButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
