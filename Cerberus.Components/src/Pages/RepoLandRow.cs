using Cerberus.Core.Landing;
using Cerberus.Core.Sessions;

namespace Cerberus.Components.Pages;

/// <summary>
/// One repo on the Land shelf: its session entry, display name, landing state, tasks done of
/// total, the ways it can land (empty unless ready) and whether a land is underway.
/// </summary>
public sealed record RepoLandRow(
    SessionRepo Entry,
    string Name,
    RepoLandingState State,
    int Done,
    int Total,
    IReadOnlyList<LandingChoice> Choices,
    bool Busy);
