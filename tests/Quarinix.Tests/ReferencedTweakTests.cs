using Microsoft.Win32;
using Quarinix.Core;
using Quarinix.Core.Tools;
using Quarinix.Core.Tweaks;
using Quarinix.Core.Win;
using Xunit;

namespace Quarinix.Tests;

/// <summary>The tweaks the code refers to by id: presets, the health check, the input lab.</summary>
public class ReferencedTweakTests
{
    [Fact]
    public async Task Vbs_off_runs_in_competitive_only_when_the_user_says_yes()
    {
        var engine = TestEnv.Engine();
        try
        {
            var declined = await engine.BoostAsync(BoostProfile.Competitive, confirm: _ => Task.FromResult(false), createRestorePoint: false);
            Assert.Equal(TweakStatus.Skipped, declined.Results.Single(r => r.TweakId == "vbs-off").Status);
            Assert.Equal(HealthLevel.Warning, HealthCheck.Run().Single(i => i.Id == "vbs").Level);

            var asked = new List<string>();
            var accepted = await engine.BoostAsync(BoostProfile.Competitive,
                confirm: t => { asked.Add(t.Id); return Task.FromResult(true); }, createRestorePoint: false);
            Assert.Equal(new[] { "vbs-off" }, asked);
            Assert.Equal(TweakStatus.Applied, accepted.Results.Single(r => r.TweakId == "vbs-off").Status);
            Assert.True(accepted.RebootRequired);
            Assert.Equal(HealthLevel.Good, HealthCheck.Run().Single(i => i.Id == "vbs").Level);

            await engine.RestoreAllAsync();
            Assert.Equal(HealthLevel.Warning, HealthCheck.Run().Single(i => i.Id == "vbs").Level);
        }
        finally { await engine.RestoreAllAsync(); }
    }

    [Fact]
    public void Every_tweak_id_the_code_names_resolves()
    {
        var config = new QuarinixConfig();
        var ids = GamePresets.All.SelectMany(p => p.RelevantFixes)
            .Concat(HealthCheck.Run().Select(i => i.FixTweakId))
            .Concat(InputLab.Read().Findings.Select(i => i.FixTweakId))
            .Concat(new[] { "vbs-off", "usb-power" })
            .Where(id => id is not null).Distinct();
        Assert.All(ids, id => Assert.NotNull(TweakRegistry.ById(id!, config)));
    }

    [Fact]
    public async Task Usb_power_applied_alone_clears_the_input_lab_finding()
    {
        var engine = TestEnv.Engine();
        try
        {
            Assert.Contains(InputLab.Read().Findings, f => f.Id == "usb");
            var result = await engine.ApplyOneAsync("usb-power");
            Assert.Equal(TweakStatus.Applied, result[0].Status);
            Assert.DoesNotContain(InputLab.Read().Findings, f => f.Id == "usb");
        }
        finally { await engine.RestoreAllAsync(); }
    }

    [Fact]
    public async Task Power_plan_without_powercfg_fails_with_a_reason_and_keeps_no_snapshot()
    {
        var engine = TestEnv.Engine();
        var result = (await engine.ApplyOneAsync("power-plan"))[0];
        Assert.Equal(TweakStatus.Failed, result.Status);
        Assert.Contains("powercfg", result.Message);
        Assert.False(engine.Snapshots.Has("power-plan"));
    }
}
