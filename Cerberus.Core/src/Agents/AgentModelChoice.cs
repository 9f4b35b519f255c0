using Mythetech.Agents.Models;

namespace Cerberus.Core.Agents;

/// <summary>The model an agent used and the chain entries it walked past.</summary>
/// <remarks>
/// <see cref="Skipped"/> is surfaced rather than logged and dropped because falling back is only
/// acceptable when it is visible: a skip to a weaker model caused by a wrong environment variable
/// must read as a setup problem, not as the agent behaving mysteriously.
/// </remarks>
public sealed record AgentModelChoice(AgentModel Model, IReadOnlyList<AgentModelAttempt> Skipped);
