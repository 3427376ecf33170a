using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace telmerel.PantographManager.Services;

/// <summary>
/// Shows pages in the main window's content frame; each page is resolved from the service provider.
/// </summary>
public class NavigationService : INavigationService
{
    private readonly IServiceProvider _serviceProvider;
    private ContentControl? _frame;

    public NavigationService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public void SetFrame(ContentControl frame) => _frame = frame;

    public void Navigate(Type pageType)
    {
        if (_frame is null) return;
        _frame.Content = _serviceProvider.GetRequiredService(pageType);
    }

    public void Navigate<T>() where T : class => Navigate(typeof(T));
}
