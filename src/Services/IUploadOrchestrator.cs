/*
 * Declares uploading a set of designs, reporting UploadProgress values and accepting cancellation.
 */
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.Services;

public interface IUploadOrchestrator
{
    Task UploadDesignsAsync(
        IEnumerable<DesignEntry> designs,
        IProgress<UploadProgress> progress,
        CancellationToken cancellationToken = default);
}
