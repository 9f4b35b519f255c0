/*
 * Light or dark theme, or System to follow the operating system's setting.
 */
namespace Cerberus.Core.Settings;

public enum ThemeMode
{
    Light,
    Dark,
    System,
}
