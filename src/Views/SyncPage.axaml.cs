/*
 * Avalonia page that takes its view model through the constructor and binds it.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using telmerel.PantographManager.ViewModels;

namespace telmerel.PantographManager.Views;

public partial class SyncPage : UserControl
{
    public SyncPage(SyncPageViewModel viewModel)
    {
        // Assigned before the XAML loads, so its bindings have a source from the start.
        DataContext = viewModel;
        InitializeComponent();
    }
}
