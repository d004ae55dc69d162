/*
 * Creates its own StartupViewModel as the data context and loads it asynchronously once the window
 * has loaded; the close button only closes the window.
 */
using CleanMaster.ViewModels;
using System.Windows;

namespace CleanMaster.Views;

public partial class StartupWindow : Window
{
    private readonly StartupViewModel _viewModel;

    public StartupWindow()
    {
        InitializeComponent();
        _viewModel = new StartupViewModel();
        DataContext = _viewModel;
        Loaded += async (_, _) => await _viewModel.LoadAsync();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
