using Quarinix.Core.Win;

namespace Quarinix.Core;

/// <summary>
/// Shared machinery for tweaks that are plain value writes. A tweak whose effect cannot be
/// expressed as before/after registry state (power plans, services, timer resolution, launch
/// options) overrides the method that applies to it instead of fighting this base class.
/// </summary>
public abstract class TweakBase : ITweak
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Explanation { get; }
    public abstract Impact Impact { get; }
    public abstract TweakCategory Category { get; }
    public virtual Risk Risk => Risk.Safe;
    public virtual bool RequiresReboot => false;
    public virtual bool RequiresAdmin => true;
    public virtual bool RequiresGame => false;
    /// <summary>
    /// Session-scoped tweaks are reverted when a game closes; the others stay until a full restore.
    /// </summary>
    public virtual bool SessionScoped => false;

    /// <summary>The value writes this tweak makes. Empty means it does not map onto the registry.</summary>
    protected virtual IReadOnlyList<RegWrite> Writes(TweakContext ctx) => Array.Empty<RegWrite>();

    // ----- snapshot identity -----
    // Global tweaks share one snapshot per tweak id. Per-game ones (the GPU preference, the launch
    // options) are keyed by tweak and game so two games in one library never overwrite each other's
    // originals and a revert can only ever put back what Quarinix changed.
    public string SnapshotKey(TweakContext ctx) => RequiresGame && ctx.Game is not null ? $"{Id}--{ctx.Game.Id}" : Id;

    // ----- detection -----
    public virtual Task<TweakState> DetectAsync(TweakContext ctx)
    {
        var writes = Writes(ctx);
        // A tweak with no writes must override this to report anything better than Unknown.
        if (writes.Count == 0) return Task.FromResult(TweakState.Unknown("Cannot be detected automatically"));

        // Compare every value, not just the first. Checking one value means a tweak can report
        // Applied while another value it owns is producing the actual latency.
        var drifted = writes.Where(w => !RegistryHelper.Matches(w)).ToList();
        // Example: 6 writes with 2 drifted reports "Not applied (2/6 values)" and names at most 4
        // of the drifted values.
        return Task.FromResult(drifted.Count == 0
            ? new TweakState(true, "Optimised")
            : new TweakState(false, $"Not applied ({drifted.Count}/{writes.Count} values)",
                string.Join(", ", drifted.Take(4).Select(w => w.Name))));
    }

    // ----- apply / revert -----
    public virtual async Task<TweakResult> ApplyAsync(TweakContext ctx)
    {
        var gate = await GateAsync(ctx);
        if (gate is not null) return gate;

        var writes = Writes(ctx);
        if (writes.Count == 0) return TweakResult.Failed(Id, "Nothing to apply");
        // "Already" applies only while nothing is stored; once a snapshot exists, the values are
        // written again and the result is Applied.
        if (writes.All(RegistryHelper.Matches) && !ctx.Snapshots.Has(SnapshotKey(ctx)))
            return TweakResult.Already(Id, "Already set correctly");

        return await ApplyWritesAsync(ctx, writes);
    }

    protected async Task<TweakResult> ApplyWritesAsync(TweakContext ctx, IReadOnlyList<RegWrite> writes)
    {
        // Store the original values BEFORE touching anything, and fail closed if that cannot be
        // done. A missing snapshot is irrecoverable; a skipped tweak is not.
        try
        {
            // Every original is captured before the first write, so a write that fails midway
            // still leaves a snapshot covering the earlier ones.
            var snaps = writes.Select(w => RegistryHelper.Capture(w.Root, w.Path, w.Name)).ToList();
            // An existing snapshot is never replaced, so a second apply cannot record Quarinix's
            // own values as the originals.
            if (!ctx.Snapshots.Has(SnapshotKey(ctx))) await ctx.Snapshots.SaveAsync(SnapshotKey(ctx), snaps);
        }
        catch (Exception e)
        {
            return TweakResult.Failed(Id, "Could not save the original values, so nothing was changed: " + e.Message);
        }

        try
        {
            foreach (var w in writes) RegistryHelper.Write(w);
            return TweakResult.Ok(Id, $"Applied {writes.Count} setting(s)", RequiresReboot);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException)
        {
            return TweakResult.Blocked(Id, "Windows denied the change — run Quarinix as Administrator");
        }
        catch (Exception e)
        {
            return TweakResult.Failed(Id, e.Message);
        }
    }

    public virtual async Task<TweakResult> RevertAsync(TweakContext ctx)
    {
        var snaps = await ctx.Snapshots.LoadAsync<List<RegSnapshot>>(SnapshotKey(ctx));
        if (snaps is null || snaps.Count == 0) return TweakResult.Nothing(Id, "Nothing to restore — never applied");

        try
        {
            // Restore even values that are no longer in Writes() — we must put back what we found.
            foreach (var s in snaps) RegistryHelper.Restore(s);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException)
        {
            return TweakResult.Blocked(Id, "Could not restore — run Quarinix as Administrator");
        }
        catch (Exception e) { return TweakResult.Failed(Id, e.Message); }

        // Cleared only after every value was restored; a failed revert keeps the snapshot for
        // another attempt.
        ctx.Snapshots.Clear(SnapshotKey(ctx));
        return TweakResult.Reverted(Id, $"Restored {snaps.Count} original value(s)", RequiresReboot);
    }

    /// <summary>Common pre-flight: admin, game presence, confirmation. Null means "go ahead".</summary>
    protected async Task<TweakResult?> GateAsync(TweakContext ctx)
    {
        // Admin comes first, then the game, then confirmation, so the user is never asked about a
        // tweak that would be blocked or skipped anyway.
        if (RequiresAdmin && !Elevation.IsAdmin)
            return TweakResult.Blocked(Id, "Requires Administrator — reopen Quarinix as admin");
        if (RequiresGame && ctx.Game is null) return TweakResult.Skipped(Id, "No game selected");
        if (Risk == Risk.NeedsConfirm && !await ctx.AskAsync(this))
            return TweakResult.Skipped(Id, "Not confirmed by the user");
        return null;
    }
}
