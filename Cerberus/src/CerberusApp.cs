using Hermes.Blazor;

namespace Cerberus;

/// <summary>
/// The program's builder: the Hermes host builder with <see cref="App"/> as the root component.
/// </summary>
public static class CerberusApp
{
    public static HermesBlazorAppBuilder CreateBuilder(string[] args)
    {
        var builder = HermesBlazorAppBuilder.CreateBuilder(args);
        builder.RootComponents.Add<App>("#app");

        // The terminal (xterm.js) and the markdown editor (EasyMDE); the smoke check waits for
        // window.xterm and window.easymde.
        const string editor = "_content/PSC.Blazor.Components.MarkdownEditor";
        builder.HostPage.Stylesheets.AddRange(["lib/xterm.css", $"{editor}/css/easymde.min.css", $"{editor}/css/markdowneditor.css"]);
        builder.HostPage.Scripts.AddRange(["lib/xterm.js", "lib/addon-fit.js", $"{editor}/js/easymde.min.js", $"{editor}/js/markdownEditor.js", "js/globals.js"]);
        return builder;
    }
}
