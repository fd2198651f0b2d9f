/*
 * Builds a self-contained HTML page that summarises a session, then writes it to disk. Build takes
 * the machine details from SystemInfo and compares the two bench captures when both are present.
 * It also lists each tweak result and returns the whole page as one string. Save writes that
 * string to a timestamped file under AppPaths.Bench and returns its path. Game, tweak name, tweak
 * detail and machine strings pass through Escape before entering the markup.
 */
using System.Text;
using Quarinix.Core.Bench;
using Quarinix.Core.Hardware;

namespace Quarinix.Core.Tools;

/// <summary>One-page proof of work.</summary>
public static class SessionReport
{
    public static string Build(BoostReport? boost, BenchResult? before, BenchResult? after,
        IReadOnlyList<(string name, string detail, string state)> results)
    {
        var summary = SystemInfo.Get();
        var sb = new StringBuilder();
        // The comparison exists only when both captures are given; with just one of them the
        // report shows the "No measurement" panel instead of a half-filled table.
        var cmp = before != null && after != null ? new BenchComparison(before, after) : null;

        // The $$ prefix makes single braces literal, so the CSS rules need no escaping; only the
        // double-brace hole, the local generation time, is interpolated.
        sb.Append($$"""
<!doctype html>
<html lang="en"><head><meta charset="utf-8">
<title>Quarinix session report</title>
<style>
  :root { --bg:#080b0c; --panel:#141a1d; --line:#26313a; --text:#e9f2ec; --muted:#8fa2a5;
           --green:#2fe08a; --purple:#8b5cf6; --pink:#ff5fa8; }
  * { box-sizing:border-box; }
  body { margin:0; padding:40px 20px; background:var(--bg); color:var(--text);
          font-family:'Segoe UI','Noto Sans Thai',system-ui,sans-serif; line-height:1.6; }
  .wrap { max-width:840px; margin:0 auto; }
  h1 { font-size:28px; margin:0 0 4px;
        background:linear-gradient(110deg,var(--green),var(--purple) 60%,var(--pink));
        -webkit-background-clip:text; background-clip:text; color:transparent; }
  .sub { color:var(--muted); margin:0 0 28px; }
  .panel { background:var(--panel); border:1px solid var(--line); border-radius:14px;
            padding:20px; margin-bottom:16px; }
  h2 { font-size:16px; margin:0 0 12px; }
  table { width:100%; border-collapse:collapse; font-size:14px; }
  td, th { text-align:left; padding:8px 10px; border-bottom:1px solid var(--line); }
  th { color:var(--muted); font-size:12px; text-transform:uppercase; letter-spacing:.5px; }
  .stats { display:grid; grid-template-columns:repeat(auto-fit,minmax(150px,1fr)); gap:12px; }
  .stat { background:#0e1315; border:1px solid var(--line); border-radius:12px;
           padding:14px; text-align:center; }
  .stat .n { font-size:26px; font-weight:800; }
  .stat .l { font-size:12px; color:var(--muted); }
  .up { color:var(--green); } .down { color:#ff5c72; }
  .tag { font-size:11px; padding:2px 8px; border-radius:99px; border:1px solid var(--line); color:var(--muted); }
  .tag.ok { color:var(--green); } .tag.warn { color:#ffc857; } .tag.bad { color:#ff5c72; }
  footer { color:var(--muted); font-size:12px; margin-top:24px; }
</style></head><body><div class="wrap">
<h1>Quarinix session report</h1>
<p class="sub">{{DateTime.Now:dddd d MMMM yyyy, HH:mm}}</p>
""");

        if (cmp is not null)
        {
            // Zero counts as a gain. An AvgGainPercent of 0 gives class "up" and "+0.0%". A value
            // of -3.2 gives "down" and an empty sign, because the number prints its own minus as
            // "-3.2%".
            var cls = cmp.AvgGainPercent >= 0 ? "up" : "down";
            var sign = cmp.AvgGainPercent >= 0 ? "+" : "";
            // The null-forgiving operators hold because cmp is only built when before and after
            // are both non-null. Figures use the 0.0 format, so 143.27 shows as 143.3.
            sb.Append($"""

<div class="panel">
  <h2>Measured with PresentMon — {Escape(after!.Game)}</h2>
  <div class="stats">
    <div class="stat"><div class="n">{before!.AvgFps:0.0}</div><div class="l">avg FPS before</div></div>
    <div class="stat"><div class="n">{after!.AvgFps:0.0}</div><div class="l">avg FPS after</div></div>
    <div class="stat"><div class="n {cls}">{sign}{cmp.AvgGainPercent:0.0}%</div><div class="l">average</div></div>
    <div class="stat"><div class="n {(cmp.LowGainPercent >= 0 ? "up" : "down")}">{(cmp.LowGainPercent >= 0 ? "+" : "")}{cmp.LowGainPercent:0.0}%</div><div class="l">1% low</div></div>
  </div>
  <table style="margin-top:14px">
    <tr><th>Metric</th><th>Before</th><th>After</th></tr>
    <tr><td>Average FPS</td><td>{before.AvgFps:0.0}</td><td>{after.AvgFps:0.0}</td></tr>
    <tr><td>1% low</td><td>{before.OnePercentLowFps:0.0}</td><td>{after.OnePercentLowFps:0.0}</td></tr>
    <tr><td>0.1% low</td><td>{before.PointOnePercentLowFps:0.0}</td><td>{after.PointOnePercentLowFps:0.0}</td></tr>
    <tr><td>Worst frame</td><td>{before.MaxFrameTimeMs:0.0} ms</td><td>{after.MaxFrameTimeMs:0.0} ms</td></tr>
    <tr><td>Frames captured</td><td>{before.Frames}</td><td>{after.Frames}</td></tr>
  </table>
</div>
""");
        }
        else
        {
            sb.Append("""

<div class="panel">
  <h2>No measurement</h2>
  <p style="color:var(--muted);margin:0">This session has no before/after capture, so no FPS figure is claimed.
  Run a capture before boosting and another afterwards to get real numbers.</p>
</div>
""");
        }

        // With an empty list the whole panel, heading included, is left out.
        if (results.Count > 0)
        {
            sb.Append("""

<div class="panel">
  <h2>What was changed</h2>
  <table><tr><th>Tweak</th><th>Result</th><th></th></tr>
""");
            foreach (var (name, detail, state) in results)
            {
                // Matching is exact and case-sensitive. Any other state, such as "applied", gets
                // no extra class and renders in the plain grey tag style.
                var tag = state switch { "Applied" or "Reverted" => "ok", "Blocked" => "warn", "Failed" => "bad", _ => "" };
                sb.Append($"<tr><td>{Escape(name)}</td><td style=\"color:var(--muted)\">{Escape(detail)}</td>" +
                          $"<td><span class=\"tag {tag}\">{state}</span></td></tr>");
            }
            sb.Append("</table></div>");
        }

        // Memory is held in megabytes and shown in gigabytes: 16384 / 1024.0 prints 16.0 GB.
        // Display is the one field given a fallback before Escape. With no boost report, the
        // Profile cell shows a dash.
        sb.Append($"""

<div class="panel">
  <h2>Machine</h2>
  <table>
    <tr><td>Windows</td><td>{Escape(summary.Windows)}</td></tr>
    <tr><td>CPU</td><td>{Escape(summary.Cpu)} ({summary.Cores} threads)</td></tr>
    <tr><td>GPU</td><td>{Escape(summary.Gpu)} · driver {Escape(summary.GpuDriver)}</td></tr>
    <tr><td>Memory</td><td>{summary.RamTotalMb / 1024.0:0.0} GB</td></tr>
    <tr><td>Display</td><td>{Escape(summary.Display ?? "unknown")}</td></tr>
    <tr><td>Profile</td><td>{boost?.Profile.ToString() ?? "—"}</td></tr>
  </table>
</div>

<footer>Generated by Quarinix Boost. Every figure above was measured on this machine; nothing is estimated.</footer>
</div></body></html>
""");
        return sb.ToString();
    }

    public static string Save(string html)
    {
        // The name is stamped to the second, so two saves in the same second target one file and
        // File.WriteAllText replaces the first.
        var path = Path.Combine(AppPaths.Bench, $"report-{DateTime.Now:yyyyMMdd-HHmmss}.html");
        File.WriteAllText(path, html, Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// The ampersand is replaced first; done later, it would turn the &amp;lt; just produced into
    /// &amp;amp;lt;. For example, a&lt;b &amp; "c" becomes a&amp;lt;b &amp;amp;
    /// &amp;quot;c&amp;quot;.
    /// </summary>
    private static string Escape(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;")
        .Replace(">", "&gt;").Replace("\"", "&quot;");
}
