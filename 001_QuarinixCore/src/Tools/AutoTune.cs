using Quarinix.Core.Bench;
using Quarinix.Core.Games;
using Quarinix.Core.Tweaks;

namespace Quarinix.Core.Tools;

/// <summary>
/// One button: measure → apply → measure → decide.
///
/// <para>
/// We do not know what hardware is underneath, so "optimise" cannot mean a
/// fixed list of settings — that is exactly what has to stop. It means: take
/// a real measurement of <em>this</em> game on <em>this</em> machine, apply
/// the boost, measure again, and only keep it if the numbers improved.
/// A clear regression is put back straight away; otherwise the result is
/// reported as measured — including when the honest answer is "no change".
/// </para>
/// </summary>
public sealed record AutoTuneState(
    AutoTuneStage Stage,
    string Message,
    int Percent,
    BenchResult? Before,
    BenchResult? After,
    double AvgGainPercent,
    double LowGainPercent,
    string? Verdict,
    bool Reverted,
    int Applied,
    string? Error)
{
    public static AutoTuneState Idle => new(AutoTuneStage.Idle, "Not started", 0, null, null, 0, 0, null, false, 0, null);
}

public sealed class AutoTune
{
    // A gain smaller than this is inside the noise of a benchmark — saying
    // "+0.8% faster" would be a lie dressed up as a number.
    private const double NoiseFloorPercent = 2.0;
    /// <summary>
    /// Mirror of the noise floor on the losing side.
    /// </summary>
    private const double RegressionPercent = -2.0;

    private readonly BoostEngine _engine;
    private readonly object _lock = new();
    private AutoTuneState _state = AutoTuneState.Idle;

    public AutoTune(BoostEngine engine) => _engine = engine;

    /// <summary>
    /// The state is an immutable record, so handing out the reference under the lock is enough.
    /// </summary>
    public AutoTuneState State { get { lock (_lock) return _state; } }

    private void Set(AutoTuneState next) { lock (_lock) _state = next; }

    public bool Busy => State.Stage is AutoTuneStage.Baseline or AutoTuneStage.Applying
        or AutoTuneStage.Measuring or AutoTuneStage.Deciding;

    public async Task<AutoTuneState> RunAsync(
        GameInfo game, BoostProfile profile, int seconds = 30,
        CancellationToken ct = default)
    {
        // A run already in progress is left alone, and the caller gets its current state.
        if (Busy) return State;
        var bench = new PresentMonBench();

        try
        {
            // ---------------------------------------------------------------
            // 1. Baseline — measured on THIS machine, not taken on faith.
            // ---------------------------------------------------------------
            Set(new AutoTuneState(AutoTuneStage.Baseline,
                $"Measuring how {game.Name} runs right now — keep playing for {seconds} seconds.",
                5, null, null, 0, 0, null, false, 0, null));

            var (before, beforeError) = await bench.CaptureAsync(game.ExeName, seconds, "auto-before", ct);
            if (before is null) return Fail(beforeError ?? "Could not measure the baseline.");

            // ---------------------------------------------------------------
            // 2. Apply the chosen profile without asking about each tweak.
            // ---------------------------------------------------------------
            Set(new AutoTuneState(AutoTuneStage.Applying,
                $"Baseline: {before.Summary}. Applying the {profile} profile…",
                40, before, null, 0, 0, null, false, 0, null));

            // The per-tweak callback always answers false without waiting, so nothing in this run
            // stops for user input.
            var report = await _engine.BoostAsync(profile, game, _ => Task.FromResult(false), null, true);

            // ---------------------------------------------------------------
            // 3. Measure again, under the same rules.
            // ---------------------------------------------------------------
            Set(new AutoTuneState(AutoTuneStage.Measuring,
                $"{report.Applied} change(s) applied. Measuring again — play the same way for {seconds} seconds.",
                60, before, null, 0, 0, null, false, report.Applied, null));

            var (after, afterError) = await bench.CaptureAsync(game.ExeName, seconds, "auto-after", ct);
            // At this point the state holds no After result, so the failed state keeps only the
            // baseline, and the profile stays applied.
            if (after is null) return Fail(afterError ?? "Could not measure after the changes.");

            // ---------------------------------------------------------------
            // 4. Decide. A regression is put straight back; anything that is
            //    not clearly better is reported as what it is — not as a win.
            // ---------------------------------------------------------------
            var comparison = new BenchComparison(before, after);
            // Rounded before the thresholds are tested, so the decision matches the printed
            // figure: a raw 1.96% becomes 2.0 and clears the noise floor.
            double avg = Math.Round(comparison.AvgGainPercent, 1);
            double low = Math.Round(comparison.LowGainPercent, 1);

            bool reverted = false;
            string verdict;

            // An average that falls to -2% or below is undone unless the 1% low gained at least
            // 2%; an average of -3.0 with a 1% low of +1.0 is a regression.
            if (avg <= RegressionPercent && low < NoiseFloorPercent)
            {
                await _engine.RestoreAllAsync();
                reverted = true;
                verdict = $"That made things worse — average {avg:+0.0;-0.0}%, 1% low {low:+0.0;-0.0}%. " +
                          $"Everything has been put back the way it was.";
            }
            else if (avg < NoiseFloorPercent && low < NoiseFloorPercent)
            {
                verdict = $"No measurable difference on this machine ({avg:+0.0;-0.0}% average, " +
                          $"{low:+0.0;-0.0}% on the 1% low). The changes are still applied — " +
                          $"press Restore if you would rather not keep them.";
            }
            else if (low >= NoiseFloorPercent && avg < NoiseFloorPercent)
            {
                // Reached only when the average stayed under 2% and the 1% low gained at least 2%.
                verdict = $"Smoother rather than faster: the 1% low improved {low:+0.0;-0.0}% while the " +
                          $"average barely moved ({avg:+0.0;-0.0}%). That is the difference you feel in a fight.";
            }
            else
            {
                // Reached whenever the average gained 2% or more, whatever the 1% low did.
                verdict = $"Real gain: {avg:+0.0;-0.0}% average FPS and {low:+0.0;-0.0}% on the 1% low, " +
                          $"measured on {before.Frames + after.Frames:N0} frames of your own gameplay.";
            }

            var final = new AutoTuneState(AutoTuneStage.Done, "Finished", 100, before, after,
                avg, low, verdict, reverted, report.Applied, null);
            Set(final);
            return final;
        }
        catch (OperationCanceledException) { return Fail("Cancelled."); }
        catch (Exception ex) { return Fail(ex.Message); }
    }

    /// <summary>
    /// Keeps progress, the measurements and the applied count from the last state so the failure
    /// shows how far the run got. Gains are zeroed, and nothing applied is restored here.
    /// </summary>
    private AutoTuneState Fail(string error)
    {
        var cur = State;
        var failed = new AutoTuneState(AutoTuneStage.Failed, "Stopped", cur.Percent,
            cur.Before, cur.After, 0, 0, null, false, cur.Applied, error);
        Set(failed);
        return failed;
    }

    public void Reset() => Set(AutoTuneState.Idle);
}
