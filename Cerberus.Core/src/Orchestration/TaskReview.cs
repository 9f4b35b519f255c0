using System;
using System.Collections.Generic;

namespace Cerberus.Core.Orchestration;

/// <summary>
/// The result of a review, or of the reason there was not one, written into the task so the plan's file carries it forward.
/// </summary>
public sealed class TaskReview
{
    /// <summary>
    /// Set either by a review or by the reason no review took place. Either way it is stored on the
    /// task, so the plan's file carries it.
    /// </summary>
    public ReviewVerdict Verdict { get; set; }

    public string Summary { get; set; } = string.Empty;

    /// <summary>What is wrong, as the reviewer put it. Empty means nothing.</summary>
    public List<string> Issues { get; set; } = new();

    public string? Model { get; set; }

    /// <summary>What the review cost, or zero when there was no review to cost.</summary>
    public double CostUsd { get; set; }

    /// <summary>
    /// Stored in UTC, so times written by different machines compare correctly.
    /// </summary>
    public DateTime At { get; set; } = DateTime.UtcNow;
}
