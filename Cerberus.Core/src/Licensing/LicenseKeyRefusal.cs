using System.Text.RegularExpressions;
using Mythetech.Platform.Sdk.Licensing;

namespace Cerberus.Core.Licensing;

/// <summary>
/// Recognises license keys meant for another product.
/// </summary>
public static partial class LicenseKeyRefusal
{
    /// <summary>
    /// The refusal to show when the pasted key is recognisably for a different product, or null
    /// otherwise.
    /// </summary>
    /// <param name="key">The pasted key.</param>
    /// <param name="product">The product this host validates for.</param>
    /// <returns>The text to show above the form, or null.</returns>
    public static string? ForAnotherProduct(string? key, LicenseProduct product)
    {
        // A null or blank key matches nothing, so the result is null and no refusal is shown.
        var match = KeyPrefix().Match(key?.Trim() ?? string.Empty);
        if (!match.Success)
        {
            // A key that does not have the shape letters-digits-dash is not named as another
            // product's key; it is left for normal validation.
            return null;
        }

        var prefix = match.Groups[1].Value;
        // The prefix match ignores case, so "cerberus-1-…" counts as this product's key.
        if (prefix.Equals(product.TokenPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // For example, "acme-12-x" gives "This is a Acme license key. A Cerberus key starts with
        // CERBERUS-.".
        return $"This is a {Capitalize(prefix)} license key. A {product.DisplayName} key starts with {product.TokenPrefix}-.";
    }

    /// <summary>Key-form grammar, '^([A-Za-z]+)-\d+-'.</summary>
    [GeneratedRegex(@"^([A-Za-z]+)-\d+-")]
    private static partial Regex KeyPrefix();

    /// <summary>Upper-cases the first letter and lower-cases the rest.</summary>
    private static string Capitalize(string value) =>
        char.ToUpperInvariant(value[0]) + value[1..].ToLowerInvariant();
}
