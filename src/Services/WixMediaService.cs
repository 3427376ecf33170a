/*
 * Uploads a local image file to Wix Media in two steps: it asks the site-media API for an upload
 * URL, sending the file name, its MIME type and an optional parent folder, then PUTs the file
 * bytes to that URL and reads the uploaded file's URL and id from the reply. Either step's failure
 * throws through EnsureSuccessStatusCode instead of returning a result.
 */
using System.Net.Http.Json;
using System.IO;
using telmerel.PantographManager.Helpers;

namespace telmerel.PantographManager.Services;

public class WixMediaService : IWixMediaService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingsService _settingsService;
    private readonly RateLimiter _rateLimiter;

    public WixMediaService(IHttpClientFactory httpClientFactory, ISettingsService settingsService, RateLimiter rateLimiter)
    {
        _httpClientFactory = httpClientFactory;
        _settingsService = settingsService;
        _rateLimiter = rateLimiter;
    }

    public async Task<WixUploadResult> UploadImageAsync(string filePath, string? folderId = null, CancellationToken cancellationToken = default)
    {
        await _rateLimiter.WaitAsync(cancellationToken);
        var credentials = _settingsService.GetCredentials();
        var client = _httpClientFactory.CreateClient("WixApi");
        var mimeType = GetMimeType(filePath);

        // 1) Generate upload URL
        var generateRequest = new HttpRequestMessage(HttpMethod.Post, "https://www.wixapis.com/site-media/v1/files/generate-upload-url");
        generateRequest.Headers.Add("Authorization", credentials.ApiKey);
        generateRequest.Headers.Add("wix-site-id", credentials.SiteId);

        var generateBody = new Dictionary<string, object>
        {
            ["mimeType"] = mimeType,
            ["fileName"] = Path.GetFileName(filePath)
        };
        // parentFolderId is added only when a folder is given, so a null folderId leaves the key
        // out instead of sending null.
        if (folderId != null)
        {
            generateBody["parentFolderId"] = folderId;
        }

        generateRequest.Content = JsonContent.Create(generateBody);

        // This is a second rate-limiter wait in the same call, taken right before the generate
        // request; the upload PUT below has none of its own.
        await _rateLimiter.WaitAsync(cancellationToken);
        var generateResponse = await client.SendAsync(generateRequest, cancellationToken);
        generateResponse.EnsureSuccessStatusCode();

        var generateResult = await generateResponse.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(cancellationToken);
        var uploadUrl = generateResult.GetProperty("uploadUrl").GetString()
            ?? throw new InvalidOperationException("No upload URL returned");

        // 2) Upload file
        using var fileStream = File.OpenRead(filePath);
        // The using declarations keep the file stream open until the method returns, which covers
        // the whole PUT.
        using var uploadContent = new StreamContent(fileStream);
        // The upload's content type matches the MIME type declared in the generate request.
        uploadContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mimeType);

        // The PUT goes to the returned URL without the Authorization or wix-site-id headers, which
        // were set only on the generate request.
        var uploadResponse = await client.PutAsync(uploadUrl, uploadContent, cancellationToken);
        uploadResponse.EnsureSuccessStatusCode();

        var uploadResult = await uploadResponse.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(cancellationToken);
        // A reply lacking file, url or id makes GetProperty throw KeyNotFoundException; JSON nulls
        // become empty strings.
        var url = uploadResult.GetProperty("file").GetProperty("url").GetString() ?? string.Empty;
        var fileId = uploadResult.GetProperty("file").GetProperty("id").GetString() ?? string.Empty;

        return new WixUploadResult(url, fileId);
    }

    /// <summary>
    /// Matches the extension case-insensitively, so "Photo.JPEG" gives ".jpeg" and then
    /// "image/jpeg"; any other extension, or none, gives "application/octet-stream".
    /// </summary>
    private static string GetMimeType(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".bmp" => "image/bmp",
            ".gif" => "image/gif",
            _ => "application/octet-stream"
        };
    }
}
