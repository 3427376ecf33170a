/*
 * Declares importing a batch of zip files given as paths.
 */
namespace telmerel.PantographManager.Services;

public interface IQuickImportService
{
    Task QuickImportAsync(string[] zipPaths);
}
