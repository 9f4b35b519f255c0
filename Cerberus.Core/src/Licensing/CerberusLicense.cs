using Mythetech.Platform.Sdk.Licensing;

namespace Cerberus.Core.Licensing;

/// <summary>
/// The Cerberus license product.
/// </summary>
public static class CerberusLicense
{
    /// <summary>
    /// The name of the stamp the release date is read from.
    /// </summary>
    public const string ReleaseDateStamp = "CerberusReleaseDate";

    public static LicenseProduct Product { get; } = new(
        productId: "cerberus",
        tokenPrefix: "CERBERUS",
        displayName: "Cerberus",
        feature: "Cerberus",
        releaseDate: LicenseReleaseDate.Read(typeof(CerberusLicense).Assembly, ReleaseDateStamp),
        communityWarning: "Cerberus is now on the Community license, which is for non-commercial use, runs 3 agents at a time and sends usage telemetry.");
}
