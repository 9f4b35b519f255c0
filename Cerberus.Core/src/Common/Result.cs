/*
 * Reports whether an operation succeeded; failures carry a message and an ErrorKind, and Result<T>
 * adds a Value.
 */
namespace Cerberus.Core.Common;

public class Result
{
    public bool IsSuccess { get; init; }
    /// <summary>
    /// Derived rather than stored, so it can never disagree with IsSuccess.
    /// </summary>
    public bool IsFailure => !IsSuccess;
    public string? ErrorMessage { get; init; }
    public ErrorKind? ErrorKind { get; init; }

    public static Result Ok() => new() { IsSuccess = true };

    public static Result Fail(string message, ErrorKind kind) =>
        new() { IsSuccess = false, ErrorMessage = message, ErrorKind = kind };
}

public class Result<T> : Result
{
    public T? Value { get; init; }

    public static Result<T> Ok(T value) => new() { IsSuccess = true, Value = value };

    /// <summary>
    /// Hides the base Fail so typed callers get a Result&lt;T&gt; back, with Value left at its
    /// default.
    /// </summary>
    public static new Result<T> Fail(string message, ErrorKind kind) => new()
    {
        IsSuccess = false,
        ErrorMessage = message,
        ErrorKind = kind
    };
}
