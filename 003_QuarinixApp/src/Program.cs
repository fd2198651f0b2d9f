using System;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;

namespace Quarinix.App;

static class Program
{
    /// <summary>
    /// The Global\ prefix makes the name visible across sessions, so a copy in another session also
    /// counts.
    /// </summary>
    const string InstanceMutex = @"Global\QuarinixBoost.SingleInstance";

    [STAThread]
    static void Main()
    {
        // Single-instance: the close X only hides Quarinix to the tray, so accidental second copies
        // would otherwise stack up. A named mutex guards the original copy; a second launch
        // silently pokes its /api/show and leaves.
        Mutex? mutex = null;
        bool first;
        try { mutex = new Mutex(initiallyOwned: true, InstanceMutex, out first); }
        catch (UnauthorizedAccessException) { first = false; }   // someone else owns a Global\ mutex
        if (!first)
        {
            // This copy never owned the mutex, so it is only disposed, not released.
            mutex?.Dispose();
            WakeExistingCopy();
            return;
        }

        try
        {
            ApplicationConfiguration.Initialize();               // .NET 8 high-DPI + visual styles
            // Run blocks until the form closes, which keeps the mutex held for the whole life of
            // the first copy.
            Application.Run(new MainForm());
        }
        finally
        {
            try { mutex?.ReleaseMutex(); } catch { }
            mutex?.Dispose();
        }
    }

    /// <summary>Asks the running copy to surface its window (its /api/show handler brings the
    /// window back from the tray).
    /// Best effort — if the old copy is mid-start it may not have a port yet, and that's fine.</summary>
    static void WakeExistingCopy()
    {
        try
        {
            // The 3-second timeout caps how long a second launch can hang on an unresponsive copy.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            http.GetAsync($"http://localhost:{MainForm.Port}/api/show").GetAwaiter().GetResult();
        }
        catch { /* no reachable copy — nothing to wake */ }
    }
}
