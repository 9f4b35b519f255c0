namespace Cerberus.Core.Tasks;

/// <summary>
/// Who moved a task between columns — person, agent, or Cerberus itself.
///
/// Plan/run status changes do not have one: those move a plan or a run, not a task, and
/// an agent does not reach for them.
/// </summary>
public enum TaskActor
{
    /// <summary>
    /// Changes a user made from the UI.
    /// </summary>
    Person,
    /// <summary>
    /// Changes an agent reached on its own, written through ReconcileAgentStatusAsync.
    /// </summary>
    Agent,

    /// <summary>Startup recovery and other housekeeping. Distinct from both so nothing
    /// downstream can mistake one for the other.</summary>
    Cerberus,
}
