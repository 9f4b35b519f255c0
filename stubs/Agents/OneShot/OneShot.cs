// Stand-in for outside code (Mythetech.Agents one-shot): one prompt run through a model chain, with fallback and guardrails.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using Mythetech.Agents.ChatClients;
using Mythetech.Agents.Models;
using Mythetech.Agents.Protocols.ClaudeCode;

namespace Mythetech.Agents.OneShot;

/// <summary>What the model may do in the working directory while it answers.</summary>
public enum AgentToolAccess { None, ReadOnly, Full }

public sealed record AgentOneShotRequest(string Prompt, string? SystemPrompt = null, string? WorkingDirectory = null,
    AgentToolAccess ToolAccess = AgentToolAccess.None, TimeSpan? Timeout = null)
{
    public AgentEffort? Effort { get; init; }
}

/// <summary>A request whose answer is JSON of type <typeparamref name="T"/>, accepted only when every guardrail passes.</summary>
public sealed record AgentOneShotRequest<T>(AgentOneShotRequest Request, IReadOnlyList<IGuardrail<T>> Guardrails);

public sealed record AgentOneShotResult<T>(T Value, AgentModel Model, TimeSpan Duration, double CostUsd);

/// <param name="Attempts">The models that failed before the one that answered.</param>
public sealed record AgentChainResult<T>(AgentOneShotResult<T> Result, double TotalCostUsd, IReadOnlyList<AgentModelAttempt> Attempts);

public sealed class AgentChainExhaustedException(IReadOnlyList<AgentModelAttempt> attempts, double totalCostUsd)
    : Exception(attempts.Count == 0 ? "The model chain is empty." : "No model in the chain answered: "
        + string.Join("; ", attempts.Select(a => a.Model.DisplayName + ": " + a.Message)))
{
    public IReadOnlyList<AgentModelAttempt> Attempts { get; } = attempts;
    public double TotalCostUsd { get; } = totalCostUsd;
}

public interface IGuardrail<T>
{
    /// <summary>Null when the value passes, else why it does not.</summary>
    string? Check(T value);
}

public static class Guardrail
{
    public static IGuardrail<T> Require<T>(Func<T, bool> check, string message) => new Requirement<T>(check, message);

    private sealed record Requirement<T>(Func<T, bool> Predicate, string Message) : IGuardrail<T>
    {
        public string? Check(T value) => Predicate(value) ? null : Message;
    }
}

public interface IAgentOneShot
{
    Task<AgentChainResult<string>> RunAsync(AgentModelChain chain, AgentOneShotRequest request, CancellationToken cancellationToken = default);
    Task<AgentChainResult<T>> RunAsync<T>(AgentModelChain chain, AgentOneShotRequest<T> request, CancellationToken cancellationToken = default);
}

internal sealed class AgentOneShot(AgentModelResolver resolver, IAgentProviderConfiguration configuration, LocalChatClient local) : IAgentOneShot
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);

    public Task<AgentChainResult<string>> RunAsync(AgentModelChain chain, AgentOneShotRequest request, CancellationToken cancellationToken = default) =>
        RunAsync(chain, new AgentOneShotRequest<string>(request, []), cancellationToken);

    public async Task<AgentChainResult<T>> RunAsync<T>(AgentModelChain chain, AgentOneShotRequest<T> request, CancellationToken cancellationToken = default)
    {
        var attempts = new List<AgentModelAttempt>();
        var total = 0.0;
        var schema = typeof(T) == typeof(string) ? null : JsonSerializerOptions.Web.GetJsonSchemaAsNode(typeof(T));
        foreach (var model in chain.Models)
        {
            var clock = Stopwatch.StartNew();
            try
            {
                if (await resolver.WhyNotAsync(model, cancellationToken) is { } why)
                {
                    attempts.Add(new AgentModelAttempt(model, why));
                    continue;
                }
                var (text, structured, cost) = await AskAsync(model, request.Request, schema, cancellationToken);
                total += cost;
                var value = Read<T>(text, structured);
                if (request.Guardrails.Select(g => g.Check(value)).FirstOrDefault(m => m is not null) is { } refusal)
                {
                    attempts.Add(new AgentModelAttempt(model, refusal));
                    continue;
                }
                return new AgentChainResult<T>(new AgentOneShotResult<T>(value, model, clock.Elapsed, cost), total, attempts);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                attempts.Add(new AgentModelAttempt(model, ex.Message));
            }
        }
        throw new AgentChainExhaustedException(attempts, total);
    }

    private static T Read<T>(string text, JsonNode? structured)
    {
        if (typeof(T) == typeof(string))
            return (T)(object)text.Trim();
        var json = structured?.ToJsonString() ?? text.Trim();
        if (json.StartsWith("```"))
            json = json[(json.IndexOf('\n') + 1)..json.LastIndexOf("```", StringComparison.Ordinal)];
        try
        {
            return JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web) ?? throw new JsonException("The answer was null.");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"The answer was not the JSON asked for: {ex.Message}");
        }
    }

    private async Task<(string Text, JsonNode? Structured, double Cost)> AskAsync(AgentModel model, AgentOneShotRequest request,
        JsonNode? schema, CancellationToken ct)
    {
        var timeout = request.Timeout ?? DefaultTimeout;
        switch (model.Provider)
        {
            case AgentModelProvider.ClaudeCode:
                return await AskClaudeAsync(model, request, schema, timeout, ct);
            case AgentModelProvider.Local:
                using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    limit.CancelAfter(timeout);
                    var messages = new List<(string, string)>();
                    if (request.SystemPrompt is { Length: > 0 } system) messages.Add(("system", system));
                    messages.Add(("user", request.Prompt));
                    var endpoint = await configuration.GetLocalEndpointAsync(ct);
                    return (await local.CompleteAsync(endpoint, model.Id, messages, schema, limit.Token), null, 0);
                }
            default:
                throw new NotSupportedException($"This build makes no calls to the {model.Provider} API.");
        }
    }

    /// <summary>
    /// <c>claude -p --output-format json</c> with the prompt on stdin, in the request's working directory. The CLI
    /// answers one JSON object: <c>{"result": text, "structured_output": object|null, "total_cost_usd": n, "is_error": bool}</c>.
    /// </summary>
    private async Task<(string, JsonNode?, double)> AskClaudeAsync(AgentModel model, AgentOneShotRequest request, JsonNode? schema,
        TimeSpan timeout, CancellationToken ct)
    {
        var path = await ClaudeCli.FindAsync(await configuration.GetClaudeCliPathAsync(ct), ct)
                   ?? throw new InvalidOperationException("Claude Code was not found.");
        var args = new List<string> { "-p", "--output-format", "json", "--tool-access", request.ToolAccess switch
        {
            AgentToolAccess.ReadOnly => "read-only", AgentToolAccess.Full => "full", _ => "none",
        } };
        if (model.Id != AgentModels.ClaudeCode.Default.Id) args.AddRange(["--model", model.Id]);
        if (request.Effort is { } effort && model.EffortLevels is not { Count: 0 }) args.AddRange(["--effort", effort.ToString().ToLowerInvariant()]);
        if (request.SystemPrompt is { Length: > 0 } system) args.AddRange(["--system-prompt", system]);
        if (schema is not null) args.AddRange(["--json-schema", schema.ToJsonString()]);

        var run = await ClaudeCli.RunAsync(path, args, request.Prompt, request.WorkingDirectory, timeout, ct);
        JsonNode? answer = null;
        try { answer = JsonNode.Parse(run.Output); } catch (JsonException) { }
        if (run.ExitCode != 0 || answer is null || answer["is_error"]?.GetValue<bool>() == true)
        {
            var why = answer?["result"]?.GetValue<string>() ?? (run.Error.Trim().Length > 0 ? run.Error.Trim() : run.Output.Trim());
            throw new InvalidOperationException($"Claude Code failed (exit {run.ExitCode}): {why}");
        }
        return (answer["result"]?.GetValue<string>() ?? "", answer["structured_output"], answer["total_cost_usd"]?.GetValue<double>() ?? 0);
    }
}
