/*
 * A hand-built Blazor dialog collects a severity, a description and up to three image files, then
 * sends them as a bug report through the injected reporting service. AttachImagesAsync takes paths
 * from the file picker, checks each against the count, type and size limits, and keeps accepted
 * files in _images while refused ones become a single warning. SendAsync opens a read stream per
 * accepted image and builds the report from these, with version and operating system text added to
 * the description. It sends the report and disposes every stream, whether the send succeeded or
 * not. On success it closes the dialog and publishes a notification; on failure it stays open and
 * shows an error. The _sending flag disables sending, attaching and removing while a send runs.
 */
using System;
using Cerberus.Components.Infrastructure;
using Cerberus.Components.Theme;
using Cerberus.Core.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Input;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Files;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Platform.Sdk.Diagnostics;
using Mythetech.Platform.Sdk.Diagnostics.Models;
using MudBlazor;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Cerberus.Components.Dialogs;

/// <summary>
/// Lets the user describe a problem, attach images and send it as a bug report.
/// </summary>
public class ReportIssueDialog : ComponentBase
{
    /// <summary>
    /// These limits drive both the checks in AttachImagesAsync and the caption shown under the
    /// attach button, so the text and the rules stay in step.
    /// </summary>
    private const int MaximumImages = 3;
    private const int MaximumMegabytesPerImage = 5;
    /// <summary>
    /// The 1024L factors make the product long: 5 * 1024 * 1024 = 5,242,880 bytes.
    /// </summary>
    private const long MaximumBytesPerImage = MaximumMegabytesPerImage * 1024L * 1024L;

    /// <summary>
    /// These filters only shape what the picker offers; AttachImagesAsync still checks each chosen
    /// file's content type itself.
    /// </summary>
    private static readonly FileFilter[] ImageFilters =
    [
        new FileFilter("Images", "png", "jpg", "jpeg", "gif", "webp"),
    ];

    /// <summary>
    /// An attached file: its path on disk, file name and content type.
    /// </summary>
    private sealed record AttachedImage(string Path, string FileName, string ContentType);

    /// <summary>
    /// Accepted attachments in the order they were added; the path is unique within the list and
    /// serves as the render key.
    /// </summary>
    private readonly List<AttachedImage> _images = [];

    /// <summary>
    /// Null hides the warning alert; each attach attempt replaces it, so older refusals are
    /// cleared.
    /// </summary>
    private string? _refusedImages;
    private BugSeverity _severity = BugSeverity.User;
    private string _description = string.Empty;
    private string? _errorMessage;
    /// <summary>
    /// True from the start of SendAsync until its finally block, which resets it on every path.
    /// </summary>
    private bool _sending;

    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    [Inject]
    private IBugReportingService Reports { get; set; } = null!;

    [Inject]
    private IFileOpenService FileOpenService { get; set; } = null!;

    [Inject]
    private IMessageBus MessageBus { get; set; } = null!;

    [Inject]
    private ILogger<ReportIssueDialog> Logger { get; set; } = null!;

    /// <summary>
    /// A description made only of whitespace does not count, so the send button stays disabled.
    /// </summary>
    private bool CanSend => !_sending && !string.IsNullOrWhiteSpace(_description);

    private bool CanAttach => !_sending && _images.Count < MaximumImages;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site so the renderer can diff successive renders;
        // they must not be computed at run time.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderForm);
        builder.CloseComponent();
    }

    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MtSelect<BugSeverity>>(0);
        builder.AddComponentParameter(1, "Label", "Severity");
        builder.AddComponentParameter(2, "Value", _severity);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<BugSeverity>(this, value => { _severity = value; }));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderSeverityItems);
        builder.CloseComponent();

        builder.OpenComponent<MtTextField<string>>(5);
        builder.AddComponentParameter(6, "Label", "What happened?");
        builder.AddComponentParameter(7, "Placeholder", "What you did, what you expected and what happened instead.");
        builder.AddComponentParameter(8, "Lines", 5);
        builder.AddComponentParameter(9, "AutoFocus", true);
        builder.AddComponentParameter(10, "Value", _description);
        builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _description = value; }));
        builder.CloseComponent();

        builder.OpenElement(12, "div");
        builder.OpenComponent<MtButton>(13);
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AttachImagesAsync));
        builder.AddComponentParameter(15, "Class", "report-issue-attach");
        builder.AddComponentParameter(16, "StartIcon", CerberusIcons.AttachImage);
        builder.AddComponentParameter(17, "Variant", Variant.Outlined);
        builder.AddComponentParameter(18, "Disabled", !CanAttach);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Attach Images...")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudText>(20);
        builder.AddComponentParameter(21, "Typo", Typo.caption);
        builder.AddComponentParameter(22, "Class", "mud-text-secondary");
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(0, "Up to ");
            content.AddContent(1, MaximumImages);
            content.AddContent(2, " images of ");
            content.AddContent(3, MaximumMegabytesPerImage);
            content.AddContent(4, " MB each. Your Cerberus version and operating system are sent with the report.");
        }));
        builder.CloseComponent();

        // The image list and the two alerts render only when they have content, so an empty dialog
        // shows just the form and caption.
        if (_images.Count > 0)
        {
            builder.OpenComponent<MudStack>(24);
            builder.AddComponentParameter(25, "Spacing", 1);
            builder.AddAttribute(26, "ChildContent", (RenderFragment)RenderImages);
            builder.CloseComponent();
        }

        if (_refusedImages != null)
        {
            builder.OpenComponent<MudAlert>(27);
            builder.AddComponentParameter(28, "Severity", Severity.Warning);
            builder.AddComponentParameter(29, "Dense", true);
            builder.AddAttribute(30, "ChildContent", (RenderFragment)(content => content.AddContent(0, _refusedImages)));
            builder.CloseComponent();
        }

        if (_errorMessage != null)
        {
            builder.OpenComponent<MudAlert>(31);
            builder.AddComponentParameter(32, "Severity", Severity.Error);
            builder.AddComponentParameter(33, "Dense", true);
            builder.AddAttribute(34, "ChildContent", (RenderFragment)(content => content.AddContent(0, _errorMessage)));
            builder.CloseComponent();
        }
    }

    private void RenderSeverityItems(RenderTreeBuilder builder)
    {
        // Every item shares the same sequence numbers inside the loop, and SetKey lets the diff
        // match items by enum value instead of by position.
        foreach (var severity in Enum.GetValues<BugSeverity>())
        {
            builder.OpenComponent<MtSelectItem<BugSeverity>>(0);
            builder.AddComponentParameter(1, "Value", severity);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, severity)));
            builder.SetKey(severity);
            builder.CloseComponent();
        }
    }

    private void RenderImages(RenderTreeBuilder builder)
    {
        foreach (var image in _images)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex align-center gap-2");
            // Keying by path keeps the remaining rows matched to their own images when one in the
            // middle is removed.
            builder.SetKey(image.Path);

            builder.OpenComponent<MudIcon>(2);
            builder.AddComponentParameter(3, "Icon", CerberusIcons.Image);
            builder.AddComponentParameter(4, "Size", Size.Small);
            builder.AddComponentParameter(5, "Class", "flex-shrink-0");
            builder.CloseComponent();

            builder.OpenComponent<MudText>(6);
            builder.AddComponentParameter(7, "Typo", Typo.body2);
            builder.AddComponentParameter(8, "Class", "report-issue-image text-truncate flex-grow-1");
            builder.AddComponentParameter(9, "title", image.Path);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(content => content.AddContent(0, image.FileName)));
            builder.CloseComponent();

            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "report-issue-remove-image");
            builder.OpenComponent<MtIconButton>(13);
            builder.AddComponentParameter(14, "Icon", CerberusIcons.Close);
            builder.AddComponentParameter(15, "Size", Size.Small);
            builder.AddComponentParameter(16, "Tooltip", "Remove");
            builder.AddComponentParameter(17, "Disabled", _sending);
            // The lambda captures this row's record; because records compare by value and paths
            // are unique, Remove drops exactly this entry. An EventCallback created with this
            // component as receiver re-renders it afterwards.
            builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create(this, () => { _images.Remove(image); }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MtButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(2, "Variant", Variant.Text);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cancel")));
        builder.CloseComponent();

        builder.OpenComponent<MtButton>(4);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SendAsync));
        builder.AddComponentParameter(6, "Class", "report-issue-send");
        builder.AddComponentParameter(7, "Color", Color.Primary);
        builder.AddComponentParameter(8, "Variant", Variant.Filled);
        builder.AddComponentParameter(9, "Disabled", !CanSend);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Send Report")));
        builder.CloseComponent();
    }

    private void Cancel()
    {
        // Cancelling leaves the attachments untouched and sends nothing.
        MudDialog?.Cancel();
    }

    private async Task AttachImagesAsync()
    {
        var files = await FileOpenService.OpenFileAsync("Attach Images", multiple: true, filters: ImageFilters);
        var refused = new List<string>();

        // Where is evaluated lazily, so the duplicate check sees images accepted earlier in this
        // same loop: a path chosen twice is added once. Empty paths are skipped.
        foreach (var path in files.Where(path => !string.IsNullOrEmpty(path) && _images.All(image => image.Path != path)))
        {
            var name = Path.GetFileName(path);

            // The cap is checked per accepted file, so refused files do not use up slots. With two
            // images held and three chosen, the first valid one fills the third slot, then the
            // next triggers this message and the rest are ignored.
            if (_images.Count >= MaximumImages)
            {
                refused.Add($"Only {MaximumImages} images can be attached.");
                break;
            }

            // A null result means the name maps to no supported image type, and the file is
            // refused.
            var contentType = IssueReportImages.ContentTypeFor(name);
            if (contentType is null)
            {
                refused.Add($"{name} is not a PNG, JPEG, GIF or WebP image.");
            }
            else if (new FileInfo(path).Length > MaximumBytesPerImage)
            {
                refused.Add($"{name} is larger than {MaximumMegabytesPerImage} MB.");
            }
            else
            {
                _images.Add(new AttachedImage(path, name, contentType));
            }
        }

        // All refusal messages from this attempt are joined with spaces into one alert; an attempt
        // with no refusals clears it.
        _refusedImages = refused.Count > 0 ? string.Join(" ", refused) : null;
    }

    private async Task SendAsync()
    {
        // The guard repeats the button's disabled state because a click can arrive before a
        // re-render has disabled it.
        if (!CanSend)
        {
            return;
        }

        // Blazor renders at the handler's first await, so the disabled buttons and cleared error
        // show while the report is sent.
        _sending = true;
        _errorMessage = null;

        var attached = new List<BugReportImage>();

        try
        {
            // If opening a later file throws, the streams already opened are in attached, and the
            // finally block disposes them.
            foreach (var image in _images)
            {
                attached.Add(new BugReportImage
                {
                    FileName = image.FileName,
                    ContentType = image.ContentType,
                    Content = File.OpenRead(image.Path),
                });
            }

            // The description sent is the composed text, not the user's raw input.
            var report = new BugReport
            {
                Severity = _severity,
                Description = IssueReportText.Compose(
                    _description,
                    CerberusVersion.Current,
                    System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                    System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString()),
                Images = attached.Count > 0 ? attached : null,
            };

            await Reports.ReportBugAsync(report);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "The issue report could not be sent");
            _errorMessage = "The report could not be sent. Check your connection and try again.";
            // The return still runs the finally block, so the streams are disposed and _sending is
            // reset; the dialog stays open with its attachments for a retry.
            return;
        }
        finally
        {
            // The streams are disposed only after the service call has finished, on success and
            // failure alike.
            foreach (var image in attached)
            {
                await image.Content.DisposeAsync();
            }

            _sending = false;
        }

        // Closing with Ok(true) happens only after a successful send, followed by the confirmation
        // notification.
        MudDialog?.Close(DialogResult.Ok(true));
        await MessageBus.PublishAsync(new AddNotification("Report sent. Thank you.", Severity.Success));
    }
}
