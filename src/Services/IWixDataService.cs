/*
 * Declares item operations on a collection named by its id: create, bulk insert, update, query,
 * delete and field discovery. Item data travels as string-keyed dictionaries whose values may be
 * null, and every call accepts cancellation.
 */
namespace telmerel.PantographManager.Services;

public interface IWixDataService
{
    Task<string> CreateItemAsync(
        string collectionId,
        Dictionary<string, object?> data,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes one dictionary per item and returns a list of strings.
    /// </summary>
    Task<List<string>> BulkInsertAsync(
        string collectionId,
        List<Dictionary<string, object?>> items,
        CancellationToken cancellationToken = default);

    Task UpdateItemAsync(
        string collectionId,
        string itemId,
        Dictionary<string, object?> data,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// When the caller omits it, the limit defaults to 1000.
    /// </summary>
    Task<WixQueryResult> QueryItemsAsync(
        string collectionId,
        int limit = 1000,
        CancellationToken cancellationToken = default);

    Task DeleteItemAsync(
        string collectionId,
        string itemId,
        CancellationToken cancellationToken = default);

    Task<List<WixFieldInfo>> DiscoverFieldsAsync(
        string collectionId,
        CancellationToken cancellationToken = default);
}
