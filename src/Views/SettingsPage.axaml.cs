/*
 * Settings view whose markup binds to a view model passed to its constructor.
 */
using Avalonia.Controls;
using telmerel.PantographManager.ViewModels;

namespace telmerel.PantographManager.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage(SettingsPageViewModel viewModel)
    {
        // Set before InitializeComponent so bindings in the markup find the view model
        // immediately.
        DataContext = viewModel;
        InitializeComponent();
    }
}
