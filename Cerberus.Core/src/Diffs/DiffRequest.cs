/*
 * Asks for a repository's diff against a base ref, including working-tree changes unless told
 * otherwise.
 */
namespace Cerberus.Core.Diffs;

public sealed record DiffRequest(
    string RepositoryPath,
    string BaseRef,
    bool IncludeWorkingTree = true);
