/*
 * Builds a machine fingerprint from four registry values and the processor count, joined with '|'
 * and hashed with SHA-256, and caches it for later calls. Pretty shows the first 16 characters of
 * that hash in four groups separated by dashes.
 */
using System.Security.Cryptography;
using System.Text;
using Quarinix.Core.Win;

namespace Quarinix.Core.Licensing;

public static class Hwid
{
    private static string? _cached;
    public static string Get()
    {
        if (_cached is not null) return _cached;
        var parts = new[]
        {
            RegistryHelper.ReadString(RegRoot.HKLM, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid") ?? "",
            RegistryHelper.ReadString(RegRoot.HKLM, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") ?? "",
            RegistryHelper.ReadString(RegRoot.HKLM, @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct") ?? "",
            RegistryHelper.ReadString(RegRoot.HKLM, @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer") ?? "",
            Environment.ProcessorCount.ToString(),
        };
        var raw = string.Join("|", parts);
        // The 32-byte hash is 64 uppercase hex characters, so keeping 32 characters keeps the
        // first 16 bytes.
        _cached = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 32);
        return _cached;
    }
    public static string Pretty()
    {
        var h = Get();
        return string.Join("-", Enumerable.Range(0, 4).Select(i => h.Substring(i * 4, 4)));
    }
}
