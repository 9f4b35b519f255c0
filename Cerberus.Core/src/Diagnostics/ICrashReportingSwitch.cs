/*
 * Turns crash reporting on or off through a single setter.
 */
namespace Cerberus.Core.Diagnostics;

public interface ICrashReportingSwitch
{
    void SetEnabled(bool enabled);
}
