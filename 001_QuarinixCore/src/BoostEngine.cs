using Quarinix.Core.Games;
using Quarinix.Core.State;
using Quarinix.Core.Tweaks;

namespace Quarinix.Core;

/// <summary>
/// Runs the boost and, just as important, reverts it. The revert side is the whole trust story:
/// every change is snapshotted first and can be put back from any state, including across reboots.
/// </summary>
public sealed class BoostEngine
{
    private readonly ISnapshotStore _snaps;
    private readonly QuarinixConfig _config;

    public BoostEngine(ISnapshotStore? snapshots = null, QuarinixConfig? config = null)
    {
        _snaps = snapshots ?? new SnapshotStore();
        _config = config ?? QuarinixConfig.Load();
    }

    public ISnapshotStore Snapshots => _snaps;
    public QuarinixConfig Config => _config;

    public TweakContext Context(GameInfo? game = null, Func<ITweak, Task<bool>>? confirm = null, Action<string>? log = null)
        => new() { Snapshots = _snaps, Game = game, Confirm = confirm, Log = log };

    public IReadOnlyList<ITweak> AllTweaks() => TweakRegistry.All(_config);

    /// <summary>Reads the live state of every tweak without changing anything.</summary>
    public async Task<List<(ITweak Tweak, TweakState State)>> DetectAsync(GameInfo? game = null)
    {
        var ctx = Context(game);
        var rows = new List<(ITweak, TweakState)>();
        foreach (var t in TweakRegistry.All(_config))
        {
            // A per-game tweak with no game gets a not-applied row, and its own detection is never
            // called.
            if (t.RequiresGame && game is null) { rows.Add((t, new TweakState(false, "No game selected"))); continue; }
            // A detector that throws becomes an Unknown row instead of aborting the whole list.
            try { rows.Add((t, await t.DetectAsync(ctx))); }
            catch (Exception e) { rows.Add((t, TweakState.Unknown(e.Message))); }
        }
        return rows;
    }

    /// <summary>The one-click boost: optional restore point, then every tweak in the profile.</summary>
    public async Task<BoostReport> BoostAsync(
        BoostProfile profile,
        GameInfo? game = null,
        Func<ITweak, Task<bool>>? confirm = null,
        Action<string>? log = null,
        bool createRestorePoint = true)
    {
        string? rpNote = null;
        // Attempted only when no restore point exists yet; otherwise rpNote stays null.
        if (createRestorePoint && !RestorePoint.AlreadyCreated)
        {
            log?.Invoke("Creating a System Restore Point (first run only)…");
            rpNote = await RestorePoint.CreateAsync("Quarinix Boost");
        }

        var ctx = Context(game, confirm, log);
        var results = new List<TweakResult>();
        foreach (var tweak in TweakRegistry.For(profile, _config))
        {
            log?.Invoke($"→ {tweak.Name}");
            // A tweak that throws is recorded as Failed, and the rest of the profile still runs.
            try { results.Add(await tweak.ApplyAsync(ctx)); }
            catch (Exception e) { results.Add(TweakResult.Failed(tweak.Id, e.Message)); }
        }

        // A reboot is flagged only for tweaks that both need one and actually changed something.
        return new BoostReport(profile, game, results, results.Any(r => r.RebootRequired && r.Changed), rpNote);
    }

    /// <summary>Applies a single tweak. Used by the "apply remotely" path and the per-tweak button.</summary>
    public async Task<List<TweakResult>> ApplyOneAsync(string tweakId, GameInfo? game = null, Func<ITweak, Task<bool>>? confirm = null)
    {
        var t = TweakRegistry.ById(tweakId, _config);
        // An unknown id yields a single Failed result rather than an exception.
        if (t is null) return new() { TweakResult.Failed(tweakId, "Unknown tweak") };
        return new List<TweakResult> { await t.ApplyAsync(Context(game, confirm)) };
    }

    /// <summary>Puts everything back — including changes from a previous session that was killed hard.</summary>
    public async Task<List<TweakResult>> RestoreAllAsync(IReadOnlyList<GameInfo>? knownGames = null, Action<string>? log = null, bool sessionOnly = false)
    {
        var results = new List<TweakResult>();
        foreach (var key in _snaps.Ids())
        {
            var parts = key.IndexOf("--", StringComparison.Ordinal);
            // Keys are "tweak--game" and the split is at the first "--", so "a--b--c" gives tweak
            // "a" and game "b--c".
            var tweakId = parts < 0 ? key : key[..parts];
            var gameId = parts < 0 ? null : key[(parts + 2)..];
            var tweak = TweakRegistry.ById(tweakId, _config);
            // The snapshot of a tweak that no longer exists is left in the store.
            if (tweak is null) { log?.Invoke($"Skipping {key} — this tweak no longer exists"); continue; }
            if (sessionOnly && !tweak.SessionScoped) continue;

            // An unlisted game is rebuilt from its id, so SnapshotKey produces the same
            // "tweak--game" key and finds the stored originals.
            var game = gameId is null ? null
                : knownGames?.FirstOrDefault(g => g.Id == gameId) ?? new GameInfo(gameId, gameId, "", GameStore.Manual);

            log?.Invoke($"← {tweak.Name}");
            try { results.Add(await tweak.RevertAsync(Context(game))); }
            catch (Exception e) { results.Add(TweakResult.Failed(tweak.Id, e.Message)); }
        }
        // Callers always get at least one row, even when nothing was stored.
        if (results.Count == 0) results.Add(new TweakResult("restore", TweakStatus.NothingToRevert, "Nothing to restore", false));
        return results;
    }

    /// <summary>
    /// Called when a game session ends. Only the session-scoped tweaks come back — the boost
    /// keeps protecting the game between matches. One-shot actions are not touched.
    /// </summary>
    public Task<List<TweakResult>> EndSessionAsync(Action<string>? log = null)
        => RestoreAllAsync(null, log, sessionOnly: true);

    /// <summary>
    /// Counts every stored snapshot, including those whose tweak no longer exists.
    /// </summary>
    public bool HasActiveTweaks => _snaps.Ids().Count > 0;
}
