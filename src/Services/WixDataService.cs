/*
 * Wraps the Wix Data v2 REST API so callers can create, bulk-insert, update, delete and query
 * items in a collection and discover its fields. Each public method runs the same sequence: wait
 * on the injected rate limiter, read credentials from settings, take the named "WixApi" client,
 * log the URL, then send a request carrying the Authorization and wix-site-id headers. Any method
 * here that sees a non-success status, except the schema call in DiscoverFieldsAsync, passes it to
 * ReadAndLogError and then throws HttpRequestException. DiscoverFieldsAsync may fall back to
 * QueryItemsAsync, so one field discovery can take two rate-limiter waits and two requests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using telmerel.PantographManager.Helpers;
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.Services;

public class WixDataService : IWixDataService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingsService _settingsService;
    private readonly RateLimiter _rateLimiter;
    private readonly ILogger<WixDataService> _logger;

    public WixDataService(
        IHttpClientFactory httpClientFactory,
        ISettingsService settingsService,
        RateLimiter rateLimiter,
        ILogger<WixDataService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _settingsService = settingsService;
        _rateLimiter = rateLimiter;
        _logger = logger;
    }

    /// <summary>
    /// Only the operation, URL and site id are logged at debug level; the API key stays out of the
    /// log.
    /// </summary>
    private void LogRequest(string operation, string url, string siteId)
    {
        _logger.LogDebug("Wix {Operation}: {Url} (site: {SiteId})", operation, url, siteId);
    }

    /// <summary>
    /// Reads the failed response body as text and logs it with the numeric status; the returned
    /// text becomes part of the caller's exception message.
    /// </summary>
    private async Task<string?> ReadAndLogError(string operation, HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var error = await response.Content.ReadAsStringAsync(cancellationToken);
        _logger.LogError(
            "Wix {Operation} failed — {StatusCode}: {ResponseBody}",
            operation, (int)response.StatusCode, error);

        // Only a 403 gets the permission hint appended; other statuses, such as 401, return the
        // raw body unchanged.
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            var requiredPermission = GetRequiredPermission(operation);
            return $"{error} Check that your API key has the \"{requiredPermission}\" permission in your Wix dashboard under Settings > API Keys.";
        }

        return error;
    }

    /// <summary>
    /// The operation label must match one of these strings exactly, or the hint falls back to the
    /// generic word "required"; for example "Delete" maps to "Write Data Items".
    /// </summary>
    private static string GetRequiredPermission(string operation) =>
        operation switch
        {
            "Query" or "DiscoverFields" => "Read Data Items",
            "Create" or "BulkInsert" or "Update" or "Delete" => "Write Data Items",
            _ => "required"
        };

    /// <summary>
    /// Returns the id of the created item; a JSON null id becomes an empty string, while a response
    /// lacking dataItem or id makes GetProperty throw KeyNotFoundException.
    /// </summary>
    public async Task<string> CreateItemAsync(string collectionId, Dictionary<string, object> data, CancellationToken cancellationToken = default)
    {
        await _rateLimiter.WaitAsync(cancellationToken);
        var credentials = _settingsService.GetCredentials();
        var client = _httpClientFactory.CreateClient("WixApi");

        var url = "https://www.wixapis.com/wix-data/v2/items";
        LogRequest("Create", url, credentials.SiteId);

        var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Add("Authorization", credentials.ApiKey);
        request.Headers.Add("wix-site-id", credentials.SiteId);

        // The item is nested as dataItem.data, so the body looks like
        // {"dataCollectionId":"c","dataItem":{"data":{...}}}.
        request.Content = JsonContent.Create(new
        {
            dataCollectionId = collectionId,
            dataItem = new { data }
        });

        var response = await client.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadAndLogError("Create", response, cancellationToken);
            throw new HttpRequestException($"Wix create failed ({response.StatusCode}): {error}");
        }

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        return result.GetProperty("dataItem").GetProperty("id").GetString() ?? string.Empty;
    }

    /// <summary>
    /// Sends every item in one request, each wrapped as {data}; an empty list still sends a
    /// request.
    /// </summary>
    public async Task<List<string>> BulkInsertAsync(string collectionId, List<Dictionary<string, object>> items, CancellationToken cancellationToken = default)
    {
        await _rateLimiter.WaitAsync(cancellationToken);
        var credentials = _settingsService.GetCredentials();
        var client = _httpClientFactory.CreateClient("WixApi");

        var url = "https://www.wixapis.com/wix-data/v2/bulk/items/insert";
        LogRequest("BulkInsert", url, credentials.SiteId);

        var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Add("Authorization", credentials.ApiKey);
        request.Headers.Add("wix-site-id", credentials.SiteId);

        request.Content = JsonContent.Create(new
        {
            dataCollectionId = collectionId,
            dataItems = items.Select(data => new { data }).ToArray()
        });

        var response = await client.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadAndLogError("BulkInsert", response, cancellationToken);
            throw new HttpRequestException($"Wix bulk insert failed ({response.StatusCode}): {error}");
        }

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        var ids = new List<string>();
        // Parsing here is lenient: a missing results array yields an empty list, and entries
        // without dataItem.id are skipped, so the returned list can be shorter than items and
        // positions may not line up with the input.
        if (result.TryGetProperty("results", out var results))
        {
            foreach (var item in results.EnumerateArray())
            {
                if (item.TryGetProperty("dataItem", out var dataItem) &&
                    dataItem.TryGetProperty("id", out var id))
                {
                    ids.Add(id.GetString() ?? string.Empty);
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// Completes without reading the response body; success is judged only by the status code.
    /// </summary>
    public async Task UpdateItemAsync(string collectionId, string itemId, Dictionary<string, object> data, CancellationToken cancellationToken = default)
    {
        await _rateLimiter.WaitAsync(cancellationToken);
        var credentials = _settingsService.GetCredentials();
        var client = _httpClientFactory.CreateClient("WixApi");

        var url = $"https://www.wixapis.com/wix-data/v2/items/{itemId}";
        LogRequest("Update", url, credentials.SiteId);

        var request = new HttpRequestMessage(HttpMethod.Put, url);
        request.Headers.Add("Authorization", credentials.ApiKey);
        request.Headers.Add("wix-site-id", credentials.SiteId);

        // The item id is sent twice, in the URL path and inside dataItem.
        request.Content = JsonContent.Create(new
        {
            dataCollectionId = collectionId,
            dataItem = new { id = itemId, data }
        });

        var response = await client.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadAndLogError("Update", response, cancellationToken);
            throw new HttpRequestException($"Wix update failed ({response.StatusCode}): {error}");
        }
    }

    public async Task DeleteItemAsync(string collectionId, string itemId, CancellationToken cancellationToken = default)
    {
        await _rateLimiter.WaitAsync(cancellationToken);
        var credentials = _settingsService.GetCredentials();
        var client = _httpClientFactory.CreateClient("WixApi");

        // A DELETE carries no body here, so the collection id travels in the query string instead.
        var url = $"https://www.wixapis.com/wix-data/v2/items/{itemId}?dataCollectionId={collectionId}";
        LogRequest("Delete", url, credentials.SiteId);

        var request = new HttpRequestMessage(HttpMethod.Delete, url);
        request.Headers.Add("Authorization", credentials.ApiKey);
        request.Headers.Add("wix-site-id", credentials.SiteId);

        var response = await client.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadAndLogError("Delete", response, cancellationToken);
            throw new HttpRequestException($"Wix delete failed ({response.StatusCode}): {error}");
        }
    }

    /// <summary>
    /// Returns a single page of at most limit items; no cursor is sent or returned, so items beyond
    /// the first page are not fetched, while the total count can still exceed Items.Count.
    /// </summary>
    public async Task<WixQueryResult> QueryItemsAsync(string collectionId, int limit = 1000, CancellationToken cancellationToken = default)
    {
        await _rateLimiter.WaitAsync(cancellationToken);
        var credentials = _settingsService.GetCredentials();
        var client = _httpClientFactory.CreateClient("WixApi");

        var url = "https://www.wixapis.com/wix-data/v2/items/query";
        LogRequest("Query", url, credentials.SiteId);

        var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Add("Authorization", credentials.ApiKey);
        request.Headers.Add("wix-site-id", credentials.SiteId);

        // consistentRead and returnTotalCount are always requested; without returnTotalCount the
        // pagingMetadata.total read below would have nothing to parse.
        request.Content = JsonContent.Create(new Dictionary<string, object>
        {
            ["dataCollectionId"] = collectionId,
            ["query"] = new { paging = new { limit } },
            ["consistentRead"] = true,
            ["returnTotalCount"] = true
        });

        var response = await client.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadAndLogError("Query", response, cancellationToken);
            throw new HttpRequestException($"Wix query failed ({response.StatusCode}): {error}");
        }

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        var items = new List<Dictionary<string, JsonElement>>();

        if (result.TryGetProperty("dataItems", out var dataItems))
        {
            foreach (var item in dataItems.EnumerateArray())
            {
                // Each item is flattened into one dictionary: the top-level id under "_id", then
                // every data field; a data field named "_id" is written later and so replaces the
                // top-level id.
                var dict = new Dictionary<string, JsonElement>();
                if (item.TryGetProperty("id", out var idProp))
                    dict["_id"] = idProp;
                if (item.TryGetProperty("data", out var data))
                {
                    foreach (var prop in data.EnumerateObject())
                    {
                        dict[prop.Name] = prop.Value.Clone();
                    }
                }
                items.Add(dict);
            }
        }

        // totalCount stays 0 when pagingMetadata or total is absent; GetInt32 throws if total is
        // not a number that fits in an int.
        var totalCount = 0;
        if (result.TryGetProperty("pagingMetadata", out var meta) &&
            meta.TryGetProperty("total", out var total))
        {
            totalCount = total.GetInt32();
        }

        return new WixQueryResult(items, totalCount);
    }

    /// <summary>
    /// Prefers the collection schema and falls back to inferring fields from one sample item.
    /// </summary>
    public async Task<List<WixFieldInfo>> DiscoverFieldsAsync(string collectionId, CancellationToken cancellationToken = default)
    {
        await _rateLimiter.WaitAsync(cancellationToken);
        var credentials = _settingsService.GetCredentials();
        var client = _httpClientFactory.CreateClient("WixApi");

        var url = $"https://www.wixapis.com/wix-data/v2/collections/{collectionId}";
        LogRequest("DiscoverFields", url, credentials.SiteId);

        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("Authorization", credentials.ApiKey);
        request.Headers.Add("wix-site-id", credentials.SiteId);

        var response = await client.SendAsync(request, cancellationToken);
        // A failed schema call does not throw; it is logged as a warning and control falls through
        // to the sample-query fallback.
        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogWarning(
                "Wix DiscoverFields schema call failed — {StatusCode}: {ResponseBody}, falling back to query",
                (int)response.StatusCode, errorBody);
        }

        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
            var fields = new List<WixFieldInfo>();

            if (result.TryGetProperty("collection", out var collection) &&
                collection.TryGetProperty("fields", out var fieldsArray))
            {
                foreach (var field in fieldsArray.EnumerateArray())
                {
                    // Missing properties get defaults: displayName falls back to the key, and type
                    // falls back to "TEXT".
                    var key = field.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
                    var displayName = field.TryGetProperty("displayName", out var d) ? d.GetString() ?? key : key;
                    var type = field.TryGetProperty("type", out var t) ? t.GetString() ?? "TEXT" : "TEXT";

                    // Keys starting with an underscore are left out of the returned fields.
                    if (!key.StartsWith("_"))
                    {
                        fields.Add(new WixFieldInfo(key, displayName, type));
                    }
                }
            }

            // A successful schema with no non-underscore fields also falls through to the sample
            // query.
            if (fields.Count > 0) return fields;
        }

        // Fallback: query a sample item and infer fields from data
        var sample = await QueryItemsAsync(collectionId, limit: 1, cancellationToken);
        // Inferred fields use the key as display name and the JsonValueKind name as type, such as
        // "String" or "Number" rather than "TEXT"; "_id" is filtered out by the underscore rule.
        // An empty collection yields an empty list, and a failing sample query throws
        // HttpRequestException.
        if (sample.Items.Count > 0)
        {
            return sample.Items[0]
                .Where(kvp => !kvp.Key.StartsWith("_"))
                .Select(kvp => new WixFieldInfo(kvp.Key, kvp.Key, kvp.Value.ValueKind.ToString()))
                .ToList();
        }

        return new List<WixFieldInfo>();
    }
}
