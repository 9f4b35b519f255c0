/*
 * Outcomes a license check can report, from valid to certificate failure.
 */
namespace Cerberus.Core.Enums;

public enum LicenseStatus
{
    Valid,
    Expired,
    InGracePeriod,
    Invalid,
    NotYetValid,
    CertificateError
}
