// Stand-in for outside code (Hermes Blazor host): the HTML shell served for every page address. It renders the app's
// root components as interactive Blazor Server components (no prerendering); their router picks the page.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Hermes.Blazor;

/// <summary>What the host page puts around the root components; set on <see cref="HermesBlazorAppBuilder.HostPage"/>.</summary>
public sealed class HermesHostPageOptions
{
    public string Title { get; set; } = "App";

    /// <summary>Stylesheet addresses, in order, in the head.</summary>
    public List<string> Stylesheets { get; } = [];

    /// <summary>Script addresses, in order, at the end of the body before the Blazor script.</summary>
    public List<string> Scripts { get; } = [];

    /// <summary>Extra markup for the head and for the end of the body.</summary>
    public string? HeadMarkup { get; set; }
    public string? BodyMarkup { get; set; }

    /// <summary>Root component types and the element id (selector "#id") each is rendered into.</summary>
    public List<(Type Component, string Selector)> RootComponents { get; } = [];

    /// <summary>Adds a root component, as in <c>RootComponents.Add&lt;App&gt;("#app")</c>.</summary>
    public void Add<TComponent>(string selector) where TComponent : IComponent => RootComponents.Add((typeof(TComponent), selector));
}

[Route("/{*path}")]
public sealed class HermesHostPage : ComponentBase
{
    private static readonly IComponentRenderMode Interactive = new InteractiveServerRenderMode(prerender: false);

    [Inject] private HermesHostPageOptions Options { get; set; } = null!;

    [Parameter] public string? Path { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");
        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4, """<meta charset="utf-8" /><meta name="viewport" content="width=device-width, initial-scale=1.0" /><base href="/" />""");
        builder.OpenElement(5, "title");
        builder.AddContent(6, Options.Title);
        builder.CloseElement();
        foreach (var href in Options.Stylesheets)
        {
            builder.OpenElement(7, "link");
            builder.AddAttribute(8, "rel", "stylesheet");
            builder.AddAttribute(9, "href", href);
            builder.CloseElement();
        }
        builder.AddMarkupContent(10, Options.HeadMarkup);
        builder.OpenComponent<HeadOutlet>(11);
        builder.AddComponentRenderMode(Interactive);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(12, "body");
        foreach (var (component, selector) in Options.RootComponents)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "id", selector.TrimStart('#'));
            builder.OpenComponent(15, component);
            builder.AddComponentRenderMode(Interactive);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.AddMarkupContent(16, Options.BodyMarkup);
        foreach (var src in Options.Scripts.Append("_framework/blazor.web.js"))
        {
            builder.OpenElement(17, "script");
            builder.AddAttribute(18, "src", src);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
