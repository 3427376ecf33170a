/*
 * Imports pantograph zip archives from the main window. The command finds the window through the
 * app's service provider and opens a multi-select zip picker on its storage provider. It then
 * hands the chosen files' local paths to the quick import service in one call.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using telmerel.PantographManager.Services;


namespace telmerel.PantographManager.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly IQuickImportService _quickImportService;

    [ObservableProperty]
    private string _applicationTitle = "Lacewood Q";

    public MainWindowViewModel(IQuickImportService quickImportService)
    {
        _quickImportService = quickImportService;
    }

    [RelayCommand]
    private async Task ImportZipAsync()
    {
        // The window is looked up in App.Services. If it is not found or has no top level, the
        // command does nothing.
        var topLevel = TopLevel.GetTopLevel(App.Services.GetService(typeof(MainWindow)) as Avalonia.Controls.Window);
        if (topLevel == null) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import Pantograph Zip Files",
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType("Zip files") { Patterns = ["*.zip"] }]
        });

        // A cancelled picker yields no files, so nothing is imported.
        if (files.Count > 0)
        {
            var paths = files.Select(f => f.Path.LocalPath).ToArray();
            await _quickImportService.QuickImportAsync(paths);
        }
    }
}
