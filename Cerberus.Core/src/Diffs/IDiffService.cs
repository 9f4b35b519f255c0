/*
 * Computes a diff's file summary, then one file's patch from that summary.
 */
namespace Cerberus.Core.Diffs;

public interface IDiffService
{
    Task<DiffSummary> GetSummaryAsync(DiffRequest request, CancellationToken ct = default);

    Task<FilePatch> GetFilePatchAsync(DiffSummary summary, DiffFile file, CancellationToken ct = default);
}
