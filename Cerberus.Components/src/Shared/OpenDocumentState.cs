using System;

namespace Cerberus.Components.Shared;

/// <summary>
/// Tracks the document the Document details panel is currently presenting.
/// Set by whichever document viewer is open, so the shell knows which panel
/// state to show.
/// </summary>
public sealed class OpenDocumentState
{
    private object? _owner;

    public DocumentKind? Kind { get; private set; }

    public event Action? OpenDocumentChanged;

    /// <summary>Marks a document of the given kind as open, taking over the panel.</summary>
    public void Open(object owner, DocumentKind kind)
    {
        // A later Open replaces the owner, so only the newest viewer can close the panel.
        _owner = owner;
        Kind = kind;
        NotifyOpenDocumentChanged();
    }

    /// <summary>
    /// Clears the open document, but only when the caller still owns it — so a viewer
    /// that is being replaced by another cannot clear the document the new one opened.
    /// </summary>
    public void Close(object owner)
    {
        // Reference comparison; a Close from any previous owner is ignored and raises no event.
        if (_owner != owner)
            return;

        _owner = null;
        Kind = null;
        NotifyOpenDocumentChanged();
    }

    private void NotifyOpenDocumentChanged() => OpenDocumentChanged?.Invoke();
}
