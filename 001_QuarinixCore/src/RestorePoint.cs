using Quarinix.Core.Win;

namespace Quarinix.Core;

public static class RestorePoint
{
    private static string MarkerFile => System.IO.Path.Combine(AppPaths.State, ".restore-point-created");

    public static bool AlreadyCreated => System.IO.File.Exists(MarkerFile);

    /// <summary>สร้าง System Restore Point (เรียกก่อน apply เป็นชุดเดียว)
    /// คืน null ถ้าสำเร็จ, คืน error message ถ้าไม่สำเร็จ</summary>
    public static async Task<string?> CreateAsync(string description = "Quarinix Boost")
    {
        if (!Elevation.IsAdmin) return "ต้อง Run as Administrator ถึงจะสร้าง Restore Point ได้";

        // Windows 10/11 จำกัดการสร้าง restore point ได้ทุก 24 ชั่วโมง (SystemRestorePointCreationFrequency)
        // ตั้ง key นี้เป็น 0 เพื่อไม่จำกัด
        try { RegistryHelper.Write(RegRoot.HKLM,
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore",
                "SystemRestorePointCreationFrequency", Microsoft.Win32.RegistryValueKind.DWord, 0u); } catch { }

        // net48 throws on an empty path where .NET 8 returns null, so an empty one is passed as null.
        var drive = System.IO.Path.GetPathRoot(Environment.SystemDirectory is "" ? null : Environment.SystemDirectory) ?? "C:\\";
        // This result is not checked; if restore stays off, Checkpoint-Computer fails below and
        // reports it.
        await Shell.RunAsync("powershell.exe",
            $"-NoProfile -NonInteractive -Command \"Enable-ComputerRestore -Drive '{drive}'\"",
            timeoutMs: 60_000);

        // Single quotes are doubled for the PowerShell literal and double quotes dropped so they
        // cannot end the -Command argument; a null description becomes empty.
        var safeDescription = (description ?? "").Replace("'", "''").Replace("\"", "");
        var cp = await Shell.RunAsync("powershell.exe",
            $"-NoProfile -NonInteractive -Command \"Checkpoint-Computer -Description '{safeDescription}' -RestorePointType MODIFY_SETTINGS\"",
            timeoutMs: 180_000);
        if (!cp.Ok)
        {
            // A "disabled" hint wins; otherwise the first non-blank output line is shown.
            var msg = cp.All.Contains("disabled", StringComparison.OrdinalIgnoreCase)
                ? "System Restore ถูกปิดอยู่ในเครื่องนี้"
                : cp.All.Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "ไม่ทราบสาเหตุ";
            return "สร้าง Restore Point ไม่สำเร็จ: " + msg;
        }

        // The marker is written only after a successful checkpoint, and a failed write still
        // returns success.
        try { System.IO.File.WriteAllText(MarkerFile, DateTime.Now.ToString("o")); } catch { }
        return null;
    }
}
