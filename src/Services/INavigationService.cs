/*
 * Declares page navigation inside a content control supplied through SetFrame.
 */
using Avalonia.Controls;

namespace telmerel.PantographManager.Services;

public interface INavigationService
{
    void SetFrame(ContentControl frame);
    void Navigate(Type pageType);
    void Navigate<T>() where T : class;
}
