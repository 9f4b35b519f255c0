/*
 * Shows a task's status-change history as entries that give local time, a from/to description, the
 * actor and an optional reason. Each time parameters are set, the history for TaskId is fetched
 * from the task service and sorted by Sequence. A TaskUpdatedEvent for the same task reloads the
 * list and re-renders on the component's dispatcher. Describe, Who and Label turn each change into
 * display text.
 */
using Cerberus.Core.Tasks;
using Cerberus.Core.Tasks.Events;
using Mythetech.Framework.Infrastructure.MessageBus;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Components.Tasks;

/// <summary>
/// Status-change timeline for one task. Loads the change log, newest first,
/// and stays live off TaskUpdatedEvent.
/// </summary>
public class TaskHistoryList : ComponentConsumer<TaskUpdatedEvent>
{
    /// <summary>
    /// Added as an empty attribute to every element so the component's scoped styles match it.
    /// </summary>
    private const string CssScope = "b-zjz5oqipmy";

    [Inject] private ITaskService TaskService { get; set; } = default!;

    [Parameter] public Guid TaskId { get; set; }

    /// <summary>
    /// Starts empty, so a render before the first load finishes shows an empty container.
    /// </summary>
    private IReadOnlyList<TaskStatusChange> _changes = Array.Empty<TaskStatusChange>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "task-history");
        builder.AddAttribute(2, CssScope);
        // Sequence numbers repeat each iteration and no key is set, so the diff matches entries by
        // position.
        foreach (var change in _changes)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "task-history-entry");
            builder.AddAttribute(5, CssScope);

            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "task-history-when");
            builder.AddAttribute(8, CssScope);
            // The "g" format gives a culture-dependent short date and short time.
            builder.AddContent(9, change.At.ToLocalTime().ToString("g"));
            builder.CloseElement();
            builder.AddMarkupContent(10, "\r\n            ");

            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "task-history-what");
            builder.AddAttribute(13, CssScope);
            builder.AddContent(14, Describe(change));
            builder.CloseElement();
            builder.AddMarkupContent(15, "\r\n            ");

            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "task-history-who");
            builder.AddAttribute(18, CssScope);
            builder.AddContent(19, Who(change));
            builder.CloseElement();

            // The reason span is left out entirely when Reason is null or empty.
            if (!string.IsNullOrEmpty(change.Reason))
            {
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "task-history-why");
                builder.AddAttribute(22, CssScope);
                builder.AddContent(23, change.Reason);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override Task OnParametersSetAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        var changes = await TaskService.GetHistoryAsync(TaskId);
        // Sorting uses Sequence, not At, so changes with equal timestamps still keep a fixed
        // order.
        _changes = changes.OrderByDescending(c => c.Sequence).ToList();
    }

    protected override Task Consume(TaskUpdatedEvent message, CancellationToken cancellationToken)
    {
        if (message.TaskId != TaskId) return Task.CompletedTask;
        // The reload runs through InvokeAsync because events may arrive off the renderer's
        // context. StateHasChanged is needed because this is not a lifecycle method.
        return InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// A null From marks creation: To = InProgress gives "Created as In Progress", and InProgress
    /// then InReview gives "In Progress to In Review".
    /// </summary>
    private static string Describe(TaskStatusChange change)
        => change.From is { } from
            ? $"{Label(from)} to {Label(change.To)}"
            : $"Created as {Label(change.To)}";

    private static string Who(TaskStatusChange change) => change.Actor switch
    {
        TaskActor.Person => "You",
        TaskActor.Agent => change.AgentName ?? "An agent",
        _ => "Cerberus",
    };

    /// <summary>
    /// Any other status shows its enum name unchanged.
    /// </summary>
    private static string Label(TaskStatus status) => status switch
    {
        TaskStatus.InProgress => "In Progress",
        TaskStatus.InReview => "In Review",
        _ => status.ToString(),
    };
}
