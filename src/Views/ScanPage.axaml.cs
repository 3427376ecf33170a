/*
 * Avalonia view that receives its view model through the constructor and uses it as its data
 * context.
 */
using Avalonia.Controls;
using telmerel.PantographManager.ViewModels;

namespace telmerel.PantographManager.Views;

public partial class ScanPage : UserControl
{
    public ScanPage(ScanPageViewModel viewModel)
    {
        // Set before the markup loads, so its bindings start with this view model.
        DataContext = viewModel;
        InitializeComponent();
    }
}
