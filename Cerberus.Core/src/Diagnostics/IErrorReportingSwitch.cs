/*
 * Turns error reporting on or off through a single setter.
 */
namespace Cerberus.Core.Diagnostics;

public interface IErrorReportingSwitch
{
    void SetEnabled(bool enabled);
}
