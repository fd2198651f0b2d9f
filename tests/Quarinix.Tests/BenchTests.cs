using System.Diagnostics;
using System.Globalization;
using Quarinix.Cli;
using Quarinix.Core;
using Quarinix.Core.Bench;
using Quarinix.Core.Games;
using Quarinix.Core.Tools;
using Quarinix.Core.Tweaks;
using Xunit;

namespace Quarinix.Tests;

/// <summary>FPS capture through PresentMonBench and the PresentMon stand-in in the tools folder.</summary>
public class BenchTests : IDisposable
{
    static readonly string Tool = Path.Combine(AppPaths.Tools, "PresentMon.exe");
    readonly Process _game;
    readonly GameInfo _info;

    public BenchTests()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Quarinix.slnx"))) root = root.Parent!;
        Directory.CreateDirectory(AppPaths.Tools);
        File.Copy(Path.Combine(root.FullName, "stubs", "PresentMon", "bin", "Debug", "net48", "PresentMon.exe"), Tool, true);

        // The game's exe on disk, and a copy of sleep running under the same name.
        var dir = TestEnv.NewDir("racer");
        File.Copy("/bin/sleep", Path.Combine(dir, "racer"));
        File.Copy("/bin/sleep", Path.Combine(dir, "racer.exe"));
        Process.Start("chmod", $"+x {dir}/racer")!.WaitForExit();
        _game = Process.Start(Path.Combine(dir, "racer"), "120")!;
        _info = new GameInfo("manual-racer", "racer", Path.Combine(dir, "racer.exe"), GameStore.Manual);
    }

    public void Dispose()
    {
        _game.Kill();
        File.Delete(Tool);
        Environment.SetEnvironmentVariable("PRESENTMON_STANDIN_FPS", null);
    }

    [Fact]
    public async Task A_capture_figures_agree_with_the_csv_and_a_missing_process_adds_nothing()
    {
        var (result, error) = await new PresentMonBench().CaptureAsync("racer.exe", 2, "before");
        Assert.Null(error);
        var ms = File.ReadLines(result!.CsvPath).Skip(1).Select(l => double.Parse(l.Split(',')[3], CultureInfo.InvariantCulture)).ToList();
        Assert.True(result.Frames > 100);
        Assert.Equal(ms.Count, result.Frames);
        Assert.Equal(1000 / ms.Average(), result.AvgFps, 6);
        Assert.Equal(ms.Max(), result.MaxFrameTimeMs, 6);
        Assert.True(result.OnePercentLowFps <= result.AvgFps && result.PointOnePercentLowFps <= result.OnePercentLowFps);
        Assert.Equal(result.CsvPath, (await PresentMonBench.LoadHistoryAsync())[0].CsvPath);

        var count = (await PresentMonBench.LoadHistoryAsync()).Count;
        var (none, why) = await new PresentMonBench().CaptureAsync("nothing-here.exe", 1, "before");
        Assert.Null(none);
        Assert.Contains("not running", why);
        Assert.Equal(count, (await PresentMonBench.LoadHistoryAsync()).Count);
    }

    [Fact]
    public void Comparison_gains_are_percent_changes_and_zero_on_a_zero_base()
    {
        BenchResult R(double avg, double low) => new("g.exe", "x", 10, avg, low, low, 20, "", DateTime.Now);
        var cmp = new BenchComparison(R(100, 50), R(125, 40));
        Assert.Equal((25.0, -20.0), (cmp.AvgGainPercent, cmp.LowGainPercent));
        Assert.Equal((0.0, 0.0), (new BenchComparison(R(0, 0), R(60, 30)).AvgGainPercent, new BenchComparison(R(0, 0), R(60, 30)).LowGainPercent));
    }

    [Fact]
    public async Task The_cli_compares_an_after_run_with_the_latest_before_and_says_when_presentmon_is_missing()
    {
        var cmd = new Commands();
        Environment.SetEnvironmentVariable("PRESENTMON_STANDIN_FPS", "60");
        await CliTestsCapture(() => cmd.BenchAsync(_info, 2, "before"));
        Environment.SetEnvironmentVariable("PRESENTMON_STANDIN_FPS", "120");
        var after = await CliTestsCapture(() => cmd.BenchAsync(_info, 2, "after"));
        Assert.Contains("Before vs after", after);
        Assert.Contains("Average +", after);

        File.Delete(Tool);
        Assert.Contains(PresentMonBench.MissingMessage, await CliTestsCapture(() => cmd.BenchAsync(_info, 2, "before")));
    }

    [Fact]
    public async Task AutoTune_reports_a_verdict_and_puts_everything_back_after_a_regression()
    {
        var engine = TestEnv.Engine();
        var tune = new AutoTune(engine);
        try
        {
            var done = await tune.RunAsync(_info, BoostProfile.Safe, 2);
            Assert.Equal(AutoTuneStage.Done, done.Stage);
            Assert.False(string.IsNullOrEmpty(done.Verdict));
            Assert.False(done.Reverted);
            Assert.NotEmpty(engine.Snapshots.Ids());
            await engine.RestoreAllAsync();

            // The second measurement runs at a fifth of the frame rate of the first, well past any jitter.
            var run = tune.RunAsync(_info, BoostProfile.Safe, 2);
            while (tune.State.Stage == AutoTuneStage.Baseline) await Task.Delay(5);
            Environment.SetEnvironmentVariable("PRESENTMON_STANDIN_FPS", "30");
            var worse = await run;
            Assert.True(worse.Reverted);
            Assert.StartsWith("That made things worse", worse.Verdict);
            Assert.Empty(engine.Snapshots.Ids());
        }
        finally { await engine.RestoreAllAsync(); }
    }

    [Fact]
    public async Task The_session_report_shows_both_captures_and_the_gain()
    {
        var engine = TestEnv.Engine();
        Environment.SetEnvironmentVariable("PRESENTMON_STANDIN_FPS", "60");
        var (before, _) = await new PresentMonBench().CaptureAsync("racer.exe", 1, "before");
        try
        {
            var boost = await engine.BoostAsync(BoostProfile.Safe, _info, createRestorePoint: false);
            Environment.SetEnvironmentVariable("PRESENTMON_STANDIN_FPS", "144");
            var (after, _) = await new PresentMonBench().CaptureAsync("racer.exe", 1, "after");
            var html = SessionReport.Build(boost, before, after, boost.Results.Select(r => (r.TweakId, r.Message, r.Status.ToString())).ToList());

            Assert.Contains($"{before!.AvgFps:0.0}", html);
            Assert.Contains($"{after!.AvgFps:0.0}", html);
            Assert.Contains($"+{new BenchComparison(before, after).AvgGainPercent:0.0}%", html);
            var path = SessionReport.Save(html);
            Assert.Equal(html, File.ReadAllText(path));
        }
        finally { await engine.RestoreAllAsync(); }
    }

    static async Task<string> CliTestsCapture(Func<Task> run)
    {
        var output = new StringWriter();
        var old = Console.Out;
        Console.SetOut(output);
        try { await run(); } finally { Console.SetOut(old); }
        return output.ToString();
    }
}
