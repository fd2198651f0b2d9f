using Quarinix.Core.Win;
using Microsoft.Win32;

namespace Quarinix.Core.Tweaks;

/// <summary>
/// Network adapters ship with interrupt moderation, energy-saving and throughput features
/// switched on, because on a laptop that is what the shipping defaults are tuned for.
/// A game client wants the opposite trade: a packet leaving the machine is worth more
/// than the CPU cycles it might have saved.
///
/// Every value written here is a setting the driver has itself published under
/// Class\{4d36e972-...}, so Windows Device Manager shows the same choice as "off".
/// </summary>
public sealed class NetworkAdapterTweak : TweakBase
{
    /// <summary>
    /// This GUID is the network adapter device class. Each numbered subkey under it is one device
    /// instance.
    /// </summary>
    private const string ClassRoot =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

    // Keyword → value. Only keywords the adapter already declares are written; everything
    // else is skipped silently so the tweak never invents a setting the hardware ignores.
    private static readonly (string Keyword, string Value)[] Targets =
    {
        ("*InterruptModeration", "0"),   // Intel, Realtek, Killer
        ("*FlowControl",         "0"),
        ("EEE",                  "0"),   // energy-efficient ethernet
        ("EnableGreenEthernet",  "0"),   // Realtek spelling
        ("*EEE",                 "0"),
        ("AdvancedEEE",          "0"),
        ("PowerSavingMode",      "0"),
        ("*PMARPOffload",        "0"),
        ("*PMNSOffload",         "0"),
        ("*SelectiveSuspend",    "0"),
        ("EnablePME",            "0"),
    };

    public override string Id => "net-adapter";
    public override string Name => "Tune the network adapter for latency";
    public override TweakCategory Category => TweakCategory.Network;
    public override Impact Impact => Impact.Medium;
    public override bool RequiresReboot => true;

    public override string Explanation =>
        "Network drivers ship with power-saving and batching features aimed at file transfers, not games. " +
        "Interrupt moderation holds packets back so it can hand the CPU a batch; energy-efficient ethernet " +
        "idles the link between bursts. Both add milliseconds exactly when you do not want them. " +
        "Turning them off raises CPU use very slightly and only touches settings your adapter already exposes.";

    /// <summary>
    /// The list is rebuilt from the live registry on every call, so it follows adapters being added
    /// or removed. It is empty when no bound adapter exposes any target.
    /// </summary>
    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx)
    {
        var writes = new List<RegWrite>();
        foreach (var sub in RegistryHelper.SubKeyNames(RegRoot.HKLM, ClassRoot))
        {
            // Instance keys are numeric (0000, 0001, …). Non-numeric subkeys such as Properties
            // are skipped.
            if (!int.TryParse(sub, out _)) continue;
            var key = $@"{ClassRoot}\{sub}";

            // Entries without a NetCfgInstanceId are not bound network adapters and are skipped.
            if (RegistryHelper.ReadString(RegRoot.HKLM, key, "NetCfgInstanceId") is not { Length: > 0 })
                continue;

            foreach (var (name, value) in Targets)
            {
                // Presence is the only test. An adapter declaring both EEE and *EEE gets both set,
                // and every value is written as the string "0".
                if (RegistryHelper.Read(RegRoot.HKLM, key, name) is null) continue;
                writes.Add(new RegWrite(RegRoot.HKLM, key, name, RegistryValueKind.String, value));
            }
        }
        return writes;
    }

    /// <summary>
    /// An adapter that exposes none of the target settings reports as already done,
    /// because there is nothing to change on it — treating that as action-needed would
    /// leave the card stuck on "Needs changing" forever.
    /// </summary>
    public override Task<TweakState> DetectAsync(TweakContext ctx)
    {
        // Detection runs the same registry scan as apply. An empty list covers both "no bound
        // adapters" and "adapters with none of the keywords".
        var writes = Writes(ctx);
        if (writes.Count == 0)
            return Task.FromResult(new TweakState(
                Optimal: true,
                Current: "No adjustable settings on this adapter",
                Detail: "Your network driver does not expose interrupt moderation or power saving through the registry"));

        // With at least one write to check, detection falls back to the base behaviour over the
        // same list.
        return base.DetectAsync(ctx);
    }
}
