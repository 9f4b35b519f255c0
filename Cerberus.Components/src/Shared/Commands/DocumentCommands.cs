namespace Cerberus.Components.Shared.Commands;

/// <summary>Saves the open markdown document (File › Save).</summary>
public sealed record SaveDocument;

/// <summary>Reloads the open markdown document from disk (File › Reload from Disk).</summary>
public sealed record ReloadDocument;

/// <summary>Flips the open markdown document between rendered and source (View › Rendered Markdown).</summary>
public sealed record ToggleMarkdownView;
