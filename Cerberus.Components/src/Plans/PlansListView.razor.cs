/*
 * Code-behind for a plan list: it takes plans, running plan ids and repo names from the parent,
 * filters plans by a selected status set, newest first, and reports plan actions through
 * callbacks.
 */
using Cerberus.Components.Theme;
using Cerberus.Core.Plans;
using Microsoft.AspNetCore.Components;

namespace Cerberus.Components.Plans;

public partial class PlansListView
{
    [Parameter]
    public IReadOnlyList<CerberusPlan> Plans { get; set; } = [];

    [Parameter]
    public IReadOnlySet<Guid> RunningPlanIds { get; set; } = new HashSet<Guid>();
    
    /// <summary>
    /// Starts with Draft, Planning and Finalized selected; any plan whose status is outside this
    /// set is dropped from FilteredPlans.
    /// </summary>
    private IReadOnlyCollection<PlanStatus> _selectedStatuses = new HashSet<PlanStatus>
    {
        PlanStatus.Draft,
        PlanStatus.Planning,
        PlanStatus.Finalized
    };
    
    /// <summary>
    /// Re-evaluated on every read, so a later-created Draft plan sorts ahead of an earlier
    /// Finalized one.
    /// </summary>
    private IEnumerable<CerberusPlan> FilteredPlans => Plans
        .Where(p => _selectedStatuses.Contains(p.Status))
        .OrderByDescending(p => p.CreatedAt);

    [Parameter]
    public EventCallback OnCreatePlan { get; set; }

    [Parameter]
    public EventCallback<CerberusPlan> OnEditPlan { get; set; }

    [Parameter]
    public EventCallback<Guid> OnDeletePlan { get; set; }

    [Parameter]
    public EventCallback<CerberusPlan> OnPlanSelected { get; set; }
    
    [Parameter]
    public EventCallback<CerberusPlan> OnGenerateTasks { get; set; }

    [Parameter]
    public IReadOnlyDictionary<Guid, string>? RepoNames { get; set; }

    /// <summary>
    /// Passes the clicked plan unchanged to the parent; an unbound callback makes this a no-op.
    /// </summary>
    private async Task OnPlanClick(CerberusPlan plan)
    {
        await OnPlanSelected.InvokeAsync(plan);
    }
}
