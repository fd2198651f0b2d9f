using Quarinix.Core.Games;
using Quarinix.Core.Tweaks;
using Quarinix.Core.Win;

namespace Quarinix.Core;

/// <summary>
/// Watches for a known game launching and boosts automatically — the pitch of the product:
/// launch the game, Quarinix works, you play.
/// </summary>
public sealed class GameWatchdog : IDisposable
{
    private readonly BoostEngine _engine;
    private readonly TimeSpan _interval;
    private readonly BoostProfile _profile;
    private CancellationTokenSource? _cts;
    private IReadOnlyList<GameInfo> _games;
    private GameInfo? _running;

    public GameWatchdog(BoostEngine engine, IReadOnlyList<GameInfo> games, BoostProfile profile = BoostProfile.Balanced, TimeSpan? interval = null)
    {
        _engine = engine;
        _games = games;
        _profile = profile;
        // A game is noticed within about one interval of starting, which is 3 seconds by default.
        _interval = interval ?? TimeSpan.FromSeconds(3);
    }

    public event Action<GameInfo>? GameStarted;
    public event Action<GameInfo>? GameStopped;
    public event Action<string>? Log;

    public GameInfo? CurrentGame => _running;
    /// <summary>
    /// Stop nulls the source, so IsRunning turns false at once and Start can begin a fresh loop.
    /// </summary>
    public bool IsRunning => _cts is { IsCancellationRequested: false };

    public void UpdateGames(IReadOnlyList<GameInfo> games) => _games = games;

    public void Start()
    {
        if (IsRunning) return;
        _cts = new CancellationTokenSource();
        // Fire-and-forget: the loop catches its own per-tick errors and logs them.
        _ = LoopAsync(_cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        Log?.Invoke($"Watching {_games.Count} game(s) — a boost is applied as soon as one starts");
        while (!ct.IsCancellationRequested)
        {
            try { await Tick(ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { Log?.Invoke($"watchdog: {e.Message}"); }
            try { await Task.Delay(_interval, ct); }
            catch (OperationCanceledException) { break; }
        }
        // Stopping while a game is running still hands back its session-only tweaks, and forgets
        // the game, so a later Start boosts it again if it is still running.
        if (_running is { } ended) { _running = null; await EndSession(ended); }
    }

    private async Task Tick(CancellationToken ct)
    {
        if (_running is not null)
        {
            // A game is in session. Watch for it to close so the SESSION-ONLY tweaks can come
            // back. The boost itself stays — it protects the game for the whole time it is used.
            if (!ProcessHelper.IsRunning(_running.ExeName))
            {
                var closed = _running;
                // Cleared before the await so a failing EndSession cannot fire a second time for
                // the same game.
                _running = null;
                await EndSession(closed);
            }
            return;
        }

        // Only one game is tracked at a time; when several are running, the first in list order
        // wins.
        var newlyStarted = _games.FirstOrDefault(g => g.Exists && ProcessHelper.IsRunning(g.ExeName));
        if (newlyStarted is null) return;

        // Set before boosting so a failed or throwing boost is not retried every tick, and the
        // exit branch takes over.
        _running = newlyStarted;
        GameStarted?.Invoke(newlyStarted);
        Log?.Invoke($"{newlyStarted.Name} started — boosting…");

        // Silent on confirmation: the watchdog must never pop a dialog while a game owns the
        // screen — that is exactly the kind of prompt that gets someone's trust taken away.
        var report = await _engine.BoostAsync(
            _profile, newlyStarted,
            confirm: _ => Task.FromResult(false),
            log: m => Log?.Invoke(m),
            createRestorePoint: false);

        Log?.Invoke($"Boost complete: {report.Applied} applied" + (report.Problems > 0 ? $" · {report.Problems} problem(s)" : ""));
        // The next ticks go through the process-exit branch above and revert the session-only
        // tweaks exactly once, then resume watching for the next game.
    }

    /// <summary>
    /// Ends a game session: hands back the tweaks that exist only for the duration of play
    /// (turbo power, boost timer resolution) while the boost itself stays in place.
    /// </summary>
    private async Task EndSession(GameInfo game)
    {
        GameStopped?.Invoke(game);
        Log?.Invoke($"{game.Name} closed — restoring session-only tweaks…");
        var results = await _engine.EndSessionAsync(m => Log?.Invoke(m));
        // Only Reverted counts; NothingToRevert and failures are left out of the total.
        var reverted = results.Count(r => r.Status == TweakStatus.Reverted);
        Log?.Invoke($"Restored {reverted} item(s)");
    }

    public void Dispose() => Stop();
}
