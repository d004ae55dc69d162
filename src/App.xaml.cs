/*
 * Enforces a single running instance through a named mutex, applies language and saved settings,
 * starts the scheduled clean when it is enabled, shows the main window and only then checks for
 * updates. The one update service created at startup serves the update check, the update window
 * and the exit heartbeat, and OnExit also releases the mutex.
 */
using System;
using System.Windows;
using System.Threading.Tasks;
using System.Threading;
using CleanMaster.Services;

namespace CleanMaster
{
    public partial class App : Application
    {
        private UpdateService? _updateService;
        private static Mutex? _mutex;

        protected override async void OnStartup(StartupEventArgs e)
        {
            // 检查是否已经有实例在运行
            _mutex = new Mutex(true, "LorvoRio_SingleInstance_Mutex", out bool createdNew);
            // False when another process already holds the named mutex. Returning right after
            // Shutdown skips creating the window and the update service, so _updateService stays
            // null in this instance.
            if (!createdNew)
            {
                MessageBox.Show("晨光清理大师已经在运行中！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                Current.Shutdown();
                return;
            }

            base.OnStartup(e);

            // 初始化语言服务
            LanguageService.Instance.Initialize();

            var settings = SettingsService.Instance.Current;
            if (settings.AutoCleanEnabled)
            {
                // The interval is stored in minutes and becomes whole hours by integer division,
                // e.g. 1440 → 24 and 90 → 1.
                new AutoTaskService().StartScheduledClean(settings.AutoCleanIntervalMinutes / 60);
            }

            _updateService = new UpdateService();

            // 启动就创建主窗口
            MainWindow = new MainWindow();
            MainWindow.Show();

            await CheckForUpdatesAsync();
        }

        private async Task CheckForUpdatesAsync()
        {
            try
            {
                await _updateService!.SendHeartbeatAsync();
                var updateInfo = await _updateService.CheckForUpdatesAsync();
                if (updateInfo.HasUpdate)
                {
                    Dispatcher.Invoke(() =>
                    {
                        var window = new Views.UpdateWindow(_updateService, updateInfo);
                        // A forced update opens modally and blocks until it is closed. Otherwise
                        // the window stays open beside the main window.
                        if (updateInfo.IsForceUpdate)
                        {
                            window.ShowDialog();
                        }
                        else
                        {
                            window.Show();
                        }
                    });
                }
            }
            catch
            {
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // 退出时发送一次即时心跳
            // 用 Wait + 短超时避免阻塞退出（2秒左右）
            try
            {
                var heartbeatTask = _updateService?.SendHeartbeatAsync();
                // This is null when startup returned early. A timeout just lets exit continue, and
                // a faulted task throws into the catch.
                heartbeatTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch { }

            // 释放互斥锁
            try
            {
                _mutex?.ReleaseMutex();
                _mutex?.Dispose();
            }
            catch { }

            base.OnExit(e);
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show($"发生错误：{e.Exception.Message}\n\n{e.Exception.StackTrace}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message is
            // shown.
            e.Handled = true;
        }
    }
}
