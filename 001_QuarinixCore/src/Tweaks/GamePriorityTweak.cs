using System.Diagnostics;
using System.Threading.Tasks;
using Quarinix.Core.Win;
using Microsoft.Win32;

namespace Quarinix.Core.Tweaks;

/// <summary>
/// Image File Execution Options → PerfOptions. Tells Windows that this program is an
/// interactive app, that it should get the CPU when there is contention, and that its
/// disk I/O beats background maintenance. Only for the detected game — never for every
/// process, which is how people finish up starving their own system.
/// </summary>
public sealed class GamePriorityTweak : TweakBase
{
    public override string Id => "game-priority";
    public override string Name => "Give the game High CPU priority";
    public override TweakCategory Category => TweakCategory.Cpu;
    public override Impact Impact => Impact.Medium;
    public override bool RequiresGame => true;

    public override string Explanation =>
        "Tells Windows that when the game and something else both want the CPU, the game wins. It " +
        "smooths out the frame drops you get when an update, a virus scan or a download kicks off " +
        "mid-match. Set to High only — never Realtime, which starves your mouse and audio instead.";

    private const string Ifeo = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";

    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx)
    {
        // Without a detected game there is no image name to key on, so nothing is written.
        if (ctx.Game is null) return Array.Empty<RegWrite>();
        // IFEO matches by executable file name only, so every program launched under this ExeName
        // gets these values, whatever folder it runs from.
        var key = $@"{Ifeo}\{ctx.Game.ExeName}\PerfOptions";
        return new[]
        {
            new RegWrite(RegRoot.HKLM, key, "CpuPriorityClass", RegistryValueKind.DWord, 3u),
            new RegWrite(RegRoot.HKLM, key, "IoPriority", RegistryValueKind.DWord, 3u),
        };
    }

    /// <summary>
    /// The IFEO value only takes effect on the next launch. If the game is already
    /// running there is no reason for the user to wait for it — raise the live process
    /// as well so the toggle does something visible immediately.
    /// </summary>
    public override async Task<TweakResult> ApplyAsync(TweakContext ctx)
    {
        // Registry writes come first. Running processes are raised only when the base apply
        // reports a change, so re-applying an already-set tweak leaves them alone.
        var result = await base.ApplyAsync(ctx);
        if (result.Changed && ctx.Game is not null)
        {
            // Every running process with this name gets High, not just the first one found.
            foreach (var p in ProcessHelper.ByName(ctx.Game.ExeName))
            {
                ProcessHelper.SetPriority(p.Id, ProcessPriorityClass.High);
                // SetPriority works from the Id, so each Process object is disposed right after
                // use.
                p.Dispose();
            }
        }
        return result;
    }
}
