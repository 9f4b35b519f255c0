/*
 * Turns usage diagnostics on or off through a single setter.
 */
namespace Cerberus.Core.Diagnostics;

public interface IUsageDiagnosticsSwitch
{
    void SetEnabled(bool enabled);
}
