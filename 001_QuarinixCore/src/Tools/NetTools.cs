/*
 * Runs five network checks and turns each one into a ToolOutcome made of display rows plus
 * HealthItem findings. The MTU search, the loss and jitter sample and the route trace all aim at
 * Target. The Wi-Fi and route checks parse text printed by netsh and tracert, which is run through
 * Shell.RunAsync. The DNS race only ranks results that NetworkTester produces. The methods share
 * no mutable state, so they can be called in any order. Most derive their overall level from
 * Toolbox.Worst over their findings, while early exits return a fixed level.
 */
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Quarinix.Core.Win;

namespace Quarinix.Core.Tools;

/// <summary>Read-only network diagnostics. None of these change the machine.</summary>
internal static class NetTools
{
    /// <summary>
    /// Expression-bodied, so QuarinixConfig.Load is called again on every read; each probe in a
    /// loop reads the configured host anew.
    /// </summary>
    private static string Target => QuarinixConfig.Load().NetworkTestHost;

    // ---- MTU finder ---------------------------------------------------------

    /// <summary>
    /// Finds the largest IPv4 packet the path will carry without fragmenting, by
    /// binary-searching a ping payload with the DF bit set.
    /// </summary>
    public static async Task<ToolOutcome> MtuAsync(CancellationToken ct)
    {
        // Payload bounds in bytes: 1472 payload plus 28 header bytes is exactly 1500. The
        // 273-value range settles in at most 9 halvings, so at 2 s per probe a fully silent path
        // takes about 18 s.
        var low = 1200;
        var high = 1472; // 1500 minus 20 IP minus 8 ICMP
        var best = 0;

        // Each probe can wait up to 2 s, so cancelling stops the search early, and a search cut
        // short reports nothing rather than its partial bound.
        while (low <= high && !ct.IsCancellationRequested)
        {
            // Example: the first probe is (1200 + 1472) / 2 = 1336. If it fits, the search moves
            // to 1337..1472; if not, to 1200..1335. This assumes that any size below one that fits
            // also fits.
            var mid = (low + high) / 2;
            if (await FitsAsync(mid, ct)) { best = mid; low = mid + 1; }
            else high = mid - 1;
        }
        // If the loop stopped because of cancellation, this throws instead of building an outcome
        // from a half-finished search.
        ct.ThrowIfCancellationRequested();

        var rows = new List<ToolRow>();
        var findings = new List<HealthItem>();

        // best stays 0 only when no probed size ever succeeded. Because FitsAsync turns errors
        // into false, an unreachable or misnamed host also lands here.
        if (best == 0)
        {
            rows.Add(new ToolRow("Result", "no reply", "Every probe was blocked. Some networks drop the \"do not fragment\" flag outright, which makes this test impossible rather than failed."));
            return new ToolOutcome("mtu-finder", "MTU finder", HealthLevel.Info, "Could not measure — the path blocks the probe this test needs.", rows, findings);
        }

        // Example: a best payload of 1464 gives a path MTU of 1492, which is below 1500 and leads
        // to the informational finding further down.
        var mtu = best + 28; // add the IP and ICMP headers back on
        var adapter = CurrentMtu();

        rows.Add(new ToolRow("Largest payload that fits", $"{best} bytes"));
        rows.Add(new ToolRow("Path MTU", $"{mtu} bytes", mtu >= 1500
            ? "A full-size ethernet path — nothing is fragmenting."
            : "Something on the path carries less than a standard 1500-byte frame."));
        rows.Add(new ToolRow("Your adapter is set to", adapter is null ? "unknown" : $"{adapter} bytes",
            adapter is null ? null : adapter > mtu ? "Higher than the path can carry. Large packets are being fragmented or dropped." : "At or below the path MTU — correct."));

        // The adapter warning takes priority. The "path below 1500" note is only added when the
        // adapter is at or below the path MTU, or when its MTU is unknown.
        if (adapter is not null && adapter > mtu)
            findings.Add(new HealthItem("mtu", HealthLevel.Warning, "Your MTU is set higher than the path carries",
                "The adapter is set to " + adapter + " but only " + mtu + " survives the path. The symptom is " +
                "intermittent loss on large packets only — which is why a speed test looks fine while the game rubber-bands. " +
                $"Set it with: netsh interface ipv4 set subinterface \"<your adapter>\" mtu={mtu} store=persistent"));
        else if (mtu < 1500)
            findings.Add(new HealthItem("path", HealthLevel.Info, $"The path MTU is {mtu}, not 1500",
                "Normal on PPPoE and on some mobile connections. Nothing to fix as long as your adapter is set to the same number or lower."));

        return new ToolOutcome("mtu-finder", "MTU finder", Toolbox.Worst(findings), $"Path MTU is {mtu} bytes.", rows, findings);
    }

    /// <summary>
    /// Probes one payload size with a zero-filled buffer and Don't Fragment set, waiting up to 2000
    /// ms. Any exception counts as "does not fit", so the search just narrows downward instead of
    /// failing.
    /// </summary>
    private static async Task<bool> FitsAsync(int payload, CancellationToken ct)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(Target, 2000, new byte[payload], new PingOptions { DontFragment = true });
            return reply.Status == IPStatus.Success;
        }
        catch { return false; }
    }

    /// <summary>
    /// Reports the largest IPv4 MTU among interfaces that are up and not loopback, not the MTU of
    /// one chosen route. Returns null when none report a positive MTU or when enumeration throws.
    /// </summary>
    private static int? CurrentMtu()
    {
        try
        {
            // Interfaces without IPv4 properties map to 0 and are filtered out. DefaultIfEmpty(0)
            // keeps Max from throwing on an empty sequence, and that 0 becomes null below.
            var value = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetIPProperties().GetIPv4Properties()?.Mtu ?? 0)
                .Where(m => m > 0)
                .DefaultIfEmpty(0)
                .Max();
            return value <= 0 ? null : value;
        }
        catch { return null; }
    }

    // ---- Packet loss & jitter ----------------------------------------------

    public static async Task<ToolOutcome> PacketLossAsync(CancellationToken ct)
    {
        // Fixed sample size, also used as the denominator for loss: for example, 3 lost gives 3 *
        // 100.0 / 40 = 7.5%.
        const int count = 40;
        var times = new List<double>();
        var lost = 0;

        // Each ping waits up to 1500 ms, then pauses 60 ms. A cancellation during the Task.Delay
        // throws OperationCanceledException out of the method.
        for (var i = 0; i < count && !ct.IsCancellationRequested; i++)
        {
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(Target, 1500);
                if (reply.Status == IPStatus.Success) times.Add(reply.RoundtripTime);
                else lost++;
            }
            catch { lost++; }
            await Task.Delay(60, ct);
        }

        var rows = new List<ToolRow>();
        var findings = new List<HealthItem>();

        // With zero replies the statistics below would index an empty list, so this exit must come
        // first.
        if (times.Count == 0)
        {
            rows.Add(new ToolRow("Result", "no replies", "The target did not answer at all."));
            return new ToolOutcome("packet-loss", "Packet loss & jitter", HealthLevel.Bad, "No replies — check your connection.", rows, findings);
        }

        var sorted = times.OrderBy(t => t).ToList();
        var avg = times.Average();
        // For an even count this takes the upper middle value: with 40 replies it is index 20 of
        // 0..39.
        var median = sorted[sorted.Count / 2];
        // The index is always below Count, since Count * 0.95 < Count. With 40 replies it is index
        // 38, the second-highest time; with a single reply it is index 0.
        var p95 = sorted[(int)(sorted.Count * 0.95)];
        var lossPct = lost * 100.0 / count;

        // Jitter here is how much consecutive packets differ, which is what a game feels.
        var jitter = times.Count < 2 ? 0 : times.Zip(times.Skip(1), (a, b) => Math.Abs(b - a)).Average();

        rows.Add(new ToolRow("Median", $"{median:0} ms", "Half your packets are faster than this.", "good"));
        rows.Add(new ToolRow("Average", $"{avg:0} ms"));
        // The spike threshold scales with the median: a 30 ms median flags a worst-5% time above
        // 80 ms.
        rows.Add(new ToolRow("Worst 5%", $"{p95:0} ms", "This is the one you feel — the spike, not the average.", p95 > median * 2 + 20 ? "warn" : ""));
        rows.Add(new ToolRow("Jitter", $"{jitter:0.0} ms", "How much consecutive packets differ. Above about 10 ms is what makes hit registration feel wrong.", jitter > 15 ? "bad" : jitter > 8 ? "warn" : "good"));
        rows.Add(new ToolRow("Loss", $"{lossPct:0.0}% ({lost} of {count})", null, lossPct > 2 ? "bad" : lossPct > 0 ? "warn" : "good"));

        // Rows already show any loss above 0% as "warn"; only loss above 2% becomes a finding.
        // With 40 pings that means 1 lost (2.5%) is enough.
        if (lossPct > 2)
            findings.Add(new HealthItem("loss", HealthLevel.Bad, $"{lossPct:0}% packet loss",
                "Loss above about 1% is what produces rubber-banding and shots that do not register. On Wi-Fi, try a cable before blaming the ISP — it is the answer more often than not."));
        if (jitter > 15)
            findings.Add(new HealthItem("jitter", HealthLevel.Bad, $"Jitter is {jitter:0} ms",
                "Your latency is not stable. A steady 80 ms plays better than an unstable 40 ms, because the game's prediction can compensate for a constant delay and cannot compensate for a varying one. " +
                "Common causes: Wi-Fi, a busy household connection, or an ISP-side buffer."));
        if (p95 > median * 2 + 20)
            findings.Add(new HealthItem("spikes", HealthLevel.Warning, "Your connection spikes",
                $"Median is {median:0} ms but the worst 5% are {p95:0} ms. Something on the line is " +
                "buffering — usually another device downloading, or an ISP router with bufferbloat."));

        return new ToolOutcome("packet-loss", "Packet loss & jitter", Toolbox.Worst(findings),
            $"{median:0} ms median · {jitter:0.0} ms jitter · {lossPct:0.0}% loss over {count} packets.", rows, findings);
    }

    // ---- Hop-by-hop route ---------------------------------------------------

    private static readonly Regex HopLine = new(@"^\s*(\d+)\s+(.+)$", RegexOptions.Compiled);

    public static async Task<ToolOutcome> RouteAsync(CancellationToken ct)
    {
        // -d skips name lookups, -w 800 waits 800 ms per reply, and -h 20 stops after 20 hops.
        var result = await Shell.RunAsync("tracert", $"-d -w 800 -h 20 {Target}", 60000, ct);
        var text = result.StdOut;

        var rows = new List<ToolRow>();
        var findings = new List<HealthItem>();

        double previous = 0, gateway = 0;
        // Only lines that begin with a hop number match HopLine, so the header and footer text of
        // tracert are skipped.
        foreach (var line in text.Split('\n'))
        {
            var m = HopLine.Match(line.TrimEnd('\r'));
            if (!m.Success) continue;
            var hop = int.Parse(m.Groups[1].Value);

            var rest = m.Groups[2].Value.Trim();
            // tracert prints three probe times per hop, or * when the hop stayed silent.
            var times = Regex.Matches(rest, @"(\d+)\s*ms").Cast<Match>().Select(x => double.Parse(x.Groups[1].Value)).ToList();
            // The address is whatever token comes last on the line. The check below drops it when
            // that token is not an IP address, such as a time or the end of "Request timed out.".
            var addr = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";

            // The best of the probe times stands for the hop. -1 marks a hop where every probe
            // timed out, and such a hop is displayed as "no reply".
            double ms = times.Count == 0 ? -1 : times.Min();
            if (hop == 1 && ms > 0) gateway = ms;

            // The interesting number on a route is not the absolute latency, it is where
            // the jump happens.
            var delta = ms > 0 && previous > 0 ? ms - previous : 0;
            // previous only advances on hops that replied, so a silent hop in between does not
            // hide a jump. For example, 20 ms at hop 3, silence at hop 4 and 90 ms at hop 5 gives
            // a delta of 70 at hop 5.
            if (ms > 0) previous = ms;

            // The address column is filled only when the last token parses as an IP address. -d
            // keeps hostnames out of the output, so a real address is usually the last token.
            rows.Add(new ToolRow($"Hop {hop}", ms < 0 ? "no reply" : $"{ms:0} ms", System.Net.IPAddress.TryParse(addr, out _) ? addr : null,
                delta > 60 ? "warn" : ms < 0 ? "" : "good"));

            // A jump is blamed by position: hops 1 and 2 are the local network, hops 3 and 4 are
            // the ISP, and anything later is the wider internet.
            if (delta > 60)
                findings.Add(new HealthItem($"hop{hop}", HealthLevel.Info, $"Latency jumps {delta:0} ms at hop {hop}",
                    hop <= 2 ? "That is inside your own house — your router or the link to it." :
                    hop <= 4 ? "That is your ISP's local network. Worth quoting to them." :
                    "That is out on the wider internet, past anything you or your ISP control. A jump this far out is usually just distance."));
        }

        // gateway stays 0 when hop 1 never replied, so no router finding is made for a silent
        // first hop.
        if (gateway > 10)
            findings.Add(new HealthItem("gateway", HealthLevel.Warning, $"Your own router answers in {gateway:0} ms",
                "The first hop is the device in your house. Anything above about 5 ms there is Wi-Fi, a powerline adapter, or a router that is struggling — and every millisecond of it is added to every game you play."));

        return new ToolOutcome("route-hops", "Route to the server", Toolbox.Worst(findings),
            rows.Count == 0 ? "The trace returned nothing — tracert may be blocked on this network." : $"{rows.Count} hops to {Target}. First hop {gateway:0} ms.",
            rows, findings);
    }

    // ---- Wi-Fi quality ------------------------------------------------------

    public static async Task<ToolOutcome> WifiAsync(CancellationToken ct)
    {
        var result = await Shell.RunAsync("netsh", "wlan show interfaces", 20000, ct);
        var text = result.All;

        // Empty output is treated the same as having no wireless adapter: the machine is reported
        // as wired with a Good level.
        if (text.Contains("no wireless interface", StringComparison.OrdinalIgnoreCase) || text.Trim().Length == 0)
        {
            return new ToolOutcome("wifi-quality", "Wi-Fi quality", HealthLevel.Good,
                "No wireless adapter — this machine is on a cable, which is the right answer.",
                new List<ToolRow> { new("Connection", "wired") }, new List<HealthItem>());
        }

        // netsh prints "Key : value"; take the first non-empty value under a matching label.
        string? Field(params string[] names)
        {
            foreach (var line in text.Split('\n'))
            {
                // Splitting only at the first colon keeps values that contain colons, such as
                // hardware addresses, whole.
                var parts = line.Split(':', 2);
                if (parts.Length < 2) continue;
                var label = parts[0].Trim();
                // The label must equal a name exactly, ignoring case, so "BSSID" does not match
                // "SSID".
                if (!names.Any(n => label.Equals(n, StringComparison.OrdinalIgnoreCase))) continue;
                var value = parts[1].Trim();
                if (value.Length > 0) return value;
            }
            return null;
        }

        var ssid = Field("SSID");
        var state = Field("State");

        // An adapter that is present but not connected means Wi-Fi is not in use here.
        if (ssid is null || (state?.StartsWith("disconnect", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            return new ToolOutcome("wifi-quality", "Wi-Fi quality", HealthLevel.Good,
                "There is a wireless adapter, but it is not connected to anything — this machine is on a cable, which is the right answer.",
                new List<ToolRow>
                {
                    new("Wireless adapter", "present"),
                    new("State", state ?? "not connected"),
                    new("Connection in use", "wired", "Nothing to fix — a cable beats Wi-Fi for games every time.", "good"),
                },
                new List<HealthItem>());
        }
        var signal = Field("Signal");
        var channel = Field("Channel");
        var radio = Field("Radio type");
        var band = Field("Band");
        var rxRate = Field("Receive rate (Mbps)", "Receive rate");
        var txRate = Field("Transmit rate (Mbps)", "Transmit rate");

        // "82%" parses to 82, which is "good" (75 and up). Values from 55 to 74 are "warn" and
        // anything lower is "bad"; -1 means the value was missing or unreadable and gets no tag.
        int sig = int.TryParse(signal?.TrimEnd('%'), out var s) ? s : -1;
        // The band netsh reports wins. Without one, channels 1 to 14 are treated as 2.4 GHz and
        // anything higher as 5 GHz. A value of -1 means the channel is unknown.
        int chan = int.TryParse(channel, out var c) ? c : -1;
        // Example: with no Band line, channel 36 gives "5 GHz" and channel 6 gives "2.4 GHz".
        var bandName = band ?? (chan > 14 ? "5 GHz" : chan > 0 ? "2.4 GHz" : "unknown");
        var twoFour = bandName.StartsWith("2.4");

        var rows = new List<ToolRow>
        {
            new("Network", ssid ?? "unknown"),
            new("Signal", signal ?? "unknown", null, sig < 0 ? "" : sig >= 75 ? "good" : sig >= 55 ? "warn" : "bad"),
            new("Band", bandName,
                twoFour ? "2.4 GHz is shared with every microwave and neighbour on the street." : null,
                twoFour ? "warn" : "good"),
            new("Channel", channel ?? "unknown"),
            new("Radio type", radio ?? "unknown"),
            new("Link rate", (rxRate ?? "?") + " / " + (txRate ?? "?") + " Mbps", "Receive / transmit."),
        };

        // The Wi-Fi warning is added for every connected adapter, whatever its signal or band.
        var findings = new List<HealthItem>
        {
            new("wifi", HealthLevel.Warning, "You are playing over Wi-Fi",
                "Wi-Fi does not have a stable latency floor — it retransmits silently, and every retransmission is jitter your game cannot predict around. " +
                "A cable is worth more than every network tweak in this app combined. If a cable is genuinely impossible, 5 GHz on a quiet channel is the next best thing."),
        };
        // The signal finding starts below 60%, a different cut-off from the row colours above.
        if (sig is >= 0 and < 60)
            findings.Add(new HealthItem("signal", HealthLevel.Warning, $"Signal is only {sig}%",
                "Below about 60% the adapter starts dropping to slower, more robust rates and retransmitting more. Move closer to the router, or move the router."));
        if (twoFour)
            findings.Add(new HealthItem("band", HealthLevel.Warning, "You are on the 2.4 GHz band",
                "2.4 GHz reaches further and is shared with every other router, microwave and Bluetooth device nearby. If your router offers a 5 GHz or 6 GHz network, join that one instead — shorter range, far less interference."));

        // The level is Warning for any connected Wi-Fi, set directly rather than worked out from
        // the findings.
        return new ToolOutcome("wifi-quality", "Wi-Fi quality", HealthLevel.Warning,
            $"Connected to {ssid ?? "a network"} at {signal ?? "unknown"} signal on {(bandName == "unknown" ? "an unknown band" : bandName)}.",
            rows, findings);
    }

    // ---- DNS resolver race --------------------------------------------------

    public static async Task<ToolOutcome> DnsRaceAsync(CancellationToken ct)
    {
        var results = await NetworkTester.BenchmarkDnsAsync(ct);

        // Only resolvers that answered at least once are ranked. Resolvers that never answered
        // still get a row, but they are sorted last through double.MaxValue.
        var ranked = results.Where(r => r.Answered > 0).OrderBy(r => r.AverageMs).ToList();
        // The "good" tag goes to the first row only when that resolver answered; if none answered,
        // no row is tagged.
        var rows = results.OrderBy(r => r.Answered == 0 ? double.MaxValue : r.AverageMs).Select((r, i) =>
            new ToolRow(r.Name,
                r.Answered == 0 ? "no answer" : $"{r.AverageMs:0} ms",
                r.Server + (r.Answered < r.Queries ? $" · {r.Answered}/{r.Queries} answered" : ""),
                r.Answered == 0 ? "" : i == 0 ? "good" : "")).ToList();

        var findings = new List<HealthItem>();
        // At least two resolvers that answered are needed for a gap. For example, 12 ms versus 50
        // ms gives a 38 ms gap, which is over 30 and adds the finding.
        if (ranked.Count >= 2)
        {
            var fastest = ranked[0];
            var slowest = ranked[^1];
            var gap = slowest.AverageMs - fastest.AverageMs;
            if (gap > 30)
                findings.Add(new HealthItem("dns", HealthLevel.Info, $"{fastest.Name} is {gap:0} ms faster than the slowest resolver here",
                    "To be clear about what this does and does not do: changing your DNS does not change your ping in a match, because the game connects by address once and stays connected. " +
                    "What it changes is how fast pages, launchers and matchmaking lookups start. Set it on your adapter: " + fastest.Server + "."));
        }

        return new ToolOutcome("dns-race", "DNS resolver race", Toolbox.Worst(findings),
            ranked.Count == 0 ? "No resolver answered — something is blocking DNS on this network." : $"Fastest: {ranked[0].Name} at {ranked[0].AverageMs:0} ms.",
            rows, findings);
    }
}
