// Stand-in for outside code (Mythetech.Platform.Sdk licensing): the key validator accepts no key and the licence
// server always refuses. No key is made or accepted here; without one the host runs on its Community terms.
using Microsoft.Extensions.Logging;

namespace Mythetech.Platform.Sdk.Licensing;

public sealed class StandInLicenseKeyValidator : ILicenseKeyValidator
{
    public const string Refusal = "This license key could not be verified.";

    public LicenseValidationResult Validate(string? token) => string.IsNullOrWhiteSpace(token)
        ? new(LicenseStatus.Missing, null, LicenseStanding.NewCustomer)
        : new(LicenseStatus.Invalid, Refusal);
}

public sealed class RefusingLicenseRefreshService(ILogger<RefusingLicenseRefreshService> logger) : ILicenseRefreshService
{
    public Task<LicenseRefreshResponse?> RefreshAsync(string key, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        logger.LogInformation("The license server is not available; the refresh was refused");
        // Refused as the server refuses a key it holds no token for.
        return Task.FromResult<LicenseRefreshResponse?>(new LicenseRefreshResponse("no_token"));
    }
}
