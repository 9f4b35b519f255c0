/*
 * Exposes one compile-time constant, the base URL for update downloads.
 */
namespace Cerberus.Configuration;

public static class CerberusDownloadConfiguration
{
    public const string UpdateBaseUrl = "https://updates.example/releases/cerberus";
}
