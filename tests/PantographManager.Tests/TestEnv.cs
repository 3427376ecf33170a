/*
 * Starts the program's App once per test process on Avalonia's headless platform. Environment
 * variables point its data at a temporary folder and its Wix client at the WixApi server built
 * under stubs/WixApi. The module initializer sets these variables, picks the port, launches that
 * server through dotnet and registers cleanup for process exit, all before any test runs. Tests
 * then resolve services with Get, open short-lived contexts with Db, return shared state to a
 * known start with ResetAsync, and read or seed the server's collection directly. One App,
 * database and server serve every test, which is why parallel test execution is turned off for the
 * assembly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using telmerel.PantographManager;
using telmerel.PantographManager.Data;
using telmerel.PantographManager.Models;
using telmerel.PantographManager.Services;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(telmerel.PantographManager.Tests.TestEnv))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace telmerel.PantographManager.Tests;

/// <summary>
/// Starts the program's own App headless, with its data under a temporary folder and its Wix
/// client pointed at the stand-in under stubs/WixApi on a free loopback port.
/// </summary>
public static class TestEnv
{
    /// <summary>
    /// These are the credentials that ResetAsync saves and Wix sends; tests save any other key to
    /// get Unauthorized replies.
    /// </summary>
    public const string ApiKey = "IST.stand-in-api-key";
    public const string SiteId = "5f0c2d7e-site-northbrook";
    /// <summary>
    /// The collection name is sent as dataCollectionId in every direct request to the server.
    /// </summary>
    public const string CollectionId = "Pantographs";

    /// <summary>
    /// The "N" format of the Guid gives 32 hex digits without hyphens, so each run gets its own
    /// folder.
    /// </summary>
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "pm-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// StubBaseUrl stays empty until Init sets it.
    /// </summary>
    public static string StubBaseUrl { get; private set; } = "";
    /// <summary>
    /// The server process is kept here so that the exit handler can kill it.
    /// </summary>
    private static Process? _stub;

    /// <summary>
    /// A module initializer runs when the assembly loads, so the environment variables are set
    /// before the headless App is built.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // LocalApplicationData is XDG_DATA_HOME on Linux, and only when the folder exists.
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

        // Binding to port 0 lets the OS choose a free port; the listener stops right away so that
        // the server can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        StubBaseUrl = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("WIX_API_BASE_URL", StubBaseUrl);

        // The build configuration is read from the test binaries' path: a Release folder segment
        // means Release, anything else Debug. The server must already be built in that
        // configuration.
        var config = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
        var stubDll = Path.Combine(RepoRoot, "stubs", "WixApi", "bin", config, "net10.0", "WixApi.dll");
        // RedirectStandardOutput sends the server's output into a pipe instead of the test
        // console.
        _stub = Process.Start(new ProcessStartInfo("dotnet", [stubDll, "--urls", StubBaseUrl]) { RedirectStandardOutput = true });
        // Its request log is read and dropped, so a full pipe never stalls it.
        _stub!.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            _stub?.Kill();
            // An IOException from files still in use is ignored so that cleanup never fails the
            // run.
            try { Directory.Delete(DataHome, recursive: true); } catch (IOException) { }
        };
    }

    /// <summary>
    /// The search climbs from the test binaries until it finds the folder holding
    /// PantographManager.slnx. If no such folder exists, Parent becomes null at the filesystem root
    /// and the loop throws.
    /// </summary>
    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "PantographManager.slnx")))
                dir = dir.Parent!;
            return dir.FullName;
        }
    }

    /// <summary>
    /// The AvaloniaTestApplication attribute names this class, and the headless test framework
    /// calls this method to build the real App.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// GetRequiredService throws if the type is not registered, so a missing registration fails the
    /// test at once.
    /// </summary>
    public static T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    /// <summary>
    /// Each call creates a new context that the caller must dispose; reads through it see committed
    /// data and no earlier tracked copies.
    /// </summary>
    public static PantographDbContext Db() => Get<IDbContextFactory<PantographDbContext>>().CreateDbContext();

    /// <summary>
    /// Runs the UI dispatcher until the condition holds: App prepares the database in an async
    /// void start, and several view models load without being awaited.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 20)
    {
        // The default deadline is 20 seconds; with a 25 ms pause per pass, the loop makes at most
        // about 800 checks.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Condition not met in time.");
            // RunJobs runs queued dispatcher work on the calling thread, so continuations posted
            // to the UI thread can make progress while the test waits.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }

    /// <summary>
    /// An empty library (tag categories as seeded), a new source directory, and settings that
    /// reach the stand-in with the field mapping of its seeded collection.
    /// </summary>
    public static async Task<string> ResetAsync(bool withCredentials = true)
    {
        // The App seeds Uncategorized during its asynchronous start, so its presence shows that
        // the database is ready.
        await WaitUntil(() => { using var db = Db(); return db.TagCategories.Any(c => c.Name == "Uncategorized"); });
        using (var db = Db())
        {
            // Tag links are deleted first so that no link row is left pointing at a removed
            // design.
            db.DesignTags.ExecuteDelete();
            db.DesignEntries.ExecuteDelete();
        }

        var settings = Get<ISettingsService>();
        // Each reset gets a new temporary source folder, which is returned to the caller.
        var sourceDir = Directory.CreateTempSubdirectory("pm-source-").FullName;
        settings.SetSourceDirectory(sourceDir);
        // The path assumes that the settings service keeps credentials under DataHome; it is used
        // only when credentials are removed.
        var credentialsFile = Path.Combine(DataHome, "telmerel.PantographManager", "credentials.json");
        if (withCredentials)
        {
            settings.SaveCredentials(new WixCredentials { ApiKey = ApiKey, SiteId = SiteId, CollectionId = CollectionId });
            settings.SaveFieldMapping(new WixFieldMapping
            {
                PatternName = "patternName", Designer = "designerName", MainImage = "mainImage",
                ImageAltText = "imageAltText", Tags = "tags"
            });
            // Clearing the server's collection gives each test an empty remote side.
            await ClearWixAsync();
        }
        else
        {
            // File.Delete does not throw when the file is already absent.
            File.Delete(credentialsFile);
        }
        return sourceDir;
    }

    public static HttpClient Wix()
    {
        // Each call returns a new client that the caller disposes; it sends the same headers that
        // the saved credentials hold.
        var client = new HttpClient { BaseAddress = new Uri(StubBaseUrl) };
        client.DefaultRequestHeaders.Add("Authorization", ApiKey);
        client.DefaultRequestHeaders.Add("wix-site-id", SiteId);
        return client;
    }

    /// <summary>
    /// The items of the stand-in's collection, straight from its query endpoint.
    /// </summary>
    public static async Task<List<(string Id, JsonElement Data)>> WixItemsAsync()
    {
        // The server starts asynchronously, so the first query waits until it accepts TCP
        // connections.
        await WaitUntil(() => StubIsUp());
        using var client = Wix();
        // One page of up to 1000 items is requested; any items beyond that are not returned.
        var response = await client.PostAsJsonAsync("/wix-data/v2/items/query",
            new { dataCollectionId = CollectionId, query = new { paging = new { limit = 1000 } } });
        var json = await response.Content.ReadFromJsonAsync<JsonElement>();
        return json.GetProperty("dataItems").EnumerateArray()
            .Select(i => (i.GetProperty("id").GetString()!, i.GetProperty("data"))).ToList();
    }

    public static async Task<string> AddWixItemAsync(object data)
    {
        using var client = Wix();
        var response = await client.PostAsJsonAsync("/wix-data/v2/items", new { dataCollectionId = CollectionId, dataItem = new { data } });
        // The id is the one that the server assigned to the new item.
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("dataItem").GetProperty("id").GetString()!;
    }

    private static async Task ClearWixAsync()
    {
        using var client = Wix();
        // Items are deleted one by one, and the responses are not checked.
        foreach (var (id, _) in await WixItemsAsync())
            await client.DeleteAsync($"/wix-data/v2/items/{id}?dataCollectionId={CollectionId}");
    }

    /// <summary>
    /// The server counts as up as soon as a TCP connect succeeds, before any HTTP request is tried.
    /// </summary>
    private static bool StubIsUp()
    {
        try
        {
            using var tcp = new TcpClient();
            tcp.Connect(new Uri(StubBaseUrl).Host, new Uri(StubBaseUrl).Port);
            return true;
        }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// Adds a design to the library the way an import stores it.
    /// </summary>
    public static DesignEntry AddDesign(string name, string designer = "MQC", UploadStatus status = UploadStatus.NotUploaded,
        string sourcePath = "", SourceType sourceType = SourceType.Directory, string preview = "")
    {
        using var db = Db();
        var entry = new DesignEntry
        {
            PatternName = name, DesignerName = designer, UploadStatus = status,
            SourcePath = sourcePath, SourceType = sourceType, PreviewImagePath = preview
        };
        db.DesignEntries.Add(entry);
        // After SaveChanges the returned entry carries its generated Id; it is detached once the
        // context is disposed.
        db.SaveChanges();
        return entry;
    }
}
