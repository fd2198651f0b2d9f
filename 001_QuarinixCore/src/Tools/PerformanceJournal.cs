using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quarinix.Core.Tools;

/// <summary>
/// A trend line for a game across logged sessions — the projection the Session Timeline is
/// really for: FPS falling or climbing over time.
/// </summary>
public sealed record JournalTrend(string Game, int Sessions, double FirstAvgFps, double LatestAvgFps,
    double BestAvgFps, double ChangePercent, DateTime FirstAt, DateTime LatestAt);

/// <summary>
/// A local, append-only timeline of what happened — sessions, tests, changes, captures — so
/// improvement can be seen rather than remembered. Nothing leaves the machine. Bounded, so it
/// never grows without limit.
/// </summary>
public static class PerformanceJournal
{
    /// <summary>
    /// Cap on stored entries. Because new entries go to index 0, trimming drops the oldest.
    /// </summary>
    private const int MaxEntries = 500;
    private static readonly JsonSerializerOptions J = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
    private static readonly object Lock = new();

    private static string FilePath => Path.Combine(AppPaths.ProgramData, "journal.json");

    /// <summary>Load the timeline, newest first.</summary>
    public static List<JournalEntry> Load()
    {
        try
        {
            if (!System.IO.File.Exists(FilePath)) return new();
            // A missing, unreadable or malformed file, or a literal JSON null, all give an empty
            // list, so the next Add overwrites a corrupt file with just the new entry.
            return JsonSerializer.Deserialize<List<JournalEntry>>(System.IO.File.ReadAllText(FilePath), J) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>Append one entry (prepended), trimming to the bounded size.</summary>
    public static void Add(JournalEntry entry)
    {
        // Load, insert, trim and write run under one lock so concurrent Adds in this process don't
        // overwrite each other's entries.
        lock (Lock)
        {
            var all = Load();
            all.Insert(0, entry);
            if (all.Count > MaxEntries) all = all.Take(MaxEntries).ToList();
            try { System.IO.File.WriteAllText(FilePath, JsonSerializer.Serialize(all, J)); } catch { /* not fatal */ }
        }
    }

    /// <summary>Convenience: record something that just happened.</summary>
    public static void Record(JournalKind kind, string title, string detail, string? game = null,
        double? avgFps = null, double? lowFps = null)
        => Add(new JournalEntry(DateTime.Now, kind, title, detail, game, avgFps, lowFps));

    /// <summary>
    /// FPS trends per game across every logged session — average falling or climbing over time,
    /// which is the actual value of a journal. Oldest point to latest only; the honest
    /// description of movement between them.
    /// </summary>
    public static List<JournalTrend> Trends()
    {
        // Entries with no FPS or a non-positive one, or no game, are excluded. Game names group
        // case-insensitively, and the key keeps the first spelling met.
        var perGame = Load().Where(e => e.AvgFps is > 0 && !string.IsNullOrWhiteSpace(e.Game))
            .GroupBy(e => e.Game!, StringComparer.OrdinalIgnoreCase);

        var result = new List<JournalTrend>();
        foreach (var g in perGame)
        {
            var byTime = g.OrderBy(e => e.At).ToList();
            if (byTime.Count < 2) continue;                       // can't show movement from one
            var first = byTime.First();
            var latest = byTime.Last();
            var best = byTime.Max(e => e.AvgFps!.Value);
            // ChangePercent compares latest to first, not to best. For example, first 60 and
            // latest 72 give (72-60)/60*100 = 20.0.
            result.Add(new JournalTrend(
                g.Key,
                byTime.Count,
                Math.Round(first.AvgFps!.Value, 1),
                Math.Round(latest.AvgFps!.Value, 1),
                Math.Round(best, 1),
                first.AvgFps!.Value <= 0 ? 0 : Math.Round((latest.AvgFps!.Value - first.AvgFps!.Value) / first.AvgFps!.Value * 100, 1),
                first.At, latest.At));
        }
        // Games with equal session counts keep their grouping order, because OrderByDescending is
        // stable.
        return result.OrderByDescending(t => t.Sessions).ToList();   // most-played first
    }

    /// <summary>Clear the timeline.</summary>
    public static bool Clear()
    {
        lock (Lock)
        {
            // Returns true also when there was no file to delete.
            try { if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath); return true; }
            catch { return false; }
        }
    }
}
