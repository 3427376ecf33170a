/*
 * Starts the desktop app: builds the dependency-injection container, prepares the local SQLite
 * database, then shows the main window. OnFrameworkInitializationCompleted calls ConfigureServices
 * to register logging, the context factory, the Wix HTTP client, services, view models and views.
 * It then uses a short-lived scope to create the schema, seed tag categories and turn stored
 * design paths under the source directory into relative ones. Only after those awaited steps is
 * MainWindow resolved, and shutdown flushes the log before disposing the container.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using telmerel.PantographManager.Data;
using telmerel.PantographManager.Helpers;
using telmerel.PantographManager.Services;
using telmerel.PantographManager.ViewModels;
using telmerel.PantographManager.Views;

namespace telmerel.PantographManager;

public class App : Application
{
    /// <summary>
    /// Assigned right after the container is built, so it is set before the database steps and the
    /// main window are resolved.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    private ServiceProvider? _serviceProvider;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override async void OnFrameworkInitializationCompleted()
    {
        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();
        Services = _serviceProvider;

        // Initialize database — create tables if not exist (for existing DBs without migrations)
        using (var scope = _serviceProvider.CreateScope())
        {
            var dbFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<PantographDbContext>>();
            using var db = await dbFactory.CreateDbContextAsync();

            // This creates the schema only when the database is missing, so it does not add tables
            // to a file that already has some.
            await db.Database.EnsureCreatedAsync();
            await SeedTagCategoriesAsync(db);

            // Migrate absolute paths to relative (one-time, idempotent)
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await MigrateToRelativePathsAsync(db, settings);
        }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
            desktop.MainWindow = mainWindow;

            // The log is flushed before the provider is disposed, so log events written while
            // singletons are disposed can still reach the file.
            desktop.ShutdownRequested += (_, _) =>
            {
                Log.CloseAndFlush();
                _serviceProvider?.Dispose();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        // Serilog configuration
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "telmerel.PantographManager", "logs", "log-.txt");

        // The file name gets the day's date inserted before the extension, and up to 31 files are
        // kept. Once a file reaches 1 GB, Serilog stops writing to it until the next day's file
        // starts.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                logPath,
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024, // 1 GB
                retainedFileCountLimit: 31,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        services.AddLogging(builder =>
        {
            // ILogger instances resolved from the container write only through the static
            // Log.Logger configured above.
            builder.ClearProviders();
            builder.AddSerilog();
        });

        // Database
        var dbPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "telmerel.PantographManager", "pantographmanager.db");
        // SQLite cannot create the database file in a folder that does not exist, and this call
        // does nothing when the folder is already there.
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

        // A singleton factory lets singleton services create short-lived contexts instead of
        // sharing one context across threads.
        // Without pooling the last closed connection checkpoints the write-ahead log into the
        // database file, which a migration bundle copies and replaces as a whole.
        services.AddDbContextFactory<PantographDbContext>(options =>
            options.UseSqlite($"Data Source={dbPath};Pooling=False"),
            ServiceLifetime.Singleton);

        // HTTP client (for Wix API). WIX_API_BASE_URL, when set, sends its requests to another
        // server, such as the stand-in under stubs/WixApi.
        var wixApiBaseUrl = Environment.GetEnvironmentVariable("WIX_API_BASE_URL");
        var wixApi = services.AddHttpClient("WixApi");
        // The redirect handler is added only when the variable is non-empty; otherwise the client
        // sends requests to their original hosts. A value that is not an absolute URI makes new
        // Uri throw when the factory first builds this client's handlers.
        if (!string.IsNullOrEmpty(wixApiBaseUrl))
            wixApi.AddHttpMessageHandler(() => new WixApiRedirectHandler(new Uri(wixApiBaseUrl)));

        // Services
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<INameParser, NameParser>();
        services.AddSingleton<IMetadataExtractor, MetadataExtractor>();
        // As a singleton, one RateLimiter instance is shared by everything that resolves it,
        // including the transient services.
        services.AddSingleton<RateLimiter>();
        services.AddTransient<IDesignScanner, DesignScanner>();
        services.AddTransient<IWixMediaService, WixMediaService>();
        services.AddTransient<IWixDataService, WixDataService>();
        services.AddTransient<IUploadOrchestrator, UploadOrchestrator>();
        services.AddTransient<IWixSyncService, WixSyncService>();
        services.AddTransient<IMigrationService, MigrationService>();
        services.AddSingleton<IQuickImportService, QuickImportService>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<INavigationService, NavigationService>();

        // ViewModels
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<SettingsPageViewModel>();
        services.AddSingleton<ScanPageViewModel>();
        services.AddSingleton<DesignListPageViewModel>();
        services.AddTransient<DesignDetailViewModel>();
        services.AddSingleton<TagManagerPageViewModel>();
        services.AddSingleton<UploadPageViewModel>();
        services.AddSingleton<SyncPageViewModel>();

        // Views
        services.AddSingleton<MainWindow>();
        services.AddTransient<SettingsPage>();
        services.AddTransient<ScanPage>();
        services.AddTransient<DesignListPage>();
        services.AddTransient<TagManagerPage>();
        services.AddTransient<UploadPage>();
        services.AddTransient<SyncPage>();
    }

    private static async Task SeedTagCategoriesAsync(PantographDbContext db)
    {
        // Seeding runs only when no category exists, so a user who has changed or removed tags
        // keeps those changes on later starts.
        if (await db.TagCategories.AnyAsync())
            return;

        var categories = new[]
        {
            ("Style", 1, new[] { "modern", "traditional", "feather", "geometric", "floral", "abstract", "whimsical" }),
            ("Difficulty", 2, new[] { "beginner", "intermediate", "advanced" }),
            ("Layout", 3, new[] { "edge-to-edge", "border", "sashing", "cornerstone", "continuous-line" }),
            ("Season/Holiday", 4, new[] { "spring", "summer", "fall", "winter", "Christmas", "Halloween", "Valentine" }),
            ("Uncategorized", 99, Array.Empty<string>()),
        };

        // Creates 5 categories and 22 tags (7 + 3 + 5 + 7 + 0). Each tag is linked through its
        // Category navigation, so the single SaveChangesAsync inserts the categories first and
        // fills in the tags' keys.
        foreach (var (name, sortOrder, tagNames) in categories)
        {
            var cat = new Models.TagCategory { Name = name, SortOrder = sortOrder };
            db.TagCategories.Add(cat);
            foreach (var tagName in tagNames)
            {
                db.Tags.Add(new Models.Tag { Name = tagName, Category = cat });
            }
        }

        await db.SaveChangesAsync();
    }

    private static async Task MigrateToRelativePathsAsync(PantographDbContext db, ISettingsService settings)
    {
        var sourceDir = settings.GetSourceDirectory();
        if (string.IsNullOrEmpty(sourceDir)) return;

        // Check if migration is needed (any path starts with source dir)
        var needsMigration = await db.DesignEntries
            .AnyAsync(d => d.SourcePath.StartsWith(sourceDir));

        if (!needsMigration) return;

        // Repeat runs change nothing once converted paths no longer start with sourceDir, so this
        // step can run on every start.
        var designs = await db.DesignEntries
            .Where(d => d.SourcePath.StartsWith(sourceDir) || d.PreviewImagePath.StartsWith(sourceDir))
            .ToListAsync();

        foreach (var design in designs)
        {
            design.SourcePath = PathResolver.MakeRelative(design.SourcePath, sourceDir);
            // Both paths are rewritten even when only one of them matched the filter.
            design.PreviewImagePath = PathResolver.MakeRelative(design.PreviewImagePath, sourceDir);
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Sends each request addressed to www.wixapis.com to the given base address instead, keeping
    /// its path and query.
    /// </summary>
    private sealed class WixApiRedirectHandler(Uri baseAddress) : System.Net.Http.DelegatingHandler
    {
        protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(
            System.Net.Http.HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri is { Host: "www.wixapis.com" } uri)
                request.RequestUri = new Uri(baseAddress, uri.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
