using Cerberus.Core.ModelRoles;
using Cerberus.Core.ModelRoles.Events;
using Mythetech.Agents.Models;
using Mythetech.Agents.Protocols.ClaudeCode;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using Mythetech.Framework.Infrastructure.Settings.Events;

namespace Cerberus.Core.Agents.Services;

/// <summary>
/// Keeps whether the configured chain can produce an Agent ready. Guidance travels on the exception.
/// </summary>
sealed internal class AgentReadiness : IAgentReadiness,
    IConsumer<SettingsModelChanged<AgentSettings>>,
    IConsumer<SettingsModelChanged<ProviderSettings>>,
    IConsumer<ApiKeysChangedEvent>
{
    /// <summary>
    /// Prefix of the refusal when more than one model was skipped; each skipped model's reason is
    /// appended after it.
    /// </summary>
    const string NothingCanRun = "No agent model can run.";

    readonly IAgentModelResolver _resolver;
    readonly ISettingsProvider _settingsProvider;
    readonly IClaudeCliState _claudeCli;
    volatile Checked? _last;
    /// <summary>
    /// Set while this class drives a CLI status check, so the StatusChanged event it causes does
    /// not start a second resolution.
    /// </summary>
    volatile bool _refreshingClaudeCli;

    public AgentReadiness(IAgentModelResolver resolver, ISettingsProvider settingsProvider, IClaudeCliState claudeCli)
    {
        _resolver = resolver;
        _settingsProvider = settingsProvider;
        _claudeCli = claudeCli;
        _claudeCli.StatusChanged += OnClaudeCliStatusChangedAsync;
    }

    /// <summary>
    /// Null until the first check finishes; after that, true only when the last resolution produced
    /// a model.
    /// </summary>
    public bool? CanRun => _last is null ? null : _last.Resolution.Model is not null;

    public event Func<Task>? ReadinessChanged;

    public async Task<AgentModelResolution> CheckAsync(CancellationToken ct = default)
    {
        var chain = Chain();
        var cliPath = CliPath();
        var resolution = await _resolver.ResolveAsync(chain, ct);

        // The CLI check runs after resolution, so the model that wins decides whether CLI status
        // needs refreshing.
        await RefreshClaudeCliAsync(resolution, ct);

        // The key is built from the settings read before resolving. A settings change during the
        // await then leaves a key that no longer matches, and the next ResolveAsync checks again.
        _last = new Checked(KeyFor(chain, cliPath), resolution);
        await NotifyReadinessChangedAsync();

        return resolution;
    }

    public async Task<AgentModelChoice> ResolveAsync(CancellationToken ct = default)
    {
        // A cached result is reused only when it has a model and the CLI path and chain text still
        // match. A failed result always triggers a fresh check.
        var resolution = _last is { Resolution.Model: not null } last && last.Key == KeyFor(Chain(), CliPath())
            ? last.Resolution
            : await CheckAsync(ct);

        return resolution.Model is { } model
            ? new AgentModelChoice(model, resolution.Skipped)
            : throw new InvalidOperationException(Refusal(resolution.Skipped));
    }

    public async Task EnsureCanRunAsync(CancellationToken ct = default) => await ResolveAsync(ct);

    async Task OnClaudeCliStatusChangedAsync()
    {
        if (_refreshingClaudeCli)
            return;

        // A status refresh must not change the model that can run. The hook owns startup; a
        // signed-in change updates this result without a second concurrent resolution.
        if (_last is { Resolution: { } resolution } && ClaudeCodeCanRun(resolution) is { } canRun && _claudeCli.Status?.Ready != canRun)
            await CheckAsync();
    }

    public async Task Consume(SettingsModelChanged<AgentSettings> message)
    {
        // Only a change to the chain or CLI path invalidates the result. Other agent settings
        // edits keep the cached resolution.
        if (_last is not null && _last.Key != KeyFor(Chain(), CliPath()))
            await CheckAsync();
    }

    public async Task Consume(SettingsModelChanged<ProviderSettings> message)
    {
        if (_last is not null)
            await CheckAsync();
    }

    public async Task Consume(ApiKeysChangedEvent message)
    {
        if (_last is not null)
            await CheckAsync();
    }

    AgentModelChain Chain() => _settingsProvider.GetSettings<AgentSettings>()?.GetAgentChain()
        ?? AgentModelChain.Of(AgentModels.ClaudeCode.Default);

    string? CliPath() => _settingsProvider.GetSettings<ProviderSettings>()?.CliPathOverride is var path && !string.IsNullOrWhiteSpace(path) ? path : null;

    /// <summary>
    /// The newline keeps the path apart from the chain text. A null path turns into an empty
    /// prefix.
    /// </summary>
    static string KeyFor(AgentModelChain chain, string? cliPath) => cliPath + "\n" + ModelChainText.Format(chain.Models);

    async Task RefreshClaudeCliAsync(AgentModelResolution resolution, CancellationToken ct)
    {
        if (ClaudeCodeCanRun(resolution) is { } canRun && _claudeCli.Status?.Ready != canRun)
        {
            _refreshingClaudeCli = true;
            try
            {
                await _claudeCli.CheckAsync(ct);
            }
            finally
            {
                _refreshingClaudeCli = false;
            }
        }
    }

    /// <summary>
    /// Claude Code is skipped once the CLI status proves it cannot run; absent that fact, the
    /// winning row decides the answer. Null means nothing the refresh could change.
    /// </summary>
    static bool? ClaudeCodeCanRun(AgentModelResolution resolution)
    {
        if (resolution.Skipped.Any(skip => skip.Model.Provider == AgentModelProvider.ClaudeCode))
            return false;

        return resolution.Model?.Provider == AgentModelProvider.ClaudeCode ? true : null;
    }

    /// <summary>
    /// With one skip, its reason is the whole message. With none or several, the reasons follow the
    /// shared prefix.
    /// </summary>
    string Refusal(IReadOnlyList<AgentModelAttempt> skipped) => skipped.Count == 1
        ? Reason(skipped[0])
        : NothingCanRun + string.Concat(skipped.Select(skip => " " + AgentModelText.WithProvider(skip.Model) + ": " + Reason(skip)));

    /// <summary>
    /// The CLI's own guidance replaces the resolver's message only while the CLI status is known
    /// and not ready.
    /// </summary>
    string Reason(AgentModelAttempt skip) =>
        skip.Model.Provider == AgentModelProvider.ClaudeCode && _claudeCli.Status is { Ready: false } status
            ? ClaudeCliGuidance.For(status)
            : skip.Message;

    async Task NotifyReadinessChangedAsync()
    {
        if (ReadinessChanged is null)
            return;

        // Subscribers are awaited one at a time in subscription order. An exception stops the rest
        // and reaches the caller.
        foreach (var subscriber in ReadinessChanged.GetInvocationList().Cast<Func<Task>>())
        {
            await subscriber();
        }
    }

    /// <summary>A resolution is only valid while settings still make it: the cli and the chain.</summary>
    sealed record Checked(string Key, AgentModelResolution Resolution);
}
