namespace Cerberus.Core.ModelRoles;

/// <summary>One provider, as the preferences page and the chat picker see it</summary>
public sealed record ProviderStatus(ProviderKind Provider, ProviderState State, string Detail)
{
    /// <summary>
    /// Only the two kinds whose enum names read badly get spelled out; others show their enum name.
    /// </summary>
    public string Name => Provider switch
    {
        ProviderKind.ClaudeCode => "Claude Code",
        ProviderKind.Local => "Local models",
        _ => Provider.ToString()
    };
}
