/*
 * Hosts the main view with a MainViewModel as its data context and sizes itself to the screen work
 * area on load. Closing it shuts the whole application down, and its buttons open the settings,
 * about, startup and uninstall windows as modal dialogs.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CleanMaster
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new ViewModels.MainViewModel();
            Closed += MainWindow_Closed;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AdjustWindowSizeToScreen();
        }

        /// <summary>
        /// Takes 90% of the work area, clamped to 900–1100 wide and 600–750 high, e.g. 1920×1040
        /// gives 1728×936 and then 1100×750. Screens narrower than 1024 override the clamps with
        /// 95%, so 800×560 yields 760×532 rather than the 900×600 minimum. Only the width triggers
        /// this override, so wide but short screens still get the 600 floor.
        /// </summary>
        private void AdjustWindowSizeToScreen()
        {
            var workingArea = SystemParameters.WorkArea;
            double screenWidth = workingArea.Width;
            double screenHeight = workingArea.Height;

            int windowWidth = (int)(screenWidth * 0.9);
            int windowHeight = (int)(screenHeight * 0.9);

            if (windowWidth > 1100) windowWidth = 1100;
            if (windowHeight > 750) windowHeight = 750;
            if (windowWidth < 900) windowWidth = 900;
            if (windowHeight < 600) windowHeight = 600;

            if (screenWidth < 1024)
            {
                windowWidth = (int)(screenWidth * 0.95);
                windowHeight = (int)(screenHeight * 0.95);
            }

            Width = windowWidth;
            Height = windowHeight;
        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            // Shutdown closes the other windows and then runs App.OnExit (exit heartbeat, mutex).
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Each button creates a fresh window and blocks until that window is closed.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new Views.SettingsWindow();
            settingsWindow.ShowDialog();
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new Views.AboutWindow();
            aboutWindow.ShowDialog();
        }

        private void StartupButton_Click(object sender, RoutedEventArgs e)
        {
            var startupWindow = new Views.StartupWindow();
            startupWindow.ShowDialog();
        }

        private void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            var uninstallWindow = new Views.UninstallWindow();
            uninstallWindow.ShowDialog();
        }
    }
}
