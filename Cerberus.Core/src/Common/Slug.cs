using System.Text.RegularExpressions;

namespace Cerberus.Core.Common;

/// <summary>
/// Normalises free text into a short, filesystem- and branch-safe slug.
/// Shared by the branch namer (session names) and spec matching (which must
/// agree with the branches built from those names).
/// </summary>
public static partial class Slug
{
    private const int MaxLength = 50;

    /// <summary>
    /// Example: "Fix: Login Bug!" becomes "fix-login-bug". Text with no letters or digits yields
    /// the fallback.
    /// </summary>
    public static string From(string text, string fallback)
    {
        var slug = InvalidChars().Replace(text.ToLowerInvariant(), "-").Trim('-');
        slug = MultipleDashes().Replace(slug, "-");
        // Cutting at fifty can leave a trailing dash, which is trimmed off again.
        if (slug.Length > MaxLength) slug = slug[..MaxLength].TrimEnd('-');
        return slug.Length > 0 ? slug : fallback;
    }

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex InvalidChars();

    [GeneratedRegex("-{2,}")]
    private static partial Regex MultipleDashes();
}
