/*
 * Lets worker threads insert, remove, replace or clear items while bound views still get their
 * change notifications on the Avalonia UI thread. Each override runs the base change directly when
 * already on the UI thread. Otherwise it blocks in Dispatcher.UIThread.Invoke until the UI thread
 * has run that change.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace telmerel.PantographManager.Helpers;

public class DispatcherObservableCollection<T> : ObservableCollection<T>
{
    public DispatcherObservableCollection() { }

    public DispatcherObservableCollection(IEnumerable<T> collection) : base(collection) { }

    public DispatcherObservableCollection(List<T> list) : base(list) { }

    protected override void InsertItem(int index, T item)
    {
        // The index is captured as passed and checked only when the UI thread runs the insert, so
        // it refers to the list as it stands at that moment.
        if (Dispatcher.UIThread.CheckAccess())
            base.InsertItem(index, item);
        else
            Dispatcher.UIThread.Invoke(() => base.InsertItem(index, item));
    }

    protected override void RemoveItem(int index)
    {
        if (Dispatcher.UIThread.CheckAccess())
            base.RemoveItem(index);
        else
            Dispatcher.UIThread.Invoke(() => base.RemoveItem(index));
    }

    protected override void ClearItems()
    {
        if (Dispatcher.UIThread.CheckAccess())
            base.ClearItems();
        else
            Dispatcher.UIThread.Invoke(() => base.ClearItems());
    }

    protected override void SetItem(int index, T item)
    {
        if (Dispatcher.UIThread.CheckAccess())
            base.SetItem(index, item);
        else
            Dispatcher.UIThread.Invoke(() => base.SetItem(index, item));
    }
}
