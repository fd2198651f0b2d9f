// STAND-IN for PresentMon (the frame-capture tool the user drops into Quarinix's tools folder),
// which is Windows-only. Not part of Quarinix. It takes the arguments PresentMonBench passes
// (-process_name, -timed, -output_file, -terminate_after_timed), and for as long as a process of
// that name runs within the capture time it paces its own present loop at
// $PRESENTMON_STANDIN_FPS (default 144) and writes one CSV row per frame with the interval it
// really measured. No process, no rows.
using System.Diagnostics;
using System.Globalization;

var arguments = args.ToList();
string? Arg(string name) => arguments.IndexOf(name) is var i and >= 0 && i + 1 < arguments.Count ? arguments[i + 1] : null;

var exe = Arg("-process_name") ?? "";
var name = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe;
var seconds = double.Parse(Arg("-timed") ?? "10", CultureInfo.InvariantCulture);
var output = Arg("-output_file") ?? "presentmon.csv";
var fps = double.TryParse(Environment.GetEnvironmentVariable("PRESENTMON_STANDIN_FPS"), NumberStyles.Float,
    CultureInfo.InvariantCulture, out var f) && f > 0 ? f : 144;

using var csv = new StreamWriter(output);
csv.WriteLine("Application,ProcessID,TimeInSeconds,MsBetweenPresents");

var clock = Stopwatch.StartNew();
var frame = TimeSpan.FromSeconds(1 / fps);
var last = clock.Elapsed;
var lookedAt = TimeSpan.FromSeconds(-1);
Process? target = null;
while (clock.Elapsed.TotalSeconds < seconds)
{
    // The process list is read twice a second, not every frame, so the lookup does not pace the loop.
    if (clock.Elapsed - lookedAt > TimeSpan.FromMilliseconds(500))
    {
        target = Process.GetProcessesByName(name).FirstOrDefault();
        lookedAt = clock.Elapsed;
    }
    if (target is null)
    {
        Thread.Sleep(100);
        last = clock.Elapsed;
        continue;
    }
    // Wait for the next frame's slot, then record how long the frame really took.
    var next = last + frame;
    while (clock.Elapsed < next)
    {
        var left = next - clock.Elapsed;
        if (left > TimeSpan.FromMilliseconds(2)) Thread.Sleep(left - TimeSpan.FromMilliseconds(1));
    }
    var now = clock.Elapsed;
    csv.WriteLine(FormattableString.Invariant(
        $"{exe},{target.Id},{now.TotalSeconds:0.000000},{(now - last).TotalMilliseconds:0.0000}"));
    last = now;
}
Console.WriteLine($"Captured {exe} for {seconds} s into {output}");
