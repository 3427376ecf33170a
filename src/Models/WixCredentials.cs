/*
 * Holds the string settings for reaching Wix: an API key plus site, collection and account ids,
 * each empty until set.
 */
namespace telmerel.PantographManager.Models;

public class WixCredentials
{
    public string ApiKey { get; set; } = string.Empty;
    public string SiteId { get; set; } = string.Empty;
    public string CollectionId { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
}
