using System.Linq;

namespace Quarinix.Core.Tools;

/// <summary>
/// Everything <see cref="AdvanceBoost"/> did in one run, in order, so the Advanced page can tell the
/// user what actually changed rather than just that something happened.
/// </summary>
/// <param name="Before">The machine's state before any change.</param>
/// <param name="After">The same measurement, taken again once the last stage had finished.</param>
/// <param name="GainPercent">How much the readiness score improved, as a whole percentage of where it started (0 = no measurable change).</param>
/// <param name="PointsGained">The same improvement in points out of 100.</param>
/// <param name="MemoryFreedMb">Megabytes of working set Windows took back, summed over every process the memory stage reports.</param>
/// <param name="ShaderBytesFreed">Bytes of shader cache deleted.</param>
/// <param name="TimerMs">The scheduler tick in milliseconds once a finer timer resolution was requested, or <c>null</c> when it was skipped or refused.</param>
/// <param name="TweaksApplied">How many of the profile's tweaks actually changed something.</param>
/// <param name="TweaksBlocked">How many tweaks could not be changed — usually because the app is not running as Administrator.</param>
/// <param name="RebootRequired">True when at least one applied tweak only takes effect once restarted.</param>
/// <param name="Stages">Each stage, in the order it ran, with what it did and why.</param>
/// <param name="Results">Every individual tweak outcome from the tweaks stage, for a per-row detail view.</param>
/// <param name="Headline">One plain-language sentence for a results card.</param>
/// <param name="RestorePointNote">What the engine reported about the restore point, when one was requested.</param>
public sealed record AdvanceReport(
    ReadinessReport  Before,
    ReadinessReport  After,
    int              GainPercent,
    int              PointsGained,
    long             MemoryFreedMb,
    long             ShaderBytesFreed,
    double?          TimerMs,
    int              TweaksApplied,
    int              TweaksBlocked,
    bool             RebootRequired,
    List<AdvanceStage> Stages,
    List<TweakResult>  Results,
    string           Headline,
    string?          RestorePointNote);

/// <summary>
/// The Advanced page's single "make this machine go" action: one run that measures the machine, does
/// every safe thing it can to it — tweaks, memory, shader caches, scheduler resolution — and measures
/// again, so the user sees a before-and-after figure rather than a list of settings changed.
///
/// <para>
/// Kept separate from <see cref="BoostEngine"/>: this class uses the engine to apply the Advance
/// profile, then adds the things an everyday boost does not touch (scheduler tick, shader caches).
/// </para>
/// </summary>
public sealed class AdvanceBoost
{
    private readonly BoostEngine _engine;

    /// <summary>Wraps the engine whose tweaks and restore points this run uses.</summary>
    public AdvanceBoost(BoostEngine engine) => _engine = engine;

    /// <summary>
    /// True while <see cref="RunAsync"/> is in progress. Set before the first stage begins and cleared in
    /// a <c>finally</c>, so it is a reliable way for a caller to refuse a second concurrent run.
    /// </summary>
    public bool Running { get; private set; }

    /// <summary>
    /// Runs the full sequence once and returns what changed: measure, tweaks (with an optional restore
    /// point), memory, shader caches, timer resolution, measure again.
    /// Every stage runs regardless of whether an earlier one applied anything — stages disabled in
    /// <paramref name="options"/> contribute a "skipped" row to the report rather than being dropped,
    /// so the Advanced page can show the whole run consistently.
    /// </summary>
    /// <param name="options">Which stages to run. See <see cref="AdvanceOptions"/>.</param>
    /// <param name="game">The game the boost is for; null for a global-only run.</param>
    /// <param name="confirm">Per-tweak approval callback forwarded to the engine. Null = no per-tweak prompt.</param>
    /// <param name="log">Receives a human-readable line per stage as it runs.</param>
    public async Task<AdvanceReport> RunAsync(AdvanceOptions options, Games.GameInfo? game = null, Func<ITweak, Task<bool>>? confirm = null, Action<string>? log = null)
    {
        // Running is set outside the try so the finally always clears it, even when a stage throws
        // and the exception reaches the caller.
        Running = true;
        try   { return await RunCoreAsync(options, game, confirm, log); }
        finally { Running = false; }
    }

    /// <summary>
    /// Every path records exactly one row per stage, so a finished report always holds six stages
    /// in a fixed order, whatever the options.
    /// </summary>
    private async Task<AdvanceReport> RunCoreAsync(AdvanceOptions options, Games.GameInfo? game, Func<ITweak, Task<bool>>? confirm, Action<string>? log)
    {
        var stages = new List<AdvanceStage>();
        int order = 0;
        void LogStage(string id, string name, string status, string detail)
        {
            // order counts up from 0 in call order, so the first stage is 0 and the last is 5.
            stages.Add(new AdvanceStage(id, name, status, detail, order++));
            log?.Invoke($"[advance] {name}: {detail}");
        }

        // Taken before any stage runs, so the baseline reflects none of this run's changes.
        var before = Readiness.Measure();
        LogStage("measure-before", "Measure the machine", "ok", $"Readiness {before.Score}/100 (grade {before.Grade}) before anything was changed.");

        // The engine takes the restore point itself as part of the tweaks stage, when requested.
        List<TweakResult> results = new();
        string? restorePointNote = null;
        int applied = 0, blocked = 0;
        bool reboot = false;
        if (options.Tweaks)
        {
            // The restore point is only requested here, so turning off Tweaks also means no
            // restore point, whatever CreateRestorePoint says.
            var boost    = await _engine.BoostAsync(Quarinix.Core.Tweaks.BoostProfile.Advance, game, confirm, log, options.CreateRestorePoint);
            results            = boost.Results;
            restorePointNote   = boost.RestorePointNote;
            applied  = boost.Applied;
            blocked  = boost.Problems;
            reboot   = boost.RebootRequired;
            // Any tweak the engine could not change marks the whole stage "partial", and that same
            // count becomes TweaksBlocked.
            LogStage("tweaks", "Apply the Advance profile", boost.Problems > 0 ? "partial" : "ok",
                boost.Problems > 0
                    ? $"{applied} applied, {boost.Problems} could not be changed — usually because Quarinix is not running as Administrator."
                    : $"{applied} of {results.Count} settings changed; the rest were already correct.");
        }
        else
        {
            LogStage("tweaks", "Apply the Advance profile", "skipped", "Turned off for this run.");
        }

        long memoryFreedMb = 0;
        if (options.FreeMemory)
        {
            // Sum the per-process figures; the first failure, if any, is what the stage reports.
            var memoryActions = MemoryManager.FreeAll();
            // An empty list sums to 0, which produces the "already clean" wording.
            memoryFreedMb = memoryActions.Sum(a => a.FreedMb);
            // When any process fails, the detail shows only the first failure's message, but the
            // freed total still counts every process.
            var memoryError = memoryActions.FirstOrDefault(a => !a.Ok);
            LogStage("memory", "Reclaim memory Windows is holding", memoryError is null ? "ok" : "partial",
                memoryError is not null ? memoryError.Message
                    : memoryFreedMb > 0 ? $"{memoryFreedMb} MB handed back — cached pages a game would otherwise have had to evict mid-frame."
                    : "Nothing was being held back; memory was already clean.");
        }
        else
        {
            LogStage("memory", "Reclaim memory Windows is holding", "skipped", "Turned off for this run.");
        }

        long shaderBytesFreed = 0;
        if (options.ClearShaders)
        {
            var shaders = ShaderCache.Clear();
            shaderBytesFreed = shaders.BytesFreed;
            // Any cache skipped marks the stage "partial", even when bytes were freed from the
            // others.
            LogStage("shaders", "Drop stale shader caches", shaders.Skipped > 0 ? "partial" : "ok", shaders.Message);
        }
        else
        {
            LogStage("shaders", "Drop stale shader caches", "skipped", "Turned off for this run.");
        }

        double? timerMs = null;
        if (options.SharpenTimer)
        {
            timerMs = Win.TimerResolution.Request();
            // A null result counts as "failed" rather than "skipped", and TimerMs stays null in
            // the report.
            LogStage("timer", "Sharpen the scheduler tick", timerMs is null ? "failed" : "ok",
                timerMs is null ? "Windows would not hand over a finer timer on this machine."
                    : $"Tick is now {timerMs:0.00} ms instead of the desktop default of 15.60 ms. Held for as " +
                      $"long as Quarinix is open, and released the moment it closes.");
        }
        else
        {
            LogStage("timer", "Sharpen the scheduler tick", "skipped", "Turned off for this run.");
        }

        var after = Readiness.Measure();
        // The gain is relative to the starting score: 60 to 75 gives round(15 / 60 * 100) = 25. A
        // zero or negative starting score yields 0, which avoids dividing by zero. A drop in score
        // gives a negative percentage.
        int gainPercent = before.Score <= 0 ? 0 : (int)Math.Round((double)(after.Score - before.Score) / before.Score * 100);
        // This is in points out of 100 and is negative when the score fell.
        int gain        = after.Score - before.Score;
        LogStage("measure-after", "Measure again", "ok", $"Readiness {after.Score}/100 (grade {after.Grade}).");

        // Only a positive gain gets the before-and-after sentence. Zero or negative gain gets the
        // top-of-scale wording when the starting score is at least 90, and the restart advice
        // otherwise.
        string headline = gain > 0
            ? $"Readiness went from {before.Score} to {after.Score} out of 100 — " +
              $"a {gainPercent}% improvement in what this machine is doing with your hardware." +
              (reboot ? " Some of it only takes effect after a restart." : "")
            : before.Score >= 90
                ? "Already at the top of the scale — there was nothing left for a deep run to change."
                : "No measurable change. Everything that could be applied without a restart already was; reboot and run this again to pick up the rest.";

        return new AdvanceReport(before, after, gainPercent, gain, memoryFreedMb, shaderBytesFreed, timerMs,
            applied, blocked, reboot, stages, results, headline, restorePointNote);
    }
}
