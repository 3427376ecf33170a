/*
 * Avalonia page that receives its view model through the constructor and, once loaded, has it load
 * pending items.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using telmerel.PantographManager.ViewModels;

namespace telmerel.PantographManager.Views
{
    public partial class UploadPage : UserControl
    {
        public UploadPage(UploadPageViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }

        protected override async void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            // Loading is skipped if the DataContext has since been replaced or cleared.
            if (DataContext is UploadPageViewModel vm)
                await vm.LoadPendingAsync();
        }
    }
}
