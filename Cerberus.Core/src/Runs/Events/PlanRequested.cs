using Cerberus.Core.Plans;

namespace Cerberus.Core.Runs.Events;

/// <summary>Asks for a plan to be made from the seed.</summary>
public sealed record PlanRequested(PlanSeed Seed);
