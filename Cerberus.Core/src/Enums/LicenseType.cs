/*
 * License kinds; Trial is value zero, so default(LicenseType) is Trial.
 */
namespace Cerberus.Core.Enums;

public enum LicenseType
{
    Trial,
    Commercial,
    Enterprise,
    Perpetual,
    Subscription
}
