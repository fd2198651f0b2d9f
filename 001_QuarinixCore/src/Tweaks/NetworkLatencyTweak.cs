using Quarinix.Core.Win;
using Microsoft.Win32;

namespace Quarinix.Core.Tweaks;

/// <summary>
/// Nagle + delayed ACK are what make a file download fast. Game netcode is a stream of
/// small packets, so it is exactly the traffic those optimisations batch — and what a
/// game client actually wants is the opposite.
/// </summary>
public sealed class NetworkLatencyTweak : TweakBase
{
    private const string Interfaces =
        @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
    private const string SystemProfile =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

    public override string Id => "net-latency";
    public override string Name => "Network latency pack (Nagle + throttling)";
    public override TweakCategory Category => TweakCategory.Network;
    public override Impact Impact => Impact.Medium;

    public override string Explanation =>
        "Windows batches small outgoing packets together to save bandwidth (Nagle + delayed ACK). " +
        "Game netcode is made of exactly those small packets, so batching turns into ping spikes. " +
        "This also removes the 10-packets-per-millisecond cap Windows applies while multimedia is " +
        "playing. Improves ping and jitter, not raw FPS.";

    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx)
    {
        var writes = new List<RegWrite>
        {
            // NetworkThrottlingIndex is the 10 pkt/ms cap on non-multimedia traffic while any
            // SystemProfile\Tasks entry has been active — effectively always.
            new(RegRoot.HKLM, SystemProfile, "NetworkThrottlingIndex", RegistryValueKind.DWord, uint.MaxValue),
            new(RegRoot.HKLM, SystemProfile, "SystemResponsiveness",   RegistryValueKind.DWord, 10u),
        };

        // Only interfaces holding an address right now get the per-interface values. One
        // configured later gets none until the tweak is applied again.
        foreach (var iface in ActiveInterfaces())
        {
            var key = $@"{Interfaces}\{iface}";
            // TcpAckFrequency=1 acknowledges every segment, TCPNoDelay=1 turns Nagle off, and
            // TcpDelAckTicks=0 removes the delayed-ACK timer.
            writes.Add(new(RegRoot.HKLM, key, "TcpAckFrequency", RegistryValueKind.DWord, 1u));
            writes.Add(new(RegRoot.HKLM, key, "TCPNoDelay",      RegistryValueKind.DWord, 1u));
            writes.Add(new(RegRoot.HKLM, key, "TcpDelAckTicks",  RegistryValueKind.DWord, 0u));
        }

        return writes;
    }

    private static IEnumerable<string> ActiveInterfaces()
    {
        foreach (var sub in RegistryHelper.SubKeyNames(RegRoot.HKLM, Interfaces))
        {
            var key = $@"{Interfaces}\{sub}";
            var dhcp = RegistryHelper.ReadString(RegRoot.HKLM, key, "DhcpIPAddress");
            var staticIp = RegistryHelper.Read(RegRoot.HKLM, key, "IPAddress");
            bool hasIp = !string.IsNullOrWhiteSpace(dhcp) && dhcp != "0.0.0.0";
            hasIp |= staticIp is string[] arr && arr.Any(a => !string.IsNullOrWhiteSpace(a) && a != "0.0.0.0");
            if (hasIp) yield return sub;
        }
    }
}
