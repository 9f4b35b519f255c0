/*
 * Names the two document kinds: a plan or a task.
 */
namespace Cerberus.Components.Shared;

public enum DocumentKind { Plan, Task }
