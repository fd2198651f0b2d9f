using Quarinix.Core.Win;
using Microsoft.Win32;

namespace Quarinix.Core.Tweaks;

/// <summary>
/// Every time anything opens a file NTFS writes a last-access timestamp into the metadata —
/// a metadata write that has to be journalled. A game loading ten thousand asset files during
/// a match therefore triggers ten thousand extra writes, all of which the drive has to
/// serialise before answering. Disabling the timestamp removes that round trip on the load path.
///
/// NtfsDisableLastAccessUpdate=0x80000001 marks the setting as user-managed and disabled,
/// so Windows does not switch it back on by itself.
/// </summary>
public sealed class NtfsTuningTweak : TweakBase
{
    private const string Key = @"SYSTEM\CurrentControlSet\Control\FileSystem";

    public override string Id => "ntfs-tuning";
    public override string Name => "Tune NTFS for asset streaming";
    public override TweakCategory Category => TweakCategory.Storage;
    public override Impact Impact => Impact.Low;
    public override bool RequiresReboot => true;

    public override string Explanation =>
        "By default NTFS writes a \"last accessed\" timestamp every time anything reads a file. " +
        "A game that opens ten thousand small asset files during a load turns that into ten thousand " +
        "extra writes, all of which have to be journalled. This turns the timestamp off and raises " +
        "the amount of memory NTFS may use for its own lookup tables. Load times get shorter; nothing else notices.";

    /// <summary>
    /// 0x80000001 is above int.MaxValue (2147483649 &gt; 2147483647), hence the u suffix and a
    /// DWord. Writing plain 1 would drop the user-managed bit the class comment relies on.
    /// NtfsMemoryUsage 2 is the raised memory setting; 1 is the default.
    /// </summary>
    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx) => new[]
    {
        new RegWrite(RegRoot.HKLM, Key, "NtfsDisableLastAccessUpdate", RegistryValueKind.DWord, 0x80000001u),
        new RegWrite(RegRoot.HKLM, Key, "NtfsMemoryUsage",             RegistryValueKind.DWord, 2u),
    };
}
