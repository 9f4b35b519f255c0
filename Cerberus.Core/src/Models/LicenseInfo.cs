/*
 * Flat snapshot of one license, combining license fields (type, grace days, products, customer,
 * metadata) with certificate details such as thumbprint, validity window, issuer and subject.
 */
using Cerberus.Core.Enums;

namespace Cerberus.Core.Models;

public class LicenseInfo
{
    public LicenseType Type { get; set; }
    public string SerialNumber { get; set; } = string.Empty;
    public int GracePeriodDays { get; set; }
    public List<ProductInfo> Products { get; set; } = [];
    public CustomerInfo Customer { get; set; } = new();
    public string LicenseId { get; set; } = string.Empty;
    public string Thumbprint { get; set; } = string.Empty;
    public DateTimeOffset NotBefore { get; set; }
    public DateTimeOffset NotAfter { get; set; }
    public string IssuerName { get; set; } = string.Empty;
    public string SubjectName { get; set; } = string.Empty;
    /// <summary>
    /// Only Metadata is nullable; the strings, the list and Customer all start non-null.
    /// </summary>
    public LicenseMetadata? Metadata { get; set; }
}
