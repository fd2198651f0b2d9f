using Microsoft.Win32;
using Quarinix.Core;
using Quarinix.Core.Tweaks;
using Quarinix.Core.Win;
using Xunit;

namespace Quarinix.Tests;

public class EngineTests
{
    const string Edge = @"SOFTWARE\Policies\Microsoft\Edge";
    const string Dwm = @"SOFTWARE\Microsoft\Windows\Dwm";

    [Fact]
    public async Task Boost_then_restore_puts_every_value_back_and_clears_the_snapshots()
    {
        var engine = TestEnv.Engine();
        // One value that exists beforehand with another setting, one that does not exist at all.
        RegistryHelper.Write(RegRoot.HKLM, Edge, "StartupBoostEnabled", RegistryValueKind.DWord, 1u);
        RegistryHelper.Restore(new RegSnapshot(RegRoot.HKLM, Edge, "BackgroundModeEnabled", false, RegistryValueKind.Unknown, null));
        var mpoBefore = RegistryHelper.Read(RegRoot.HKLM, Dwm, "OverlayTestMode");
        try
        {
            var report = await engine.BoostAsync(BoostProfile.Advance, createRestorePoint: false);

            Assert.Contains(report.Results, r => r.TweakId == "edge-preload-off" && r.Status == TweakStatus.Applied);
            Assert.Equal(0u, RegistryHelper.ReadDword(RegRoot.HKLM, Edge, "StartupBoostEnabled"));
            Assert.Equal(0u, RegistryHelper.ReadDword(RegRoot.HKLM, Edge, "BackgroundModeEnabled"));
            Assert.Equal(5u, RegistryHelper.ReadDword(RegRoot.HKLM, Dwm, "OverlayTestMode"));
            Assert.True(engine.HasActiveTweaks);

            var restored = await engine.RestoreAllAsync();

            Assert.Contains(restored, r => r.TweakId == "edge-preload-off" && r.Status == TweakStatus.Reverted);
            Assert.Equal(1u, RegistryHelper.ReadDword(RegRoot.HKLM, Edge, "StartupBoostEnabled"));
            Assert.Null(RegistryHelper.Read(RegRoot.HKLM, Edge, "BackgroundModeEnabled"));
            Assert.Equal(mpoBefore, RegistryHelper.Read(RegRoot.HKLM, Dwm, "OverlayTestMode"));
            Assert.Empty(engine.Snapshots.Ids());
        }
        finally
        {
            await engine.RestoreAllAsync();
            RegistryHelper.Restore(new RegSnapshot(RegRoot.HKLM, Edge, "StartupBoostEnabled", false, RegistryValueKind.Unknown, null));
        }
    }

    [Fact]
    public async Task A_second_apply_keeps_the_first_originals()
    {
        var engine = TestEnv.Engine();
        RegistryHelper.Write(RegRoot.HKLM, Edge, "StartupBoostEnabled", RegistryValueKind.DWord, 1u);
        try
        {
            await engine.ApplyOneAsync("edge-preload-off");
            var again = await engine.ApplyOneAsync("edge-preload-off");
            Assert.Equal(TweakStatus.Applied, again[0].Status);

            await engine.RestoreAllAsync();
            Assert.Equal(1u, RegistryHelper.ReadDword(RegRoot.HKLM, Edge, "StartupBoostEnabled"));
        }
        finally
        {
            await engine.RestoreAllAsync();
            RegistryHelper.Restore(new RegSnapshot(RegRoot.HKLM, Edge, "StartupBoostEnabled", false, RegistryValueKind.Unknown, null));
        }
    }

    [Fact]
    public async Task Restore_with_nothing_stored_and_an_unknown_tweak_id_answer_without_throwing()
    {
        var engine = TestEnv.Engine();
        var restore = await engine.RestoreAllAsync();
        Assert.Equal(TweakStatus.NothingToRevert, Assert.Single(restore).Status);

        var unknown = await engine.ApplyOneAsync("no-such-tweak");
        Assert.Equal(TweakStatus.Failed, Assert.Single(unknown).Status);
    }
}
