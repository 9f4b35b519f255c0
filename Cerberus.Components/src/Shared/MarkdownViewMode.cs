/*
 * Chooses between showing markdown rendered or as source text.
 */
namespace Cerberus.Components.Shared;

public enum MarkdownViewMode { Rendered, Source }
