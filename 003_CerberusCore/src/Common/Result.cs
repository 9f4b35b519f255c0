namespace Cerberus.Core.Common;

/// <summary>
/// Why an operation failed. Handlers map each kind to a status code, so classifying a failure
/// must never require matching on message text.
/// </summary>
public enum ErrorKind
{
    /// <summary>The named entity does not exist.</summary>
    NotFound,

    /// <summary>The request itself is malformed or an argument reference does not resolve.</summary>
    Invalid,

    /// <summary>The request conflicts with current state (a lock held, a name taken).</summary>
    Conflict,

    /// <summary>The current license tier does not permit this operation.</summary>
    Unlicensed
}

/// <summary>
/// Success or failure without a thrown exception. A failure always carries a message and a kind; a
/// success has neither, so check IsSuccess before reading them.
/// </summary>
public class Result
{
    public bool IsSuccess { get; init; }
    public bool IsFailure => !IsSuccess;
    public string? ErrorMessage { get; init; }
    public ErrorKind? ErrorKind { get; init; }

    public static Result Ok() => new() { IsSuccess = true };

    public static Result Fail(string message, ErrorKind kind) =>
        new() { IsSuccess = false, ErrorMessage = message, ErrorKind = kind };
}

public class Result<T> : Result
{
    /// <summary>
    /// Default on failure, and may also be null on success when T allows null.
    /// </summary>
    public T? Value { get; init; }

    public static Result<T> Ok(T value) => new() { IsSuccess = true, Value = value };

    /// <summary>
    /// Hides the base Fail so a typed caller gets Result&lt;T&gt; back rather than the untyped
    /// Result.
    /// </summary>
    public static new Result<T> Fail(string message, ErrorKind kind) => new()
    {
        IsSuccess = false,
        ErrorMessage = message,
        ErrorKind = kind
    };
}
