/*
 * Holds the acknowledgement text returned when a needs_planning request succeeds.
 */
namespace Cerberus.Core.Orchestration.Tools;

public sealed record NeedsPlanningReceipt(string Message);
