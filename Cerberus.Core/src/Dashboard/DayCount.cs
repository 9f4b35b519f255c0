/*
 * Holds an immutable pairing of one calendar day with an integer count.
 */
namespace Cerberus.Core.Dashboard;

public sealed record DayCount(DateOnly Day, int Count);
