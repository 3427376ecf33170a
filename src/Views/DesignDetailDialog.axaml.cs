/*
 * Hosts a design's detail view model in a modal window, turning double-taps on the available and
 * assigned tag lists into add and remove tag commands, and closing with a boolean result from the
 * Save and Close buttons.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using telmerel.PantographManager.ViewModels;
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.Views;

public partial class DesignDetailDialog : Window
{
    /// <summary>
    /// Two Close paths: Save returns true after SaveCommand has run, Close returns
    /// false; the caller reads this result from ShowDialog.
    /// </summary>
    public DesignDetailDialog(DesignDetailViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        SaveButton.Click += OnSaveClick;
        CloseButton.Click += OnCloseClick;
    }

    /// <summary>
    /// Passes null, so DataContext is null; every handler's type check then fails, tag taps do
    /// nothing and Save closes without running SaveCommand.
    /// </summary>
    public DesignDetailDialog() : this(null!)
    {
    }

    private async void OnAvailableTagDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Acts on the list's selected item rather than the tapped element; with nothing selected
        // the pattern fails and no command runs.
        if (sender is ListBox lb && lb.SelectedItem is Tag tag &&
            DataContext is DesignDetailViewModel vm)
        {
            await vm.AddTagCommand.ExecuteAsync(tag);
        }
    }

    private async void OnAssignedTagDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is ListBox lb && lb.SelectedItem is Tag tag &&
            DataContext is DesignDetailViewModel vm)
        {
            await vm.RemoveTagCommand.ExecuteAsync(tag);
        }
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is DesignDetailViewModel vm)
            await vm.SaveCommand.ExecuteAsync(null);
        Close(true);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
