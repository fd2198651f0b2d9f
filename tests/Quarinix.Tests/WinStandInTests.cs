using System.Diagnostics;
using Quarinix.Core;
using Quarinix.Core.Hardware;
using Quarinix.Core.Tweaks;
using Quarinix.Core.Win;
using Xunit;

namespace Quarinix.Tests;

/// <summary>The project's own Win32 calls, answered on this machine by stubs/win32.</summary>
public class WinStandInTests
{
    [Fact]
    public async Task The_monitor_reads_real_cpu_counters_and_this_machines_memory()
    {
        var monitor = new HardwareMonitor();
        await monitor.SampleAsync();
        await Task.Delay(300);
        var sample = await monitor.SampleAsync();

        Assert.InRange(sample.CpuPercent, 0, 100);
        var memTotalKb = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"))
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
        Assert.Equal(Math.Round(long.Parse(memTotalKb) / 1024 / 1024.0, 1), sample.RamTotalGb, 1);
    }

    [Fact]
    public async Task The_refresh_tweak_moves_the_monitor_to_its_maximum_and_back()
    {
        var engine = TestEnv.Engine();
        Assert.Equal(60, DisplayHelper.GetPrimary()!.Current.Hz);

        var applied = await engine.ApplyOneAsync("display-refresh");
        Assert.Equal(TweakStatus.Applied, applied[0].Status);
        Assert.Equal(144, DisplayHelper.GetPrimary()!.Current.Hz);

        await engine.RestoreAllAsync();
        Assert.Equal(60, DisplayHelper.GetPrimary()!.Current.Hz);
    }

    [Fact]
    public async Task The_reaper_stops_a_target_app_and_the_restore_lets_it_run_again()
    {
        var chrome = Path.Combine(TestEnv.NewDir("bin"), "chrome");
        File.Copy("/bin/sleep", chrome);
        Process.Start("chmod", $"+x {chrome}")!.WaitForExit();
        using var p = Process.Start(chrome, "60")!;
        // Until exec has happened the child still carries the test host's name.
        while (File.ReadAllText($"/proc/{p.Id}/comm").Trim() != "chrome") await Task.Delay(20);
        var engine = TestEnv.Engine();
        try
        {
            var applied = await engine.ApplyOneAsync("background-reaper");
            Assert.Equal(TweakStatus.Applied, applied[0].Status);
            Assert.True(await StateBecomes(p.Id, s => s == 'T'));

            await engine.RestoreAllAsync();
            Assert.True(await StateBecomes(p.Id, s => s != 'T'));
        }
        finally
        {
            ProcessHelper.Resume(p.Id);
            p.Kill();
        }
    }

    /// <summary>Signals land a moment after kill returns, so the state letter in /proc/pid/stat is polled.</summary>
    static async Task<bool> StateBecomes(int pid, Func<char, bool> wanted)
    {
        for (var i = 0; i < 100; i++, await Task.Delay(20))
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            if (wanted(stat[stat.LastIndexOf(')') + 2])) return true;
        }
        return false;
    }
}
