namespace Quarinix.Core.Tools;

/// <summary>One ping, timed.</summary>
public sealed record NetworkTick(DateTime At, double Ms, bool Lost);

/// <summary>
/// Where a session stands right now: enough to draw the graph and say what you are sitting on.
/// </summary>
/// <param name="Running">A pinger task is alive.</param>
/// <param name="Host">What is being pinged.</param>
/// <param name="Name">The display name of the target.</param>
/// <param name="Sent">How many pings have been attempted in total.</param>
/// <param name="Lost">How many of those got no reply.</param>
/// <param name="CurrentMs">The most recent reply ms — 0 when the last one was lost.</param>
/// <param name="AverageMs">The mean over every reply in the window.</param>
/// <param name="MinMs">The fastest reply in the window.</param>
/// <param name="MaxMs">The slowest reply in the window.</param>
/// <param name="JitterMs">Mean change between consecutive replies — how much the ping wanders.</param>
/// <param name="Spikes">Replies that came back more than 2.5× the running average of that window —
/// the rubber-banding you actually feel in a game.</param>
/// <param name="SecondsElapsed">How long the session has been running.</param>
public sealed record NetworkSession(
    bool Running,
    string Host,
    string Name,
    int Sent,
    int Lost,
    double CurrentMs,
    double AverageMs,
    double MinMs,
    double MaxMs,
    double JitterMs,
    int Spikes,
    double SecondsElapsed,
    IReadOnlyList<double> Recent,
    string Grade,
    string? Error)
{
    /// <summary>
    /// This is 0 before anything is sent, avoiding a division by zero. For example, 3 lost of 120
    /// sent gives 2.5.
    /// </summary>
    public double LossPercent => Sent == 0 ? 0 : (double)Lost / Sent * 100.0;

    /// <summary>
    /// Keeps the last run's error so the view can still show why a session ended.
    /// </summary>
    public static NetworkSession Idle(string? error = null) =>
        new(false, "", "", 0, 0, 0, 0, 0, 0, 0, 0, 0, [], "not running", error);
}

/// <summary>
/// Watches the connection over a real stretch of time, instead of the single cold ping that
/// <see cref="NetworkTester"/> does.
///
/// One ping every second, for as long as you leave it. The graph shows what your connection is
/// ACTUALLY doing — whether it is rubber-banding, when it spikes, how often it drops a packet —
/// which is the only thing that tells you why a game feels the way it does, and which no score
/// out of 5 can.
/// </summary>
/// <remarks>
/// One ICMP per second is what every ping utility on this machine has always done.
///
/// Runs on its own <c>Task</c> rather than in the UI loop. The view polls <see cref="Read"/>.
/// </remarks>
public sealed class NetworkSessionMonitor : IDisposable
{
    private const int Window = 600; // 10 minutes at 1 s per sample
    private const double SpikeFactor = 2.5;

    private readonly object _lock = new();
    private readonly Queue<NetworkTick> _ticks = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private PingTarget _target = new("", "", "");
    private DateTime _startedAt;
    private int _sent;
    private int _lost;
    private int _spikes;
    private string? _error;

    /// <summary>
    /// False before Start, after Stop (which clears the task), and once the loop has exited.
    /// </summary>
    public bool Running => _loop is { IsCompleted: false };

    public void Start(PingTarget target, int intervalMs = 1000)
    {
        // Stopping first cancels any earlier loop, so a restart begins from zero counts and an
        // empty window.
        Stop();
        lock (_lock)
        {
            _ticks.Clear();
            _sent = _lost = _spikes = 0;
            _error = null;
            _target = target;
            _startedAt = DateTime.UtcNow;
        }

        _cts = new CancellationTokenSource();
        // The target and token are captured here rather than read from the fields, so the loop
        // keeps pinging the host it started with and stops with its own session.
        var token = _cts.Token;
        _loop = Task.Run(() => LoopAsync(target, intervalMs, token));
    }

    private async Task LoopAsync(PingTarget target, int intervalMs, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // One echo at a time.
                var r = await NetworkTester.PingAsync(target, count: 1, timeoutMs: 1200, ct);
                // A lost ping is stored as 0 ms with Lost set. Statistics skip lost ticks, but the
                // graph plots them as 0. A reply that lands after Stop belongs to no session.
                lock (_lock) { if (!ct.IsCancellationRequested) Record(r.Received > 0 ? r.AverageMs : 0, r.Received == 0); }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Other failures become the session error and the loop carries on. That attempt is
                // not counted as sent.
                lock (_lock) { _error = ex.Message; }
            }

            // The delay runs after the ping, so one cycle is the ping time plus intervalMs: up to
            // about 2.2 s with the 1200 ms timeout.
            try { await Task.Delay(intervalMs, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Record(double ms, bool lost)
    {
        lock (_lock)
        {
            _sent++;
            if (lost) { _lost++; }

            if (!lost)
            {
                // A spike is measured against the window BEFORE this sample joins it, so one huge
                // reply cannot hide behind its own weight on the mean.
                var baseline = _ticks.Where(t => !t.Lost).Select(t => t.Ms).ToArray();
                // Spikes only count once there are more than 20 earlier replies. Against a 30 ms
                // baseline, a reply must exceed 75 ms.
                if (baseline.Length > 20 && ms > baseline.Average() * SpikeFactor)
                {
                    _spikes++;
                }
            }

            _ticks.Enqueue(new NetworkTick(DateTime.UtcNow, ms, lost));
            // The window holds at most 600 ticks, lost ones included, while _sent and _lost keep
            // counting across the whole session.
            while (_ticks.Count > Window)
            {
                _ticks.Dequeue();
            }
        }
    }

    public NetworkSession Read()
    {
        lock (_lock)
        {
            if (_loop is null)
            {
                return NetworkSession.Idle(_error);
            }

            var alive = _ticks.Where(t => !t.Lost).Select(t => t.Ms).ToArray();
            var elapsed = Math.Round((DateTime.UtcNow - _startedAt).TotalSeconds, 1);

            // With no replies in the window, the grade reads "starting" before the first ping and
            // "no replies" after it.
            if (alive.Length == 0)
            {
                return new NetworkSession(Running, _target.Host, _target.Name, _sent, _lost,
                    0, 0, 0, 0, 0, 0, elapsed, [], _sent > 0 ? "no replies" : "starting", _error);
            }

            var avg = alive.Average();
            double jitter = 0;
            for (var i = 1; i < alive.Length; i++)
            {
                jitter += Math.Abs(alive[i] - alive[i - 1]);
            }
            // Jitter is the mean absolute step between consecutive replies, ignoring lost ones:
            // 20, 30, 25 gives (10 + 5) / 2 = 7.5 ms.
            jitter = alive.Length > 1 ? jitter / (alive.Length - 1) : 0;

            var loss = _sent == 0 ? 0 : (double)_lost / _sent * 100;

            // The graph gets at most 180 points. A ten-minute session at one sample per second is
            // 600, so older samples are thinned out by a stride.
            var all = _ticks.Select(t => t.Lost ? 0.0 : Math.Round(t.Ms, 1)).ToArray();
            // Integer division: 600 ticks gives stride 3, while 359 gives stride 1 and keeps only
            // the newest 180. Walking back from the newest always includes the latest sample, and
            // Reverse restores time order.
            var stride = Math.Max(1, all.Length / 180);
            var recent = new List<double>(180);
            for (var i = all.Length - 1; i >= 0 && recent.Count < 180; i -= stride)
            {
                recent.Add(all[i]);
            }
            recent.Reverse();

            // CurrentMs is the last tick's time, which is 0 when that ping was lost.
            return new NetworkSession(
                Running, _target.Host, _target.Name,
                _sent, _lost,
                Math.Round(_ticks.LastOrDefault()?.Ms ?? 0, 1),
                Math.Round(avg, 1),
                Math.Round(alive.Min(), 1),
                Math.Round(alive.Max(), 1),
                Math.Round(jitter, 1),
                _spikes, elapsed, recent,
                Grade(loss, jitter, avg, _spikes),
                _error);
        }
    }

    /// <summary>
    /// Checks run in priority order, so loss over 2% hides any jitter or spike verdict. Loss covers
    /// the whole session, while jitter and average cover only the window.
    /// </summary>
    private static string Grade(double loss, double jitter, double avg, int spikes)
    {
        // Loss and jitter are what produce a game that FEELS broken, even at a low average —
        // rubber-banding at 20 ms is worse than a steady 120 ms, and a score that stops at the
        // average never notices.
        if (loss > 2) { return "packet loss — this is what rubber-banding looks like"; }
        if (jitter > 20) { return "unstable — the ping is fine but it will not sit still"; }
        if (spikes > 5) { return "spiky — mostly steady with occasional lag"; }
        if (avg >= 90) { return "playable, but you are far from this server"; }
        return avg >= 40 ? "good" : "excellent";
    }

    public void Stop()
    {
        // Cancel is wrapped so a repeated Stop does not throw. With no session running, this only
        // clears the fields.
        try { _cts?.Cancel(); } catch { }
        _cts?.Dispose();
        _cts = null;
        _loop = null;
    }

    public void Dispose() => Stop();
}
