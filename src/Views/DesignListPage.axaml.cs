/*
 * Loads designs through the view model once the control is loaded. Double-tapping a grid row
 * resolves a new detail view model from the service provider, loads the selected design into it,
 * shows it as a modal dialog over the owning window, and then reloads the list.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using telmerel.PantographManager.ViewModels;

namespace telmerel.PantographManager.Views;

public partial class DesignListPage : UserControl
{
    /// <summary>
    /// Kept so that each double-tap can resolve its own detail view model.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    
    public DesignListPage(DesignListPageViewModel viewModel, IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        DataContext = viewModel;
        InitializeComponent();
    }
    
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (DataContext is DesignListPageViewModel vm)
        {
            await vm.LoadDesignsAsync();
        }
    }
    
    private async void OnDesignDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Acts only when the tap came from a DataGrid whose selected item is a DesignEntryItem;
        // otherwise nothing happens.
        if (sender is DataGrid dataGrid && dataGrid.SelectedItem is DesignEntryItem item)
        {
            var detailVm = _serviceProvider.GetRequiredService<DesignDetailViewModel>();
            await detailVm.LoadDesignAsync(item.Id);
            
            var dialog = new DesignDetailDialog(detailVm);
            var parent = this.FindAncestorOfType<Window>();
            // Outside a Window no dialog is shown, but the list still reloads.
            if (parent != null)
            {
                await dialog.ShowDialog<bool?>(parent);
            }
            
            // Reload after dialog closes
            if (DataContext is DesignListPageViewModel vm)
            {
                // Runs whatever result the dialog returned.
                await vm.LoadDesignsAsync();
            }
        }
    }
}
