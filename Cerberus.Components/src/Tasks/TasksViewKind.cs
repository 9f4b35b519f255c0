/*
 * Chooses whether tasks are shown as a board or a table.
 */
namespace Cerberus.Components.Tasks;

public enum TasksViewKind { Board, Table }
