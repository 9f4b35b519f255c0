/*
 * Counts of open tasks per status, with derived pending and overall totals.
 */
namespace Cerberus.Core.Dashboard;
public sealed record OpenTasks(int InReview, int InProgress, int Blocked, int PendingReady, int PendingWaiting)
{
public int Pending => PendingReady + PendingWaiting;
public int Total => InReview + InProgress + Blocked + Pending;
}
