namespace Cerberus.Core.Constants;

/// <summary>
/// Custom ASN.1 OID definitions for embedding Cerberus license metadata in X.509 certificates.
/// Root OID: 1.3.6.1.4.1.66965.10
/// </summary>
public static class CerberusOids
{
    /// <summary>
    /// Every field OID sits under this root; changing it or any suffix orphans issued certificates.
    /// </summary>
    private const string Root = "1.3.6.1.4.1.66965.10";

    /// <summary>License ID</summary>
    public const string LicenseId = $"{Root}.1.1";

    /// <summary>License type</summary>
    public const string LicenseType = $"{Root}.1.2";

    /// <summary>Grace period in days after expiration</summary>
    public const string GracePeriodDays = $"{Root}.1.3";

    /// <summary>Products as JSON string</summary>
    public const string ProductsJson = $"{Root}.2.0";

    /// <summary>Customer data as JSON string</summary>
    public const string CustomerJson = $"{Root}.3.0";

    /// <summary>Metadata as JSON string</summary>
    public const string MetadataJson = $"{Root}.4.0";
}
