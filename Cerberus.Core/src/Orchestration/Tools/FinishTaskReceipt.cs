/*
 * Carries the acknowledgement text the finish_task handler returns on success.
 */
namespace Cerberus.Core.Orchestration.Tools;

public sealed record FinishTaskReceipt(string Message);
