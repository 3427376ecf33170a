namespace telmerel.PantographManager.Services;

/// <summary>
/// Raises NotificationRequested for each Show; MainWindow subscribes and shows the notification bar.
/// </summary>
public class NotificationService : INotificationService
{
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(4);

    public event Action<string, string, NotificationType, TimeSpan>? NotificationRequested;

    public void Show(string title, string message, NotificationType type = NotificationType.Info, TimeSpan? duration = null)
    {
        NotificationRequested?.Invoke(title, message, type, duration ?? DefaultDuration);
    }
}
