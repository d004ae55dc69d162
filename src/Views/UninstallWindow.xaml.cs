/*
 * Loads the UninstallViewModel set as the data context once the window has loaded; if the data
 * context is any other type, nothing is loaded.
 */
using CleanMaster.ViewModels;
using System.Windows;

namespace CleanMaster.Views;

public partial class UninstallWindow : Window
{
    public UninstallWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is UninstallViewModel viewModel)
            {
                await viewModel.LoadAsync();
            }
        };
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
