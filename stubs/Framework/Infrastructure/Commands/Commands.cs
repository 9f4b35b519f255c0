// Stand-in for outside code (Mythetech.Framework commands): messages the framework's UI shows (snackbar, dialog).
using MudBlazor;

namespace Mythetech.Framework.Infrastructure.Commands;

/// <summary>Shown as a snackbar by the framework's provider component.</summary>
public sealed record AddNotification(string Message, Severity Severity);

/// <summary>Opened through MudBlazor's dialog service by the framework's provider component.</summary>
public sealed record ShowDialog(Type ComponentType, string Title, DialogOptions? Options = null, DialogParameters? Parameters = null);
