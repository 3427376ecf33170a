using System.Text.Json;

namespace telmerel.PantographManager.Services;

/// <summary>
/// One page of collection items, each keyed by field with the item id under "_id"; TotalCount is
/// the size of the whole collection.
/// </summary>
public record WixQueryResult(List<Dictionary<string, JsonElement>> Items, int TotalCount);

/// <summary>
/// A field of a collection as discovered from its schema or from a sample item.
/// </summary>
public record WixFieldInfo(string FieldId, string DisplayName, string FieldType);

/// <summary>
/// Where an uploaded file is served from and its media id.
/// </summary>
public record WixUploadResult(string MediaUrl, string FileId);
