// Stand-in for outside code (Mythetech.Framework components): small helpers shared by the components.
namespace Mythetech.Framework.Components.Common;

public static class Css
{
    /// <summary>Joins the non-empty class names with spaces.</summary>
    public static string Join(params string?[] classes) => string.Join(' ', classes.Where(c => !string.IsNullOrWhiteSpace(c)));
}
