using System.Threading;
using Cerberus.Core.Plans;

namespace Cerberus.Components.Plans;

/// <summary>
/// The one seed an entry point is currently offering the plans surface. The seed waits
/// here until the surface takes it, which clears it: one seed, one draft.
/// </summary>
public sealed class PlanSeedState
{
    /// <summary>
    /// Offer writes plainly; Take swaps atomically, so of two concurrent takers only one gets the
    /// seed.
    /// </summary>
    private PlanSeed? _seed;

    /// <summary>Offer a seed to the next drafting field that opens.</summary>
    public void Offer(PlanSeed seed) => _seed = seed;

    /// <summary>
    /// Take the offered seed, clearing it. Returns null when nothing is offered.
    /// </summary>
    public PlanSeed? Take() => Interlocked.Exchange(ref _seed, null);
}
