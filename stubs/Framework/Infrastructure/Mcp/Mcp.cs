// Stand-in for outside code (Mythetech.Framework MCP): tool attributes, results and the tool contract.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Mythetech.Framework.Infrastructure.Mcp;

/// <summary>Marks a bus request that a generated MCP tool forwards; <see cref="ResponseType"/> is its reply.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ToolRequestAttribute : Attribute
{
    public string Name { get; set; } = "";
    public Type? ResponseType { get; set; }
}

/// <summary>A tool's answer: a value, or an error code with a message.</summary>
public sealed record ToolResult<T>
{
    public bool IsSuccess { get; private init; }
    public T? Value { get; private init; }
    public string? ErrorCode { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static ToolResult<T> Success(T value) => new() { IsSuccess = true, Value = value };
    public static ToolResult<T> Failure(string code, string? message) => new() { ErrorCode = code, ErrorMessage = message };
}

/// <summary>A tool served over MCP; the class carries <see cref="McpToolAttribute"/>, the input's properties <see cref="McpToolInputAttribute"/>.</summary>
public interface IMcpTool<TInput>
{
    Task<McpToolResult> ExecuteAsync(TInput input, CancellationToken cancellationToken = default);
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class McpToolAttribute : Attribute
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class McpToolInputAttribute : Attribute
{
    public string Description { get; set; } = "";
    public bool Required { get; set; }
}

/// <summary>What a tool call returns to the client: JSON text, flagged when it is an error.</summary>
public sealed record McpToolResult(string Text, bool IsError)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public static McpToolResult FromToolResult<T>(ToolResult<T> result) => result.IsSuccess
        ? new(JsonSerializer.Serialize(result.Value, Json), false)
        : Error(result.ErrorCode ?? "error", result.ErrorMessage);

    public static McpToolResult Error(string code, string? message) =>
        new(JsonSerializer.Serialize(new { error = code, message }, Json), true);
}
