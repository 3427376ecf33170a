// Stand-in for the Wix REST API (site list, Wix Data items and collections, site media uploads),
// written from Pantograph Manager's own calls. It keeps its state in memory, starting from
// seed.json: the API key it accepts, that key's sites and each site's collections.
// Start: dotnet run --project stubs/WixApi -- --urls http://127.0.0.1:5080
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
var apiKey = (string)seed["apiKey"]!;
var sites = seed["sites"]!.AsArray();
var state = new object();
// Items per site and collection, each item's data keyed by its id.
var items = new Dictionary<(string Site, string Collection), Dictionary<string, JsonObject>>();
var uploads = new Dictionary<string, (string Site, string FileName)>();
var files = new Dictionary<string, (byte[] Bytes, string ContentType)>();

IResult Error(int status, string message) => Results.Json(new { message, details = new { } }, statusCode: status);

// The key's check; null when the request may go on.
IResult? CheckKey(HttpRequest request) =>
    request.Headers.Authorization.ToString() == apiKey ? null : Error(401, "Unauthorized: invalid API key");

JsonNode? SiteOf(HttpRequest request) =>
    sites.FirstOrDefault(s => (string)s!["id"]! == request.Headers["wix-site-id"].ToString());

JsonNode? CollectionOf(JsonNode site, string? id) =>
    site["collections"]!.AsArray().FirstOrDefault(c => (string)c!["id"]! == id);

// Checks the key, the site header and the collection; on success returns the collection's items.
IResult? Resolve(HttpRequest request, string? collectionId, out Dictionary<string, JsonObject> collectionItems)
{
    collectionItems = null!;
    if (CheckKey(request) is { } denied) return denied;
    if (SiteOf(request) is not { } site) return Error(404, "Site not found for this API key");
    if (CollectionOf(site, collectionId) is null) return Error(404, $"Collection '{collectionId}' not found");
    var key = ((string)site["id"]!, collectionId!);
    if (!items.TryGetValue(key, out collectionItems!))
        items[key] = collectionItems = new Dictionary<string, JsonObject>();
    return null;
}

// The stored data is returned as sent, without the system fields, such as _id, that the Wix Data
// API adds to each item's data.
JsonObject ItemJson(string id, JsonObject data) => new() { ["id"] = id, ["data"] = data.DeepClone() };

int Limit(JsonNode? body, int fallback) => (int?)body?["query"]?["paging"]?["limit"] ?? fallback;

app.MapPost("/site-list/v2/sites/query", async (HttpRequest request) =>
{
    if (CheckKey(request) is { } denied) return denied;
    var body = await JsonNode.ParseAsync(request.Body);
    var list = sites.Take(Limit(body, 50)).Select(s => new { id = (string)s!["id"]!, displayName = (string)s["displayName"]! });
    return Results.Json(new { sites = list });
});

app.MapGet("/wix-data/v2/collections", (HttpRequest request) =>
{
    if (CheckKey(request) is { } denied) return denied;
    if (SiteOf(request) is not { } site) return Error(404, "Site not found for this API key");
    return Results.Json(new JsonObject { ["collections"] = site["collections"]!.DeepClone() });
});

app.MapGet("/wix-data/v2/collections/{id}", (HttpRequest request, string id) =>
{
    if (CheckKey(request) is { } denied) return denied;
    if (SiteOf(request) is not { } site) return Error(404, "Site not found for this API key");
    if (CollectionOf(site, id) is not { } collection) return Error(404, $"Collection '{id}' not found");
    return Results.Json(new JsonObject { ["collection"] = collection.DeepClone() });
});

app.MapPost("/wix-data/v2/items", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    lock (state)
    {
        if (Resolve(request, (string?)body?["dataCollectionId"], out var collectionItems) is { } refused) return refused;
        var id = Guid.NewGuid().ToString();
        collectionItems[id] = body!["dataItem"]?["data"]?.AsObject().DeepClone().AsObject() ?? new JsonObject();
        return Results.Json(new JsonObject { ["dataItem"] = ItemJson(id, collectionItems[id]) });
    }
});

app.MapPost("/wix-data/v2/bulk/items/insert", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    lock (state)
    {
        if (Resolve(request, (string?)body?["dataCollectionId"], out var collectionItems) is { } refused) return refused;
        var results = new JsonArray();
        foreach (var dataItem in body!["dataItems"]?.AsArray() ?? [])
        {
            var id = Guid.NewGuid().ToString();
            collectionItems[id] = dataItem?["data"]?.DeepClone().AsObject() ?? new JsonObject();
            results.Add(new JsonObject { ["dataItem"] = ItemJson(id, collectionItems[id]) });
        }
        return Results.Json(new JsonObject { ["results"] = results });
    }
});

app.MapPut("/wix-data/v2/items/{id}", async (HttpRequest request, string id) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    lock (state)
    {
        if (Resolve(request, (string?)body?["dataCollectionId"], out var collectionItems) is { } refused) return refused;
        if (!collectionItems.ContainsKey(id)) return Error(404, $"Item '{id}' not found");
        collectionItems[id] = body!["dataItem"]?["data"]?.DeepClone().AsObject() ?? new JsonObject();
        return Results.Json(new JsonObject { ["dataItem"] = ItemJson(id, collectionItems[id]) });
    }
});

app.MapDelete("/wix-data/v2/items/{id}", (HttpRequest request, string id, string? dataCollectionId) =>
{
    lock (state)
    {
        if (Resolve(request, dataCollectionId, out var collectionItems) is { } refused) return refused;
        return collectionItems.Remove(id) ? Results.Json(new { }) : Error(404, $"Item '{id}' not found");
    }
});

app.MapPost("/wix-data/v2/items/query", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    lock (state)
    {
        if (Resolve(request, (string?)body?["dataCollectionId"], out var collectionItems) is { } refused) return refused;
        // Query filters, sorting and paging offsets are ignored, and only the first limit items
        // (50 by default) are returned. The Wix Data API applies all of these.
        var page = new JsonArray(collectionItems.Take(Limit(body, 50)).Select(kv => (JsonNode)ItemJson(kv.Key, kv.Value)).ToArray());
        return Results.Json(new JsonObject
        {
            ["dataItems"] = page,
            ["pagingMetadata"] = new JsonObject { ["count"] = page.Count, ["total"] = collectionItems.Count }
        });
    }
});

app.MapPost("/site-media/v1/files/generate-upload-url", async (HttpRequest request) =>
{
    if (CheckKey(request) is { } denied) return denied;
    if (SiteOf(request) is not { } site) return Error(404, "Site not found for this API key");
    var body = await JsonNode.ParseAsync(request.Body);
    var token = Guid.NewGuid().ToString("N");
    lock (state) uploads[token] = ((string)site["id"]!, (string?)body?["fileName"] ?? "file");
    return Results.Json(new { uploadUrl = $"{request.Scheme}://{request.Host}/upload/{token}" });
});

// The upload URL itself needs no key, as it is one of its own.
app.MapPut("/upload/{token}", async (HttpRequest request, string token) =>
{
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    lock (state)
    {
        if (!uploads.Remove(token, out var upload)) return Error(404, "Upload URL not found or already used");
        var fileId = $"{Guid.NewGuid():N}_{upload.FileName}";
        files[fileId] = (buffer.ToArray(), request.ContentType ?? "application/octet-stream");
        return Results.Json(new { file = new { id = fileId, url = $"{request.Scheme}://{request.Host}/media/{fileId}" } });
    }
});

app.MapGet("/media/{fileId}", (string fileId) =>
{
    lock (state)
        return files.TryGetValue(fileId, out var file) ? Results.Bytes(file.Bytes, file.ContentType) : Error(404, "File not found");
});

app.Run();
