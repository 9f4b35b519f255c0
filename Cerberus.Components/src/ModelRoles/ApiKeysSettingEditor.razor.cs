/*
 * Renders one row per ApiKeyProvider value, each with an icon, the provider name, a saved status,
 * a protected text field for a draft key, Save and Remove buttons, and an error alert when the
 * last store call returned a message. On initialization it asks the injected key store whether
 * each provider has a key and keeps only that flag. Save and Remove both go through ChangeAsync,
 * which marks the row busy, runs the store call, records its returned string as the row's error,
 * clears the draft and re-reads the saved flag.
 */
using Cerberus.Components.Theme;
using Cerberus.Core.ModelRoles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Input;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Components.ModelRoles;

/// <summary>
/// Settings-page editor for agent provider API keys. Only a
/// saved-or-not flag is read back from the key store.
/// </summary>
public class ApiKeysSettingEditor : ComponentBase
{
    [Inject] private IApiKeyStore Keys { get; set; } = default!;

    [Parameter, EditorRequired] public SettingsBase  Settings  { get; set; } = default!;
    [Parameter, EditorRequired] public System.Reflection.PropertyInfo Property  { get; set; } = default!;
    [Parameter, EditorRequired] public SettingAttribute Attribute { get; set; } = default!;

    [Parameter] public EventCallback OnValueChanged { get; set; }

    /// <summary>
    /// Per-provider UI state; Busy disables both buttons while a store call runs, and Error holds
    /// the string returned by the last Save or Remove.
    /// </summary>
    private sealed class Row
    {
        public string Draft  { get; set; } = string.Empty;
        public bool   Saved  { get; set; }
        public bool   Busy   { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Built once at construction with an entry for every enum value, so lookups by a declared
    /// provider in rendering and ChangeAsync always find a row.
    /// </summary>
    private readonly Dictionary<ApiKeyProvider, Row> _rows =
        Enum.GetValues<ApiKeyProvider>().ToDictionary(p => p, _ => new Row());

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "api-keys-editor");

        foreach (var provider in Enum.GetValues<ApiKeyProvider>())
        {
            var row = _rows[provider];

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "api-key-row");
            builder.AddAttribute(5, "data-provider", provider);

            builder.OpenComponent<MudIcon>(7);
            builder.AddComponentParameter(8, nameof(MudIcon.Icon), CerberusIcons.ApiKey);
            builder.AddComponentParameter(9, nameof(MudIcon.Size), Size.Small);
            builder.AddComponentParameter(10, nameof(MudIcon.Class), "api-key-icon");
            builder.CloseComponent();

            builder.OpenComponent<MudText>(12);
            builder.AddComponentParameter(13, nameof(MudText.Typo), Typo.body2);
            builder.AddComponentParameter(14, nameof(MudText.Class), "api-key-name");
            // The captured provider is written with AddContent, so the enum value's ToString text
            // is shown as the name.
            builder.AddAttribute(15, nameof(MudText.ChildContent),
                (RenderFragment)(content => content.AddContent(16, provider)));
            builder.CloseComponent();

            builder.OpenComponent<MudText>(18);
            builder.AddComponentParameter(19, nameof(MudText.Typo), Typo.caption);
            builder.AddComponentParameter(20, nameof(MudText.Class), "api-key-status");
            builder.AddAttribute(21, nameof(MudText.ChildContent),
                (RenderFragment)(content => content.AddContent(22, row.Saved ? "Saved" : "Not set")));
            builder.CloseComponent();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "api-key-input");
            builder.OpenComponent<ProtectedTextField>(27);
            builder.AddComponentParameter(28, "Dense", true);
            // The label switches to "Replace key" when the store already reports a key, since
            // saving then overwrites it.
            builder.AddComponentParameter(29, "Label", row.Saved ? "Replace key" : "Key");
            builder.AddComponentParameter(30, "Value", row.Draft);
            builder.AddComponentParameter(31, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => row.Draft = value));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "api-key-save");
            builder.OpenComponent<MtButton>(36);
            builder.AddComponentParameter(37, "Variant", Variant.Outlined);
            builder.AddComponentParameter(38, "Size", Size.Small);
            // Save stays disabled for an empty or whitespace-only draft, for example "   ", and
            // while a change is running.
            builder.AddComponentParameter(39, "Disabled", string.IsNullOrWhiteSpace(row.Draft) || row.Busy);
            builder.AddComponentParameter(40, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveAsync(provider)));
            builder.AddAttribute(41, "ChildContent",
                (RenderFragment)(content => content.AddContent(42, "Save")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "api-key-remove");
            builder.OpenComponent<MtButton>(47);
            builder.AddComponentParameter(48, "Variant", Variant.Text);
            builder.AddComponentParameter(49, "Size", Size.Small);
            // Remove is enabled only when the store reported a key and no change is running.
            builder.AddComponentParameter(50, "Disabled", !row.Saved || row.Busy);
            builder.AddComponentParameter(51, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(provider)));
            builder.AddAttribute(52, "ChildContent",
                (RenderFragment)(content => content.AddContent(53, "Remove")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // Rendered after the row div closes, so the alert sits as a sibling of the row inside
            // the outer container.
            if (row.Error is { } error)
            {
                builder.OpenComponent<MudAlert>(54);
                builder.AddComponentParameter(55, nameof(MudAlert.Severity), Severity.Error);
                builder.AddComponentParameter(56, nameof(MudAlert.Dense), true);
                builder.AddAttribute(57, nameof(MudAlert.ChildContent),
                    (RenderFragment)(content => content.AddContent(58, error)));
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Flags are fetched one provider at a time; until this finishes, rows render as "Not set".
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        foreach (var (provider, row) in _rows)
            row.Saved = await Keys.HasKeyAsync(provider);
    }

    private Task SaveAsync(ApiKeyProvider provider) =>
        ChangeAsync(provider, () => Keys.SaveAsync(provider, _rows[provider].Draft));

    private Task RemoveAsync(ApiKeyProvider provider) =>
        ChangeAsync(provider, () => Keys.RemoveAsync(provider));

    /// <summary>
    /// Busy is set before the first await, and ComponentBase re-renders after the synchronous part
    /// of an event handler, so both buttons show disabled while the store call is pending.
    /// </summary>
    private async Task ChangeAsync(ApiKeyProvider provider, Func<Task<string?>> change)
    {
        var row = _rows[provider];
        row.Busy  = true;
        // A null result clears any earlier error, and a non-null result is shown in the row's
        // alert.
        row.Error = await change();
        // The draft is cleared whether or not the store call returned an error.
        row.Draft = string.Empty;
        // The flag is re-read from the store instead of being inferred from the result, so it
        // matches the store after both success and failure.
        row.Saved = await Keys.HasKeyAsync(provider);
        row.Busy  = false;
    }
}
