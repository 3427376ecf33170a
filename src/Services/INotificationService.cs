/*
 * Declares the notification kinds and a call that shows a titled message with an optional
 * duration.
 */
namespace telmerel.PantographManager.Services;

public enum NotificationType
{
    Info,
    Success,
    Warning,
    Error
}

public interface INotificationService
{
    void Show(string title, string message,
        NotificationType type = NotificationType.Info,
        TimeSpan? duration = null);
}
