using Quarinix.Core.Games;
using Quarinix.Core.State;

namespace Quarinix.Core;

/// <summary>
/// Everything a tweak needs that is not the tweak itself. Keeping this separate is what lets the
/// same engine run a one-button boost, a single tweak, and a revert without any of them caring.
/// </summary>
public sealed class TweakContext
{
    /// <summary>Required: revert is useless without it, and the compiler should enforce that.</summary>
    public required ISnapshotStore Snapshots { get; init; }

    public GameInfo? Game { get; init; }

    /// <summary>UI hook for tweaks with <see cref="Risk.NeedsConfirm"/>. Null means "say no".</summary>
    public Func<ITweak, Task<bool>>? Confirm { get; init; }

    public Action<string>? Log { get; init; }

    /// <summary>
    /// With no hook the answer is no, so NeedsConfirm tweaks are skipped when nobody can be asked.
    /// </summary>
    public Task<bool> AskAsync(ITweak t) => Confirm?.Invoke(t) ?? Task.FromResult(false);
}
