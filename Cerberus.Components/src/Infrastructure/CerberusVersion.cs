/*
 * Exposes the assembly's version as a string, or "0.0.0" when the assembly has no version.
 */
namespace Cerberus.Components.Infrastructure;

public static class CerberusVersion
{
    public static string Current { get; } =
        typeof(CerberusVersion).Assembly.GetName().Version?.ToString() ?? "0.0.0";
}
