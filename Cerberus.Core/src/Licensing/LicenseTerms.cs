using Cerberus.Core.Settings;

namespace Cerberus.Core.Licensing;

/// <summary>
/// The terms a licence key rests on, as text.
/// </summary>
public static class LicenseTerms
{
    /// <summary>
    /// What the recorded acceptance covers. Changing a clause changes the terms, and the
    /// acceptance with them.
    /// </summary>
    public const string Use =
        "Cerberus is free for non-commercial use: learning, personal projects, and open source work you are not paid for. Commercial use requires a Commercial license.";

    /// <summary>
    /// What each license sends as diagnostics.
    /// </summary>
    public const string Diagnostics =
        "The Community license sends usage diagnostics (logs and agent turn timings), crash reports and error reports to Contoso. This cannot be turned off. A Commercial license sends none unless you turn them on.";

    /// <inheritdoc cref="Diagnostics"/>
    public const string NeverSent = "Prompts and responses are never sent.";

    /// <summary>
    /// The sentence on the Community license's agent limit.
    /// </summary>
    public static string AgentLimit { get; } =
        "The Community license runs 3 agents at a time. A Commercial license has no such limit.";

    /// <summary>
    /// True until someone has been shown the terms. A stored version below the current one
    /// counts, so changing the wording is not covered by an older acceptance.
    /// </summary>
    public static bool NeedsAcceptance(LicenseSettings settings) =>
        settings is null || settings.AcceptedTermsVersion < CurrentVersion;

    /// <summary>
    /// The version of the terms above. Raising it asks everyone to accept again.
    /// </summary>
    public const int CurrentVersion = 2;
}
