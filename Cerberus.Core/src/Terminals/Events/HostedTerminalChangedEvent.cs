/*
 * Immutable message pairing a terminal's string key with whether it is running.
 */
namespace Cerberus.Core.Terminals.Events;

public sealed record HostedTerminalChangedEvent(string Key, bool IsRunning);
