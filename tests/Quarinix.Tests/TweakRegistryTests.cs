using Quarinix.Core;
using Quarinix.Core.Tweaks;
using Xunit;

namespace Quarinix.Tests;

public class TweakRegistryTests
{
    static readonly QuarinixConfig Config = new();

    static HashSet<string> Ids(BoostProfile p) => new(TweakRegistry.For(p, Config).Select(t => t.Id));

    [Fact]
    public void Each_profile_follows_its_rule()
    {
        var all = TweakRegistry.All(Config);
        var safe = Ids(BoostProfile.Safe);
        var balanced = Ids(BoostProfile.Balanced);
        var competitive = Ids(BoostProfile.Competitive);

        foreach (var t in all)
        {
            Assert.Equal(t.Risk == Risk.Safe && !t.RequiresReboot, safe.Contains(t.Id));
            Assert.Equal(t.Risk == Risk.Safe && (!t.RequiresReboot || t.Impact >= Impact.Medium), balanced.Contains(t.Id));
            Assert.Equal(balanced.Contains(t.Id) || t.Risk == Risk.NeedsConfirm, competitive.Contains(t.Id));
        }
        Assert.Equal(all.Count, Ids(BoostProfile.Advance).Count);
        // A reboot tweak of Low impact is what separates Balanced from Advance.
        Assert.Contains(all, t => t.RequiresReboot && t.Impact == Impact.Low);
        Assert.Contains(all, t => t.RequiresReboot && t.Impact >= Impact.Medium);
        Assert.Equal(all.Count, all.Select(t => t.Id).Distinct().Count());
    }

    [Fact]
    public void ById_ignores_case_and_answers_null_for_an_unknown_id()
    {
        Assert.Equal("mpo-off", TweakRegistry.ById("MPO-Off", Config)!.Id);
        Assert.Null(TweakRegistry.ById("nope", Config));
    }

    [Theory]
    [InlineData("COMPETITIVE", BoostProfile.Competitive)]
    [InlineData("advance", BoostProfile.Advance)]
    [InlineData("", BoostProfile.Balanced)]
    [InlineData("turbo", BoostProfile.Balanced)]
    [InlineData("2", BoostProfile.Balanced)]
    public void ParseProfile_reads_any_case_and_falls_back_to_balanced(string text, BoostProfile expected)
        => Assert.Equal(expected, TweakRegistry.ParseProfile(text));
}
