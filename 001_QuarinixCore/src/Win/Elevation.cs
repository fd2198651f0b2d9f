using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace Quarinix.Core.Win;

public static class Elevation
{
    public static bool IsAdmin
    {
        get
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    /// <summary>Starts this program again with the UAC prompt. False when the user refuses it.</summary>
    public static bool RelaunchAsAdmin(string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo(Environment.GetCommandLineArgs()[0], arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            return Process.Start(psi) is not null;
        }
        catch (Win32Exception) { return false; }
        catch (InvalidOperationException) { return false; }
    }
}
