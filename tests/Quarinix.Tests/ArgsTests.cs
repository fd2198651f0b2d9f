using Quarinix.Cli;
using Xunit;

namespace Quarinix.Tests;

public class ArgsTests
{
    [Fact]
    public void Flags_values_and_positionals_are_read_as_the_cli_documents()
    {
        var a = new Args(new[] { "Games", "Add", @"D:\Games\Valorant.exe", "--yes", "--profile", "competitive",
            "--seconds=45", "--label", "before", "--label", "after", "--game=" });

        Assert.Equal("games", a.Verb);
        Assert.Equal("Add", a.Sub);
        Assert.Equal(@"D:\Games\Valorant.exe", a.Third);
        Assert.True(a.Flag("yes"));
        Assert.Null(a.Value("yes"));
        Assert.Equal("competitive", a.Value("PROFILE"));
        Assert.Equal(45, a.Int("seconds", 30));
        Assert.Equal("after", a.Value("label"));
        Assert.Equal("", a.Value("game"));
        Assert.Equal(30, a.Int("missing", 30));
    }

    [Fact]
    public void A_switch_does_not_swallow_the_next_word()
    {
        var a = new Args(new[] { "boost", "--yes", "core", "--profile", "--yes" });
        Assert.Equal(new[] { "boost", "core" }, a.Positional);
        Assert.True(a.Flag("profile"));
        Assert.Null(a.Value("profile"));
    }
}
