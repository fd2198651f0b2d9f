using System.Windows.Forms;

namespace Quarinix.App;

/// <summary>What .NET 8 generates for a Windows Forms app: visual styles, GDI+ text off by default.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
