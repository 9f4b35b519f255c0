/*
 * Folder-to-repository helpers: resolving and initialising a repository report failure through
 * Result, alongside default-branch lookup and naming a repository from its path.
 */
using Cerberus.Core.Common;

namespace Cerberus.Core.Projects;

public interface IProjectService
{
    Task<Result<string>> ResolveRepositoryAsync(string folderPath, CancellationToken ct = default);
    Task<Result> InitRepositoryAsync(string folderPath, CancellationToken ct = default);
    Task<string?> GetDefaultBranchAsync(string repoPath, CancellationToken ct = default);
    string DetectRepositoryName(string repoPath);
}
