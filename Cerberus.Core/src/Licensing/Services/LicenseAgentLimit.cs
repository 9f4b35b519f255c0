using Cerberus.Core.Agents;
using Microsoft.Extensions.Options;
using Mythetech.Platform.Sdk.Licensing;

namespace Cerberus.Core.Licensing.Services;

/// <summary>
/// What the licensing feature offers the agent runner: its own limit on a Community licence,
/// and no opinion on a Commercial one.
/// </summary>
/// <remarks>
/// A disabled host returns no opinion as well, so it sees exactly the behaviour it had before
/// there was a licensing feature.
/// </remarks>
internal sealed class LicenseAgentLimit : IAgentLimit
{
    private readonly IOptions<LicensingOptions> _options;
    private readonly ILicenseService _license;

    public LicenseAgentLimit(IOptions<LicensingOptions> options, ILicenseService license)
    {
        _options = options;
        _license = license;
    }

    /// <summary>
    /// This value must match the 3 in CerberusLicense and LicenseTerms. Null means no limit from
    /// licensing, which is what a disabled host and a Commercial licence both get.
    /// </summary>
    public int? ConcurrentAgents => _options.Value.Enabled && _license.Current.Tier == LicenseTier.Community
        ? 3
        : null;
}
