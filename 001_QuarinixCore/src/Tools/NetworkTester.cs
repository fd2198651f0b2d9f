using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Quarinix.Core.Tools;

/// <summary>A server to measure latency against.</summary>
public sealed record PingTarget(string Name, string Host, string Region);

/// <summary>Measured latency and loss for one target.</summary>
public sealed record PingResult(string Name, string Host, string Region,
    double AverageMs, double MinMs, double MaxMs, double JitterMs, int Sent, int Received)
{
    /// <summary>
    /// With the default 10 pings, one lost reply is already 10%, past the 2% limit in Grade. With
    /// no sends this gives 0 instead of dividing by zero.
    /// </summary>
    public double LossPercent => Sent == 0 ? 0 : (double)(Sent - Received) / Sent * 100.0;
    public bool Reachable => Received > 0;

    /// <summary>A plain verdict for someone just picking a server.</summary>
    public string Grade => !Reachable ? "unreachable"
        : LossPercent > 2 ? "packet loss"
        : JitterMs > 15 ? "unstable"
        : AverageMs < 40 ? "excellent"
        : AverageMs < 90 ? "good" : "far away";
}

/// <summary>Whether a resolver answers, and how quickly.</summary>
public sealed record DnsResult(string Name, string Server, double AverageMs, int Answered, int Queries)
{
    public bool Working => Answered > 0;
}

/// <summary>
/// Latency and DNS checks. Plain ICMP and UDP, no service to depend on.
/// </summary>
public static class NetworkTester
{
    /// <summary>
    /// The regions a player actually chooses between, ping-tested rather than shown as a fixed list.
    /// </summary>
    public static IReadOnlyList<PingTarget> DefaultTargets => new[]
    {
        new PingTarget("Cloudflare", "1.1.1.1", "Anycast"),
        new PingTarget("Google", "8.8.8.8", "Anycast"),
        new PingTarget("Steam CDN", "steamcdn-a.akamaihd.net", "CDN"),
        new PingTarget("Riot Games", "riotgames.com", "Global"),
        new PingTarget("Valve Singapore", "162.254.198.1", "Singapore"),
        new PingTarget("Valve Hong Kong", "103.10.125.1", "Hong Kong"),
        new PingTarget("Valve Tokyo", "45.121.185.1", "Tokyo"),
        new PingTarget("Valve Frankfurt", "155.133.248.1", "Frankfurt"),
        new PingTarget("Valve Virginia", "162.254.197.180", "US East"),
    };

    /// <summary>Pings one target several times and reports the spread. Never throws.</summary>
    public static async Task<PingResult> PingAsync(PingTarget target, int count = 10, int timeoutMs = 1500,
        CancellationToken ct = default)
    {
        var samples = new List<double>();
        var sent = 0;
        using var ping = new System.Net.NetworkInformation.Ping();

        for (var i = 0; i < count && !ct.IsCancellationRequested; i++)
        {
            // Counted before the try, so a send that throws still counts as sent and lost.
            sent++;
            try
            {
                // Cancellation is checked only between pings, so one send can still wait up to
                // timeoutMs.
                var reply = await ping.SendPingAsync(target.Host, timeoutMs);
                if (reply.Status == IPStatus.Success)
                    samples.Add(reply.RoundtripTime);
            }
            catch
            {
                // One lost packet is loss, not a crash.
            }
            try { await Task.Delay(120, ct); } catch { break; }
        }

        if (samples.Count == 0)
            return new PingResult(target.Name, target.Host, target.Region, 0, 0, 0, 0, sent, 0);

        // Jitter: the mean gap between consecutive samples - how much it wobbles, not the average.
        var jitter = 0.0;
        // Samples 20, 30 and 25 give gaps of 10 and 5, so jitter is 7.5. A single sample leaves it
        // at 0.
        for (var i = 1; i < samples.Count; i++)
            jitter += Math.Abs(samples[i] - samples[i - 1]);
        if (samples.Count > 1) jitter /= samples.Count - 1;

        return new PingResult(target.Name, target.Host, target.Region,
            Math.Round(samples.Average(), 1), samples.Min(), samples.Max(), Math.Round(jitter, 1), sent, samples.Count);
    }

    /// <summary>Pings every target, slowest-last, so the fastest choices read first.</summary>
    public static async Task<List<PingResult>> PingAllAsync(IEnumerable<PingTarget>? targets = null, int count = 10,
        CancellationToken ct = default)
    {
        // Each PingAsync owns its own Ping and awaits one send at a time, so all targets can run
        // at once.
        var tasks = (targets ?? DefaultTargets).ToList().Select(t => PingAsync(t, count, ct: ct)).ToList();
        // Unreachable targets sort last, and ties keep their input order.
        return (await Task.WhenAll(tasks))
            .OrderBy(r => r.Reachable ? r.AverageMs : double.MaxValue).ToList();
    }

    // --- DNS ------------------------------------------------------------------

    /// <summary>Public resolvers worth comparing - which answers fastest for where the player is.
    /// The list is the config's <see cref="QuarinixConfig.DnsServers"/>.</summary>
    public static IReadOnlyList<(string Name, string Server)> DnsServers =>
        QuarinixConfig.Load().DnsServers.Select(kv => (kv.Key, kv.Value)).ToList();

    private static readonly string[] TestDomains =
        { "steamcommunity.com", "riotgames.com", "epicgames.com", "discord.com", "cloudflare.com" };

    /// <summary>Times a handful of lookups against each resolver, so the fastest choice is obvious.</summary>
    public static async Task<List<DnsResult>> BenchmarkDnsAsync(CancellationToken ct = default)
    {
        var results = new List<DnsResult>();

        foreach (var (name, server) in DnsServers)
        {
            var times = new List<double>();
            foreach (var domain in TestDomains)
            {
                // Once cancelled, the remaining resolvers are still listed, with nothing answered.
                if (ct.IsCancellationRequested) break;
                var ms = await QueryAsync(server, domain, ct);
                // -1 marks a failed query; only answered queries enter the average.
                if (ms >= 0) times.Add(ms);
            }

            results.Add(new DnsResult(name, server,
                times.Count > 0 ? Math.Round(times.Average(), 1) : 0, times.Count, TestDomains.Length));
        }

        // A resolver that cannot answer at all goes last, whatever its name.
        return results.OrderBy(r => r.Working ? r.AverageMs : double.MaxValue).ToList();
    }

    /// <summary>
    /// One raw DNS query over UDP - port 53 to a public resolver.
    /// </summary>
    private static async Task<double> QueryAsync(string server, string domain, CancellationToken ct)
    {
        try
        {
            using var udp = new UdpClient();
            udp.Client.ReceiveTimeout = 2000;
            // The server must be a literal IP address; anything else throws and ends as -1.
            // Connecting UDP only fixes the peer; nothing is sent yet.
            udp.Connect(System.Net.IPAddress.Parse(server), 53);

            var query = BuildQuery(domain);
            var sw = Stopwatch.StartNew();
            await udp.SendAsync(query, query.Length);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(2000);
            var receive = udp.ReceiveAsync();
            // Caller cancellation ends the delay early, so WhenAny returns the delay and this
            // gives -1 rather than throwing.
            if (await Task.WhenAny(receive, Task.Delay(2000, cts.Token)) != receive) return -1;

            var reply = await receive;
            sw.Stop();
            // The low four bits of the fourth header byte are the response code; zero means it resolved.
            if (reply.Buffer.Length < 4 || (reply.Buffer[3] & 0x0F) != 0) return -1;
            return sw.Elapsed.TotalMilliseconds;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>A standard A-record query, built by hand - small and with no DNS dependency to ship.</summary>
    private static byte[] BuildQuery(string domain)
    {
        var labels = domain.Split('.');
        // The header: ID 0x1234, flags 0x0100 asking for recursion, one question, and no answer,
        // authority or additional records.
        var q = new List<byte> { 0x12, 0x34, 0x01, 0x00, 0x00, 0x01, 0, 0, 0, 0, 0, 0 };
        foreach (var label in labels)
        {
            // Each label goes out as its length byte followed by its text, so "discord.com"
            // becomes 7 discord 3 com 0.
            q.Add((byte)label.Length);
            q.AddRange(System.Text.Encoding.ASCII.GetBytes(label));
        }
        q.Add(0);
        q.AddRange(new byte[] { 0x00, 0x01 }); // QTYPE A
        q.AddRange(new byte[] { 0x00, 0x01 }); // QCLASS IN
        return q.ToArray();
    }
}
