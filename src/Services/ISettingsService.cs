/*
 * Declares paired read and write calls for credentials, the field mapping and the source
 * directory, plus a HasCredentials flag.
 */
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.Services;

public interface ISettingsService
{
    WixCredentials GetCredentials();
    void SaveCredentials(WixCredentials credentials);
    WixFieldMapping GetFieldMapping();
    void SaveFieldMapping(WixFieldMapping mapping);
    string GetSourceDirectory();
    void SetSourceDirectory(string path);
    bool HasCredentials { get; }
}
