/*
 * Hosts the tag manager view, using the injected view model as its data context and asking it to
 * load categories once the control is loaded.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using telmerel.PantographManager.ViewModels;

namespace telmerel.PantographManager.Views;

public partial class TagManagerPage : UserControl
{
    public TagManagerPage(TagManagerPageViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // The type check skips loading if DataContext no longer holds a TagManagerPageViewModel.
        if (DataContext is TagManagerPageViewModel viewModel)
        {
            await viewModel.LoadCategoriesAsync();
        }
    }
}
