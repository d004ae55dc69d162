/*
 * A modal dialog that shows the cleaned and failed counts and records whether the user chose yes
 * or no.
 */
using System.Windows;

namespace CleanMaster.Views
{
    public partial class DeepCleanDialog : Window
    {
        /// <summary>
        /// Mirrors DialogResult and stays false when the window is closed without the Yes button.
        /// </summary>
        public bool UserClickedYes { get; private set; }

        public DeepCleanDialog(int cleanedCount, int failedCount)
        {
            InitializeComponent();

            CleanedCountText.Text = cleanedCount.ToString();
            FailedCountText.Text = failedCount.ToString();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            UserClickedYes = true;
            // Setting DialogResult requires the window to have been shown with ShowDialog,
            // otherwise WPF throws InvalidOperationException.
            DialogResult = true;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            UserClickedYes = false;
            DialogResult = false;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            UserClickedYes = false;
            DialogResult = false;
            Close();
        }
    }
}
