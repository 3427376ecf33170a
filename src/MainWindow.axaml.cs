/*
 * Hosts the application's main window: it gives its content frame to the navigation service, picks
 * the first page once the window opens, and navigates again whenever a navigation item is
 * selected. Notification events from the notification service are marshalled to the UI thread and
 * shown in a coloured bar that hides itself after the requested duration. The window also accepts
 * dragged files and passes any dropped .zip paths to the quick import service.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using telmerel.PantographManager.Services;
using telmerel.PantographManager.ViewModels;
using telmerel.PantographManager.Views;

namespace telmerel.PantographManager;

public partial class MainWindow : Window
{
    private readonly IQuickImportService _quickImportService;

    private readonly INavigationService _navigationService;
    private readonly ISettingsService _settingsService;
    // Counts the notifications shown, so a hide timer knows whether a newer one replaced its own.
    private int _notificationCount;

    public MainWindow(
        INavigationService navigationService,
        INotificationService notificationService,
        IQuickImportService quickImportService,
        ISettingsService settingsService,
        MainWindowViewModel viewModel)
    {
        _quickImportService = quickImportService;
        _navigationService = navigationService;
        _settingsService = settingsService;

        DataContext = viewModel;
        InitializeComponent();

        // ContentFrame is only assigned by InitializeComponent, so the frame has to be handed over
        // after it.
        _navigationService.SetFrame(ContentFrame);
        NavigationView.SelectionChanged += OnNavigationSelectionChanged;

        // Only the concrete NotificationService exposes the event, so any other implementation
        // shows no bar.
        if (notificationService is NotificationService ns)
        {
            ns.NotificationRequested += (title, message, type, duration) =>
            {
                // The event may be raised off the UI thread, and ShowNotification touches
                // controls, so it is posted to the UI thread.
                Dispatcher.UIThread.Post(() => ShowNotification(title, message, type, duration));
            };
        }

        // Bubble as well as Direct lets drags over child controls reach these window-level
        // handlers.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);

        // The first page is chosen when the window opens: the design list if credentials exist,
        // otherwise settings.
        Opened += (_, _) =>
        {
            if (_settingsService.HasCredentials)
            {
                _navigationService.Navigate(typeof(DesignListPage));
            }
            else
            {
                _navigationService.Navigate(typeof(SettingsPage));
            }
        };
    }

    private void OnNavigationSelectionChanged(object? sender, FANavigationViewSelectionChangedEventArgs e)
    {
        // Items whose Tag is not a Type are ignored, so no navigation happens for them.
        if (e.SelectedItem is FANavigationViewItem item && item.Tag is Type pageType)
        {
            _navigationService.Navigate(pageType);
        }
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // A drop is offered as Copy when at least one file ends in .zip, matched
        // case-insensitively, so "a.ZIP" counts; otherwise it is refused.
        if (e.DataTransfer.Contains(DataFormat.File))
        {
            var files = e.DataTransfer.TryGetFiles();
            if (files?.Any(f => f.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) == true)
            {
                e.DragEffects = DragDropEffects.Copy;
                e.Handled = true;
                return;
            }
        }
        e.DragEffects = DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (!e.DataTransfer.Contains(DataFormat.File)) return;
        var files = e.DataTransfer.TryGetFiles();
        if (files is null) return;

        // Non-zip files in a mixed drop are dropped here, so dropping a.zip and b.txt imports only
        // a.zip.
        var zipPaths = files
            .Select(f => f.Path.LocalPath)
            .Where(f => f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (zipPaths.Length > 0)
            await _quickImportService.QuickImportAsync(zipPaths);
    }

    private void ShowNotification(string title, string message, NotificationType type, TimeSpan duration)
    {
        NotificationText.Text = $"{title}: {message}";

        // Any type not listed falls back to the neutral colour.
        var color = type switch
        {
            NotificationType.Success => Avalonia.Media.Color.FromRgb(30, 100, 30),
            NotificationType.Warning => Avalonia.Media.Color.FromRgb(140, 100, 20),
            NotificationType.Error => Avalonia.Media.Color.FromRgb(140, 30, 30),
            _ => Avalonia.Media.Color.FromRgb(50, 50, 70)
        };

        NotificationBar.Background = new Avalonia.Media.SolidColorBrush(color);
        NotificationBar.IsVisible = true;

        // Each call schedules its own hide, which leaves the bar alone once a newer notification
        // has been shown, so that one stays for its own duration.
        var shown = ++_notificationCount;
        // The continuation runs off the UI thread, hence the post back. Example: A shown for 5s,
        // then B at 2s for 5s makes the count 2, so A's check at 5s fails and B's hides the bar at
        // 7s.
        Task.Delay(duration).ContinueWith(_ =>
            Dispatcher.UIThread.Post(() =>
            {
                if (shown == _notificationCount) NotificationBar.IsVisible = false;
            }));
    }
}
