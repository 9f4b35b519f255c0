// Stand-in for outside code (Mythetech.Framework desktop OS helpers): GitHost.cs and BrowserGitHost.cs import this
// namespace but use nothing from it; this marker only keeps those usings compiling.
namespace Mythetech.Framework.Desktop.OS;

internal static class OsMarker;
