using Quarinix.Core.Games;
using Quarinix.Core.Tweaks;

namespace Quarinix.Core;

/// <summary>The outcome of one boost run, with counts for the summary line.</summary>
public sealed record BoostReport(
    BoostProfile Profile,
    GameInfo? Game,
    List<TweakResult> Results,
    bool RebootRequired,
    string? RestorePointNote)
{
    /// <summary>
    /// Reverted and NothingToRevert fall into none of the three counts, so the counts need not add
    /// up to Results.Count.
    /// </summary>
    public int Applied => Results.Count(r => r.Status == TweakStatus.Applied);
    public int Skipped => Results.Count(r => r.Status is TweakStatus.AlreadyOptimal or TweakStatus.Skipped);
    public int Problems => Results.Count(r => r.Status is TweakStatus.Blocked or TweakStatus.Failed);
}
