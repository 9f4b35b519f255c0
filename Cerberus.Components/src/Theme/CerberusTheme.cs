/*
 * Defines the app's MudBlazor theme: light and dark palettes sharing red primary and tertiary
 * colors, Inter-first fonts, buttons without forced upper case, and compact layout sizes. A second
 * method gives a variant with a caller-chosen tertiary color.
 */
using MudBlazor;

namespace Cerberus.Components.Theme;

public static class CerberusTheme
{
    /// <summary>
    /// The property is expression-bodied, so each read builds a new MudTheme, and callers can
    /// change the result without affecting other callers.
    /// </summary>
    public static MudTheme Default => new()
    {
        PaletteLight = new PaletteLight
        {
            Primary = "#DC2626",
            Secondary = "#71717A",
            Tertiary = "#B91C1C",
            Background = "#FAFAFA",
            Surface = "#FFFFFF",
            AppbarBackground = "#FAFAFA",
            DrawerBackground = "#FFFFFF",
            TextPrimary = "#18181B",
            TextSecondary = "#71717A",
            LinesDefault = "#E4E4E7"
        },
        PaletteDark = new PaletteDark
        {
            Primary = "#DC2626",
            Secondary = "#A1A1AA",
            Tertiary = "#B91C1C",
            Background = "#0a0a0a",
            Surface = "#171717",
            AppbarBackground = "#0a0a0a",
            DrawerBackground = "#171717",
            TextPrimary = "#FAFAFA",
            TextSecondary = "#A1A1AA",
            LinesDefault = "#27272A"
        },
        Typography = new Typography
        {
            Default = new DefaultTypography
            {
                FontFamily = ["Inter", "Tahoma", "system-ui", "sans-serif"]
            },
            Button = new ButtonTypography
            {
                FontWeight = "500",
                TextTransform = "none"
            }
        },
        LayoutProperties = new LayoutProperties
        {
            DefaultBorderRadius = "0.25em",
            AppbarHeight = "40px",
            DrawerWidthLeft = "20vw",
            DrawerMiniWidthLeft = "52px"
        }
    };

    /// <summary>
    /// Creates a theme with a custom accent color (tertiary).
    /// </summary>
    public static MudTheme WithAccentColor(string hexColor)
    {
        // This relies on Default being a fresh instance, so setting Tertiary in both palettes
        // changes only this theme. The hex string is stored unchecked.
        var theme = Default;
        theme.PaletteLight.Tertiary = hexColor;
        theme.PaletteDark.Tertiary = hexColor;
        return theme;
    }
}
