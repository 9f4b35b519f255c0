using Cerberus.Core.Runs;

namespace Cerberus.Core.Plans;

/// <summary>
/// What a plan needs to be scaffolded: the work it is about, as the message that
/// created it said. The planning session takes it from here.
/// </summary>
public sealed record PlanSeed(Guid WorkspaceId, string Title, string Prompt)
{
    /// <summary>
    /// The prompt is the instruction with a fixed lead-in prepended, and the title is taken from
    /// the same instruction.
    /// </summary>
    public static PlanSeed FromInstruction(Guid workspaceId, string instruction) =>
        new(
            workspaceId,
            RunNames.FromInstruction(instruction),
            "Start the planning session for this: " + instruction);

    /// <summary>
    /// The seed for a run the doer escalated. The prompt carries what the doer
    /// found on the way, because that is what the person has that the default
    /// brief does not - and splitting a job is too much design to get back out of.
    /// </summary>
    public static PlanSeed FromRun(Guid workspaceId, string instruction, string branch, string findings)
    {
        // Blank or whitespace findings get a shorter note that still names the branch, so the
        // prompt never ends with an empty colon.
        var note = string.IsNullOrWhiteSpace(findings)
            ? $"\n\nAn agent started on it on branch {branch}."
            : $"\n\nAn agent looked into it first on branch {branch} and stopped because it needs planning: {findings}";
        var seed = FromInstruction(workspaceId, instruction);
        // The title and workspace are kept from the default seed, and only the prompt gains the
        // note.
        return seed with { Prompt = seed.Prompt + note };
    }
}
