/*
 * A dialog whose three clickable text blocks each carry their target in Tag. The handlers read
 * that Tag and pass it to OpenUrl, which hands it to the shell and shows an error box if that
 * fails.
 */
using System.Diagnostics;
using System.Windows;

namespace CleanMaster.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Website1_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Does nothing when the sender is not a TextBlock or its Tag is not a string.
            if (sender is System.Windows.Controls.TextBlock tb && tb.Tag is string url)
            {
                OpenUrl(url);
            }
        }

        private void Website2_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBlock tb && tb.Tag is string url)
            {
                OpenUrl(url);
            }
        }

        private void Email_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBlock tb && tb.Tag is string url)
            {
                OpenUrl(url);
            }
        }

        private void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the shell open a non-executable target, such as a web
                // address, with its default handler.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
                MessageBox.Show($"无法打开链接：{url}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
