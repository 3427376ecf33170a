/*
 * Declares uploading an image file by path, with an optional folder id.
 */
namespace telmerel.PantographManager.Services;

public interface IWixMediaService
{
    Task<WixUploadResult> UploadImageAsync(
        string filePath,
        string? folderId = null,
        CancellationToken cancellationToken = default);
}
