/*
 * Backs the settings page: on construction it loads the stored Wix credentials, field mapping and
 * source directory into observable properties, and Save writes them back through the settings
 * service. The generated commands test the connection, list sites and collections over HTTP with
 * the entered API key, discover a collection's fields and guess a field mapping from their display
 * names, and export or import a migration bundle. Picking a site or collection in a dropdown
 * copies its ID into the matching text property, and that ID is stored only when Save runs later.
 * Most commands report through ConnectionStatus, while migration and help commands have their own
 * status properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using telmerel.PantographManager.Models;
using telmerel.PantographManager.Services;
using System.Collections.ObjectModel;
using System.Net.Http.Json;

namespace telmerel.PantographManager.ViewModels;

public partial class SettingsPageViewModel : ObservableObject
{
    /// <summary>
    /// Services supplied by the constructor. The HTTP factory hands out the named "WixApi" client
    /// for the raw requests that this view model sends itself.
    /// </summary>
    private readonly ISettingsService _settingsService;
    private readonly IWixDataService _wixDataService;
    private readonly IMigrationService _migrationService;
    private readonly System.Net.Http.IHttpClientFactory _httpClientFactory;

    // ── Wix Credentials ───────────────────────────────────────────

    [ObservableProperty]
    private string _apiKey = string.Empty;

    [ObservableProperty]
    private string _siteId = string.Empty;

    [ObservableProperty]
    private string _collectionId = string.Empty;

    [ObservableProperty]
    private string _accountId = string.Empty;

    [ObservableProperty]
    private string _sourceDirectory = string.Empty;

    /// <summary>
    /// Shared status line: the credential, fetch, discovery and mapping commands all write here, so
    /// the most recent command's message replaces any earlier one.
    /// </summary>
    [ObservableProperty]
    private string _connectionStatus = string.Empty;

    /// <summary>
    /// The Is* flags below are each set to true before their operation starts and reset in a
    /// finally block, so the UI can show a busy state even when the operation throws.
    /// </summary>
    [ObservableProperty]
    private bool _isTesting;

    // ── Field Mapping ─────────────────────────────────────────────

    [ObservableProperty]
    private string _fieldPatternName = string.Empty;

    [ObservableProperty]
    private string _fieldDesigner = string.Empty;

    [ObservableProperty]
    private string _fieldMainImage = string.Empty;

    [ObservableProperty]
    private string _fieldImageAltText = string.Empty;

    [ObservableProperty]
    private string _fieldTags = string.Empty;

    [ObservableProperty]
    private bool _isDiscovering;

    /// <summary>
    /// Filled by DiscoverFieldsAsync and read by ApplyDiscoveredMapping. A discovery run clears it
    /// first, so the mapping only ever sees the latest discovery.
    /// </summary>
    public ObservableCollection<DiscoveredFieldItem> DiscoveredFields { get; } = new();

    // ── Site / Collection Dropdowns ─────────────────────────────

    [ObservableProperty]
    private WixSiteItem? _selectedSite;

    [ObservableProperty]
    private WixCollectionItem? _selectedCollection;

    [ObservableProperty]
    private bool _isFetchingSites;

    [ObservableProperty]
    private bool _isFetchingCollections;

    /// <summary>
    /// Both lists are cleared at the start of their fetch command, so a failed fetch leaves them
    /// empty and not stale.
    /// </summary>
    public ObservableCollection<WixSiteItem> AvailableSites { get; } = new();
    public ObservableCollection<WixCollectionItem> AvailableCollections { get; } = new();

    // ── Migration ─────────────────────────────────────────────────

    [ObservableProperty]
    private bool _isMigrating;

    /// <summary>
    /// Progress of the current export or import, in the same units as the PercentComplete the
    /// migration service reports. It is reset to 0 when each run starts.
    /// </summary>
    [ObservableProperty]
    private double _migrationProgress;

    [ObservableProperty]
    private string _migrationStatus = string.Empty;

    // ── Help & Support ────────────────────────────────────────────

    [ObservableProperty]
    private string _guideStatus = string.Empty;

    /// <summary>
    /// Stored settings load right away, so the page shows saved values as soon as the view model is
    /// built. This sets the text properties directly and never touches SelectedSite or
    /// SelectedCollection.
    /// </summary>
    public SettingsPageViewModel(
        ISettingsService settingsService,
        IWixDataService wixDataService,
        IMigrationService migrationService,
        System.Net.Http.IHttpClientFactory httpClientFactory)
    {
        _settingsService = settingsService;
        _wixDataService = wixDataService;
        _migrationService = migrationService;
        _httpClientFactory = httpClientFactory;
        LoadSettings();
    }

    /// <summary>
    /// Copies the three stored groups (credentials, source directory, field mapping) into the bound
    /// properties exactly as stored. No trimming is done on load.
    /// </summary>
    private void LoadSettings()
    {
        // Wix credentials
        var creds = _settingsService.GetCredentials();
        ApiKey = creds.ApiKey;
        SiteId = creds.SiteId;
        CollectionId = creds.CollectionId;
        AccountId = creds.AccountId;

        // Source directory
        SourceDirectory = _settingsService.GetSourceDirectory();

        // Field mapping
        var mapping = _settingsService.GetFieldMapping();
        FieldPatternName = mapping.PatternName;
        FieldDesigner = mapping.Designer;
        FieldMainImage = mapping.MainImage;
        FieldImageAltText = mapping.ImageAltText;
        FieldTags = mapping.Tags;
    }

    /// <summary>
    /// Persists all three groups. Only the credential values are trimmed, so "  abc " is saved as
    /// "abc". Field IDs and the source directory are stored as typed.
    /// </summary>
    [RelayCommand]
    private void Save()
    {
        _settingsService.SaveCredentials(new WixCredentials
        {
            ApiKey = ApiKey.Trim(),
            SiteId = SiteId.Trim(),
            CollectionId = CollectionId.Trim(),
            AccountId = AccountId.Trim()
        });
        _settingsService.SaveFieldMapping(new WixFieldMapping
        {
            PatternName = FieldPatternName,
            Designer = FieldDesigner,
            MainImage = FieldMainImage,
            ImageAltText = FieldImageAltText,
            Tags = FieldTags
        });
        _settingsService.SetSourceDirectory(SourceDirectory);
        ConnectionStatus = "Settings saved.";
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        IsTesting = true;
        ConnectionStatus = "Testing connection...";
        try
        {
            // The entries on screen are saved before the query. The "Settings saved." message set
            // by Save is replaced right away by the messages below.
            Save();
            // Asks for a single item only to prove the credentials work. The reported count comes
            // from the result's TotalCount, not from the items returned.
            var result = await _wixDataService.QueryItemsAsync(CollectionId.Trim(), 1);
            ConnectionStatus = $"Connected! Collection has {result.TotalCount} items.";
        }
        catch (Exception)
        {
            // If AccountId looks like a valid site ID, try swapping
            if (!string.IsNullOrWhiteSpace(AccountId) && !string.IsNullOrWhiteSpace(SiteId) && AccountId != SiteId)
            {
                ConnectionStatus = "Connection failed. Checking for swapped IDs...";
                try
                {
                    var swapResult = await TryQueryWithSiteIdAsync(AccountId);
                    if (swapResult)
                    {
                        ConnectionStatus = "Error: Your Site ID and Account ID appear to be swapped. Please correct them and try again.";
                        return;
                    }
                }
                catch { /* swap attempt also failed */ }
            }
            // Also reached when the swap test runs but returns false (a non-success status),
            // because only a true result returns early.
            ConnectionStatus = "Error: Connection failed. Check your API Key, Site ID, and Collection ID.";
        }
        finally
        {
            IsTesting = false;
        }
    }

    /// <summary>
    /// Sends a raw one-item query with the given value in the wix-site-id header, bypassing the
    /// data service. It returns true only for a success status code. Exceptions are not caught here
    /// and reach the caller's try block.
    /// </summary>
    private async Task<bool> TryQueryWithSiteIdAsync(string siteId)
    {
        var client = _httpClientFactory.CreateClient("WixApi");
        var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,
            "https://www.wixapis.com/wix-data/v2/items/query");
        request.Headers.Add("Authorization", ApiKey.Trim());
        request.Headers.Add("wix-site-id", siteId.Trim());
        request.Content = System.Net.Http.Json.JsonContent.Create(new
        {
            dataCollectionId = CollectionId.Trim(),
            query = new { paging = new { limit = 1 } },
            returnTotalCount = true
        });
        var response = await client.SendAsync(request);
        return response.IsSuccessStatusCode;
    }

    [RelayCommand]
    private async Task FetchSitesAsync()
    {
        // Listing sites needs only the API key, so no site or collection ID is checked.
        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            ConnectionStatus = "Enter an API Key first.";
            return;
        }

        IsFetchingSites = true;
        ConnectionStatus = "Fetching sites...";
        AvailableSites.Clear();
        try
        {
            var client = _httpClientFactory.CreateClient("WixApi");
            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,
                "https://www.wixapis.com/site-list/v2/sites/query");
            request.Headers.Add("Authorization", ApiKey.Trim());
            // One request asks for a page of up to 100 sites. No further pages are requested.
            request.Content = System.Net.Http.Json.JsonContent.Create(new { query = new { paging = new { limit = 100 } } });
            var response = await client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                // A 403 gets its own message about the API key permission; every other failing
                // status shows its code.
                ConnectionStatus = response.StatusCode == System.Net.HttpStatusCode.Forbidden
                    ? "Permission denied. Ensure your API key has the \"Read Site Data\" permission in Wix > Settings > API Keys."
                    : $"Failed to fetch sites ({response.StatusCode}). Check your API Key.";
                return;
            }

            var json = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            // A response without a "sites" property adds nothing and ends with the "No sites
            // found" message.
            if (json.TryGetProperty("sites", out var sites))
            {
                foreach (var site in sites.EnumerateArray())
                {
                    // A missing id becomes "", and a missing or null displayName falls back to the
                    // id, so {"id":"s1"} becomes the item ("s1","s1"). A non-string value makes
                    // GetString throw, which the catch below turns into a status message.
                    var id = site.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";
                    var name = site.TryGetProperty("displayName", out var nameProp) ? nameProp.GetString() ?? id : id;
                    AvailableSites.Add(new WixSiteItem(id, name));
                }
            }
            ConnectionStatus = AvailableSites.Count > 0
                ? $"Found {AvailableSites.Count} site(s). Select one below."
                : "No sites found for this API key.";
        }
        catch (Exception ex)
        {
            ConnectionStatus = "Error fetching sites: " + ex.Message;
        }
        finally
        {
            IsFetchingSites = false;
        }
    }

    [RelayCommand]
    private async Task FetchCollectionsAsync()
    {
        // Collections are scoped to a site, so both the key and a site ID are required before any
        // request is sent.
        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            ConnectionStatus = "Enter an API Key first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(SiteId))
        {
            ConnectionStatus = "Select or enter a Site ID first.";
            return;
        }

        IsFetchingCollections = true;
        ConnectionStatus = "Fetching collections...";
        AvailableCollections.Clear();
        try
        {
            var client = _httpClientFactory.CreateClient("WixApi");
            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,
                "https://www.wixapis.com/wix-data/v2/collections");
            request.Headers.Add("Authorization", ApiKey.Trim());
            request.Headers.Add("wix-site-id", SiteId.Trim());
            var response = await client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                ConnectionStatus = response.StatusCode == System.Net.HttpStatusCode.Forbidden
                    ? "Permission denied. Ensure your API key has the \"Manage Data Collections\" permission in Wix > Settings > API Keys."
                    : $"Failed to fetch collections ({response.StatusCode}). Check your Site ID.";
                return;
            }

            var json = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            if (json.TryGetProperty("collections", out var collections))
            {
                foreach (var col in collections.EnumerateArray())
                {
                    // Only show NATIVE collections
                    var type = col.TryGetProperty("collectionType", out var typeProp)
                        ? typeProp.ToString()
                        : null;
                    if (type != "NATIVE") continue;

                    var colId = col.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";
                    // Same fallback as for sites: with no displayName, the ID is shown as the
                    // name.
                    var colName = col.TryGetProperty("displayName", out var nameProp) ? nameProp.GetString() ?? colId : colId;

                    // Skip empty IDs and adiGetAQuote
                    if (string.IsNullOrWhiteSpace(colId)
                        || string.Equals(colId, "adiGetAQuote", StringComparison.Ordinal)) continue;

                    AvailableCollections.Add(new WixCollectionItem(colId, colName));
                }
            }
            ConnectionStatus = AvailableCollections.Count > 0
                ? $"Found {AvailableCollections.Count} collection(s). Select one below."
                : "No collections found for this site.";
        }
        catch (Exception ex)
        {
            ConnectionStatus = "Error fetching collections: " + ex.Message;
        }
        finally
        {
            IsFetchingCollections = false;
        }
    }

    partial void OnSelectedSiteChanged(WixSiteItem? value)
    {
        // A null selection leaves the typed ID unchanged, so clearing or resetting a dropdown
        // never wipes a value entered by hand.
        if (value is not null)
            SiteId = value.Id;
    }

    partial void OnSelectedCollectionChanged(WixCollectionItem? value)
    {
        if (value is not null)
            CollectionId = value.Id;
    }

    [RelayCommand]
    private async Task DiscoverFieldsAsync()
    {
        IsDiscovering = true;
        ConnectionStatus = "Discovering fields...";
        DiscoveredFields.Clear();
        try
        {
            // DiscoveredFields was already cleared above, so if Save or the discovery throws, the
            // list stays empty and the error goes to the status line.
            Save(); // save credentials first
            var fields = await _wixDataService.DiscoverFieldsAsync(CollectionId.Trim());
            foreach (var f in fields)
            {
                DiscoveredFields.Add(new DiscoveredFieldItem(f.FieldId, f.DisplayName, f.FieldType));
            }
            // Reports fields.Count, which always equals the number of items just added because
            // each field is copied across.
            ConnectionStatus = $"Found {fields.Count} fields. Review and apply mapping below.";
        }
        catch (Exception ex)
        {
            ConnectionStatus = "Discovery error: " + ex.Message;
        }
        finally
        {
            IsDiscovering = false;
        }
    }

    /// <summary>
    /// Guesses the mapping from lower-cased display names. For each field, only the first matching
    /// branch applies, and a later field that matches the same branch overwrites an earlier one.
    /// Fields that match nothing leave the mapping unchanged, and nothing is saved until Save runs.
    /// </summary>
    [RelayCommand]
    private void ApplyDiscoveredMapping()
    {
        foreach (var field in DiscoveredFields)
        {
            var name = field.DisplayName.ToLowerInvariant();
            // The alt-text test comes first, so "Image Alt Text" maps to alt text instead of
            // falling into the plain "image" branch. A bare "Alt" with no "image" skips this
            // branch and any later one it doesn't match.
            if (name.Contains("alt text") || (name.Contains("alt") && name.Contains("image")))
                FieldImageAltText = field.FieldId;
            else if (name.Contains("pantograph") || name.Contains("pattern") || name.Contains("title"))
                FieldPatternName = field.FieldId;
            else if (name.Contains("designer") || name.Contains("author"))
                FieldDesigner = field.FieldId;
            else if (name.Contains("image"))
                FieldMainImage = field.FieldId;
            else if (name.Contains("tag"))
                FieldTags = field.FieldId;
        }
        ConnectionStatus = "Mapping applied from discovered fields. Review and Save.";
    }

    [RelayCommand]
    private async Task BrowseSourceDirectoryAsync()
    {
        // The main window is resolved from the app's service provider. If it is not registered,
        // the cast gives null, GetTopLevel returns null, and the command ends silently.
        var window = Avalonia.Controls.TopLevel.GetTopLevel(
            App.Services.GetService(typeof(MainWindow)) as Avalonia.Controls.Window);
        if (window is null) return;
        var sp = window.StorageProvider;

        var folders = await sp.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
        {
            Title = "Select Pantograph Designs Directory",
            AllowMultiple = false
        });

        // Cancelling the picker gives an empty list, which leaves the directory unchanged. The new
        // path is only stored when Save runs.
        if (folders.Count > 0)
            SourceDirectory = folders[0].Path.LocalPath;
    }

    [RelayCommand]
    private async Task ExportBundleAsync()
    {
        var window = Avalonia.Controls.TopLevel.GetTopLevel(
            App.Services.GetService(typeof(MainWindow)) as Avalonia.Controls.Window);
        if (window is null) return;
        var sp = window.StorageProvider;

        // The user picks the target file before any busy state is set, so cancelling (a null file)
        // changes nothing on the page.
        var file = await sp.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Export Migration Bundle",
            DefaultExtension = "pmb",
            FileTypeChoices = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Pantograph Migration Bundle")
                {
                    Patterns = new[] { "*.pmb" }
                }
            },
            SuggestedFileName = "PantographManager-backup"
        });

        if (file is null) return;

        IsMigrating = true;
        MigrationStatus = "Exporting...";
        MigrationProgress = 0;
        try
        {
            // Progress<T> posts each report to the synchronization context captured when it is
            // created here, so status and percentage updates reach the bindings on the thread that
            // started the command.
            var progress = new Progress<MigrationProgress>(p =>
            {
                MigrationStatus = p.Status;
                MigrationProgress = p.PercentComplete;
            });
            await _migrationService.ExportBundleAsync(file.Path.LocalPath, progress);
            // Set after the service call returns, so it replaces the last status the progress
            // callback reported.
            MigrationStatus = "Export complete!";
        }
        catch (Exception ex)
        {
            MigrationStatus = "Export failed: " + ex.Message;
        }
        finally
        {
            IsMigrating = false;
        }
    }

    [RelayCommand]
    private async Task ImportBundleAsync()
    {
        var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(
            App.Services.GetService(typeof(MainWindow)) as Avalonia.Controls.Window);
        if (topLevel is null) return;

        // Two pickers run in order: the bundle file, then the destination folder for designs.
        // Cancelling either one returns before any status or busy flag is touched.
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(
            new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Migration Bundle",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Pantograph Migration Bundle")
                    {
                        Patterns = new[] { "*.pmb" }
                    }
                }
            });

        if (files.Count == 0) return;

        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(
            new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = "Choose New Pantograph Designs Directory",
                AllowMultiple = false
            });

        if (folders.Count == 0) return;

        IsMigrating = true;
        MigrationStatus = "Importing...";
        MigrationProgress = 0;
        try
        {
            var progress = new Progress<MigrationProgress>(p =>
            {
                MigrationStatus = p.Status;
                MigrationProgress = p.PercentComplete;
            });
            await _migrationService.ImportBundleAsync(files[0].Path.LocalPath, folders[0].Path.LocalPath, progress);
            // Asks for a restart. This view model does not reload settings after an import.
            MigrationStatus = "Import complete! Please restart the app.";
        }
        catch (Exception ex)
        {
            MigrationStatus = "Import failed: " + ex.Message;
        }
        finally
        {
            IsMigrating = false;
        }
    }

    [RelayCommand]
    private void OpenGettingStarted()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // The resource name must match exactly. A missing resource gives null, and the guide
        // message is shown instead of an exception.
        using var pdfStream = assembly.GetManifestResourceStream("PantographManager.Assets.GettingStarted.pdf");
        if (pdfStream is null)
        {
            GuideStatus = "Getting Started guide is not available in this build.";
            return;
        }

        // A fixed temp filename means each call overwrites the previous copy. File.Create throws
        // if the PDF viewer still holds that file locked, which is shown in the status line.
        var tempPath = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "PantographManager-GettingStarted.pdf");
        try
        {
            // The inner using closes the file before the shell opens it, so the full PDF has been
            // written when the viewer reads it. The outer pdfStream is disposed when the method
            // returns.
            using (var fileStream = System.IO.File.Create(tempPath))
                pdfStream.CopyTo(fileStream);

            // With UseShellExecute the operating system opens the file in the app registered for
            // PDFs. Any failure here is shown in GuideStatus.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = tempPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            GuideStatus = "Could not open the Getting Started guide: " + ex.Message;
        }
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        // Resolves to the per-user local application data folder plus the fixed subfolders. If the
        // folder does not exist yet, the command only reports it.
        var logDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "telmerel.PantographManager", "logs");

        if (!System.IO.Directory.Exists(logDir))
        {
            GuideStatus = "No log folder found yet.";
            return;
        }

        // Shell execution on a directory path opens it in the system file manager. Failures here
        // are not caught in this method.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = logDir,
            UseShellExecute = true
        });
    }

}
