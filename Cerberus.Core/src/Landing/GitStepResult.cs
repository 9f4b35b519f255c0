/*
 * Outcome of one git step: success with no error, or failure carrying a message.
 */
namespace Cerberus.Core.Landing;

public sealed record GitStepResult(bool Succeeded, string? Error)
{
    public static GitStepResult Ok { get; } = new(true, null);

    public static GitStepResult Fail(string error) => new(false, error);
}
