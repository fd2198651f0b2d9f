using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Quarinix.Core.Tools;
using Quarinix.Core.Tweaks;
using Xunit;

namespace Quarinix.Tests;

/// <summary>The toolbox, run on this machine: real figures where Linux has them.</summary>
public class ToolTests
{
    static Task<ToolOutcome> Run(string id) => Toolbox.RunAsync(id);

    /// <summary>Answers every A query on 127.0.0.2:53 with "resolved", until disposed.</summary>
    sealed class LocalResolver : IDisposable
    {
        readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Parse(TestEnv.LocalResolver), 53));
        public int Queries;

        public LocalResolver() => Task.Run(async () =>
        {
            while (true)
            {
                UdpReceiveResult q;
                try { q = await _udp.ReceiveAsync(); } catch { return; }
                Interlocked.Increment(ref Queries);
                var reply = q.Buffer.ToArray();
                reply[2] |= 0x80;   // a response, response code 0
                await _udp.SendAsync(reply, reply.Length, q.RemoteEndPoint);
            }
        });

        public void Dispose() => _udp.Close();
    }

    [Fact]
    public async Task Every_catalogue_tool_answers_with_its_own_id_and_name()
    {
        using var resolver = new LocalResolver();
        foreach (var tool in Toolbox.Catalogue)
        {
            var outcome = await Run(tool.Id);
            Assert.Equal((tool.Id, tool.Name), (outcome.Id, outcome.Name));
            Assert.False(string.IsNullOrWhiteSpace(outcome.Summary));
        }
        Assert.Equal("No such tool.", (await Run("nope")).Summary);
        Assert.False(Toolbox.RunAction("nope").Ok);
        Assert.True(Toolbox.RunAction("free-memory").Ok);
    }

    [Fact]
    public async Task Jitter_hogs_and_big_folders_measure_this_machine()
    {
        var jitter = await Run("dpc-latency");
        Assert.Equal("200", jitter.Rows.Single(r => r.Label == "Wake-ups timed").Value);
        Assert.True(double.Parse(jitter.Rows.Single(r => r.Label == "Worst").Value.Split(' ')[0]) > 0);

        var hog = Path.Combine(TestEnv.NewDir("hog"), "cpuhog");
        File.Copy("/bin/sh", hog);
        Process.Start("chmod", $"+x {hog}")!.WaitForExit();
        using var busy = Process.Start(hog, "-c \"while :; do :; done\"")!;
        try
        {
            var hogs = await Run("process-hogs");
            Assert.Contains(hogs.Rows.Where(r => r.Label.StartsWith("CPU")).Take(10), r => r.Label == "CPU · cpuhog");
        }
        finally { busy.Kill(); }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var big = Directory.CreateDirectory(Path.Combine(home, "BigGames"));
        using (var f = File.Create(Path.Combine(big.FullName, "disk.img"))) f.SetLength(3L << 30);
        try
        {
            var folders = await Run("big-files");
            Assert.Equal((big.FullName, "3.0 GB"), (folders.Rows[0].Label, folders.Rows[0].Value));
        }
        finally { big.Delete(true); }
    }

    [Fact]
    public async Task Pending_restart_and_startup_programs_follow_the_registry()
    {
        const string AutoUpdate = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update";
        const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        Assert.Equal(HealthLevel.Good, (await Run("pending-reboot")).Level);

        hklm.CreateSubKey(AutoUpdate + @"\RebootRequired")!.Close();
        using (var run = hkcu.CreateSubKey(RunKey)!) run.SetValue("QuarinixTestApp", "/opt/app.exe");
        try
        {
            var pending = await Run("pending-reboot");
            Assert.Equal(HealthLevel.Warning, pending.Level);
            Assert.Equal("waiting for a restart", pending.Rows.Single(r => r.Label == "Windows Update").Value);
            Assert.Contains((await Run("startup-impact")).Rows, r => r.Label == "QuarinixTestApp" && r.Value == "Run key · this user");
        }
        finally
        {
            hklm.DeleteSubKey(AutoUpdate + @"\RebootRequired", false);
            using var run = hkcu.OpenSubKey(RunKey, true)!;
            run.DeleteValue("QuarinixTestApp", false);
        }
        Assert.Equal(HealthLevel.Good, (await Run("pending-reboot")).Level);
    }

    [Fact]
    public async Task Driver_dates_are_read_month_first_whatever_the_regional_format()
    {
        const string GpuClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        bool existed;
        using (var found = hklm.OpenSubKey(GpuClass)) existed = found is not null;
        var date = DateTime.Today.AddDays(-40);
        while (date.Day < 13) date = date.AddDays(-1);   // a day-first reading cannot parse it
        using (var gpu = hklm.CreateSubKey(GpuClass + @"\0000")!)
        {
            gpu.SetValue("DriverDesc", "Test GPU");
            gpu.SetValue("ProviderName", "TestVendor");
            gpu.SetValue("DriverDate", $"{date.Month}-{date.Day}-{date.Year}");
        }
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
        try
        {
            var row = (await Run("driver-audit")).Rows.Single(r => r.Label == "Graphics: Test GPU");
            Assert.Equal($"TestVendor · {date:MMM yyyy} (1 months old)", row.Note);
            Assert.Equal(HealthLevel.Good, HealthCheck.Run().Single(i => i.Id == "driver").Level);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            hklm.DeleteSubKeyTree(existed ? GpuClass + @"\0000" : GpuClass, false);
        }
    }

    [Fact]
    public void Input_lab_reads_the_shortcut_bit_of_the_accessibility_flags()
    {
        var keys = new[] { ("StickyKeys", "506"), ("Keyboard Response", "122"), ("ToggleKeys", "58") };
        using var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        Assert.Equal("Armed", InputLab.Read().Settings.Single(s => s.Id == "accessibility").Value);
        try
        {
            // What Windows stores once the user turns each shortcut off: still available, hotkey inactive.
            foreach (var (name, flags) in keys)
                using (var k = hkcu.CreateSubKey(@"Control Panel\Accessibility\" + name)!) k.SetValue("Flags", flags);
            var report = InputLab.Read();
            Assert.Equal("Disarmed", report.Settings.Single(s => s.Id == "accessibility").Value);
            Assert.DoesNotContain(report.Findings, f => f.Id == "accessibility");
        }
        finally
        {
            foreach (var (name, _) in keys)
                using (var k = hkcu.OpenSubKey(@"Control Panel\Accessibility\" + name, true)) k?.DeleteValue("Flags", false);
        }
    }

    [Fact]
    public async Task Disk_trim_lists_the_fixed_drives()
    {
        var drives = StorageDoctor.Run(null);
        Assert.NotEmpty(drives);
        var outcome = await Run("disk-trim");
        Assert.Contains(outcome.Rows, r => r.Label.StartsWith(drives[0].Root) && r.Value.Contains($"{drives[0].FreeGb} GB free"));
        Assert.Equal(StorageDoctor.Headline(drives), outcome.Summary);
    }

    [Fact]
    public async Task Network_tools_measure_the_configured_host_and_resolvers()
    {
        var mtu = await Run("mtu-finder");
        Assert.Equal("1500 bytes", mtu.Rows.Single(r => r.Label == "Path MTU").Value);

        var loss = await Run("packet-loss");
        Assert.Equal("0.0% (0 of 40)", loss.Rows.Single(r => r.Label == "Loss").Value);

        using var resolver = new LocalResolver();
        var dns = await Run("dns-race");
        var local = dns.Rows.Single(r => r.Label == "Local");
        Assert.Equal(TestEnv.LocalResolver, local.Note);
        Assert.EndsWith(" ms", local.Value);
        Assert.Equal(5, resolver.Queries);
    }

    [Fact]
    public async Task Readiness_rises_with_a_safe_boost_and_falls_back_on_restore()
    {
        var engine = TestEnv.Engine();
        var before = Readiness.Measure();
        try
        {
            await engine.BoostAsync(BoostProfile.Safe, createRestorePoint: false);
            var boosted = Readiness.Measure();
            Assert.True(boosted.Score > before.Score, $"{boosted.Score} after, {before.Score} before");
        }
        finally { await engine.RestoreAllAsync(); }
        Assert.Equal(before, Readiness.Measure());
    }
}
