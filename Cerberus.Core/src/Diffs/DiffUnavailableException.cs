/*
 * Exception that carries only a message, with no inner exception or extra data.
 */
namespace Cerberus.Core.Diffs;

public sealed class DiffUnavailableException : Exception
{
    public DiffUnavailableException(string message)
        : base(message)
    {
    }
}
