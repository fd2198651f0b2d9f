using System.Text.Json;

namespace Quarinix.Core.Tools;

/// <summary>
/// Checks of the machine's own hardware and configuration.
///
/// None of these need a game to be running, and they cover what runtime
/// repair cannot touch at all: a PC that is configured badly.
/// </summary>
internal static class HardwareTools
{
    // ---- RAM speed and XMP ------------------------------------------------

    private sealed record MemoryStick(long? Capacity, int? Speed, int? ConfiguredClockSpeed,
        string? Manufacturer, string? PartNumber, string? DeviceLocator);

    public static async Task<ToolOutcome> RamSpeedAsync(CancellationToken ct)
    {
        // The marked speed and the speed actually used are different numbers,
        // and the difference is the entire XMP question. 3200vs2400 is not a
        // faulty kit — it is a kit that has never had its profile switched on.
        const string ps = "$ErrorActionPreference='SilentlyContinue';Get-CimInstance Win32_PhysicalMemory | " +
            "Select-Object Capacity,Speed,ConfiguredClockSpeed,Manufacturer,PartNumber,DeviceLocator | ConvertTo-Json -Compress";
        var raw = await Toolbox.CimJsonAsync(ps, ct, 30_000);

        List<MemoryStick> sticks;
        try
        {
            // ConvertTo-Json writes a bare object when only one module answers and an array when
            // several do, so both shapes are accepted. Empty output, or anything else, gives an
            // empty list, and so does a parse failure.
            sticks = raw.StartsWith('[') ? JsonSerializer.Deserialize<List<MemoryStick>>(raw) ?? new()
                : raw.StartsWith('{') ? new() { JsonSerializer.Deserialize<MemoryStick>(raw)! }
                : new();
        }
        catch { sticks = new(); }

        var rows = new List<ToolRow>();
        var findings = new List<HealthItem>();

        for (var i = 0; i < sticks.Count; i++)
        {
            var s = sticks[i]!;
            // Bytes to GiB. For example, 17179869184 gives 16. A missing capacity shows as 0 GB.
            var gb = (s.Capacity ?? 0) / 1024.0 / 1024 / 1024;
            // Windows reports the XMP-adjusted clock in one of the two
            // properties depending on chipset; either is the real one.
            var clock = s.ConfiguredClockSpeed ?? s.Speed ?? 0;
            var marked = s.Speed ?? 0;
            var name = $"{s.Manufacturer?.Trim()} {s.PartNumber?.Trim()}".Trim();

            rows.Add(new ToolRow(
                $"Module {i + 1}{(string.IsNullOrWhiteSpace(s.DeviceLocator) ? "" : " · " + s.DeviceLocator!.Trim())}",
                $"{gb:0} GB · {clock} MT/s",
                name.Length > 0 ? name : null,
                marked > 0 && clock < marked ? "warn" : ""));
        }

        // fastest is the highest marked speed. running prefers the configured clock, so a 3200 kit
        // booted at 2133 gives fastest 3200 and running 2133.
        var fastest = sticks.Count == 0 ? 0 : sticks.Max(s => s!.Speed ?? 0);
        var running = sticks.Count == 0 ? 0 : sticks.Max(s => s!.ConfiguredClockSpeed ?? s!.Speed ?? 0);
        var count = sticks.Count;
        // Total comes from the system rather than a sum of modules, so it is still shown when the
        // per-module query fails.
        var total = Hardware.SystemInfo.Get().RamTotalMb / 1024.0;

        // 0 means no module reported a speed, and then no "Running at" row is added. Inserting at
        // 0 keeps it as the first row.
        if (running > 0)
            rows.Insert(0, new ToolRow("Running at", $"{running} MT/s",
                running is <= 2400 ? "This is a JEDEC fallback speed, not what the kit is sold as." : null,
                running is <= 2400 ? "warn" : "good"));

        // Counts only modules the query returned. With none returned, no channel finding is made.
        if (count == 1)
            findings.Add(new HealthItem("channels", HealthLevel.Bad,
                "You are running one stick of RAM",
                "A single module runs in single channel, which halves your memory bandwidth. On an APU or a " +
                "laptop with integrated graphics this is often the largest single problem on the machine — " +
                "adding a second matching stick is worth more than every software tweak in Quarinix put together.",
                null));

        // Bad only when the kit is marked at least 2666. For example, running 2133 on a kit marked
        // 3200 is bad. Running 2400 on a kit marked 2400 falls to the warning, as does any case
        // where the marked speed is unreadable.
        if (running > 0 && running <= 2400 && fastest >= 2666)
            findings.Add(new HealthItem("xmp", HealthLevel.Bad,
                "XMP / EXPO looks like it is off",
                $"Your memory is running at {running} MT/s. Modules capable of more than this always " +
                "boot at a slow JEDEC speed until the profile is enabled in the BIOS — it is off by default on " +
                "most boards. Enter the BIOS (usually Delete or F2 at boot), find XMP, DOCP or EXPO, and set " +
                "profile 1. On a Ryzen this is commonly worth 5-10% of your frame rate because the memory " +
                "controller's clock follows it.",
                null));
        else if (running > 0 && running <= 2400)
            findings.Add(new HealthItem("xmp", HealthLevel.Warning, "Memory is running at a fallback speed",
                $"{running} MT/s is the speed a board uses before any profile is applied. If the kit is " +
                "rated faster, turning XMP/EXPO on in the BIOS is free performance. If it genuinely is a 2133 " +
                "or 2400 kit, this is correct.", null));

        // An empty answer is reported separately from malformed output. Both still produce zero
        // modules above.
        if (raw.Length == 0)
            findings.Add(new HealthItem("wmi", HealthLevel.Info, "Could not read the memory modules",
                "Windows would not answer the hardware query. Some laptops and most virtual machines do not " +
                "expose per-module information.", null));

        rows.Add(new ToolRow("Total installed", $"{total:0} GB · {count} module(s)",
            count == 1 ? "Single channel — half the bandwidth of two matched sticks." : count == 0 ? null : "Dual channel or better.",
            count == 1 ? "bad" : count == 0 ? "" : "good"));

        // The summary keys off running, not count, because modules can be listed without any
        // speed.
        return new ToolOutcome("ram-speed", "RAM speed & XMP check", Toolbox.Worst(findings),
            running != 0
                ? $"{total:0} GB across {count} module(s), running at {running} MT/s."
                : "Could not read the memory speed on this machine.",
            rows, findings);
    }

    // ---- Page file and commit headroom -------------------------------------

    public static ToolOutcome PageFile()
    {
        var raw = Win.RegistryHelper.Read(Win.RegRoot.HKLM,
            @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "PagingFiles");

        // A multi-string value comes back as string[], and a single string is wrapped. A missing
        // or unexpected value gives no entries, and that is treated below as system managed.
        var entries = raw switch
        {
            string[] a => a,
            string s => new[] { s },
            _ => Array.Empty<string>()
        };

        var totalGb = Hardware.SystemInfo.Get().RamTotalMb / 1024.0;
        var snap = MemoryManager.Sample();

        var rows = new List<ToolRow>
        {
            new("Installed memory", $"{totalGb:0} GB", null),
            new("Committed right now",
                $"{snap.CommittedMb / 1024.0:0.0} GB of {snap.CommitLimitMb / 1024.0:0.0} GB limit",
                "The commit limit is your RAM plus your page file. When this fills, programs close.",
                snap.CommitPercent > 85 ? "bad" : snap.CommitPercent > 70 ? "warn" : "good"),
        };

        // No PagingFiles entries at all is the fully system-managed case.
        var managed = entries.Length == 0;
        var fixedSize = false;
        var largestMax = 0;

        foreach (var e in entries)
        {
            // Format is "C:\pagefile.sys 0 0" — path, initial, max. Zero for
            // both means Windows sizes it.
            var parts = e.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A missing or non-numeric field counts as 0, so a bare path reads as system managed.
            var initial = parts.Length > 1 && int.TryParse(parts[1], out var i) ? i : 0;
            var max = parts.Length > 2 && int.TryParse(parts[2], out var m) ? m : 0;
            // This is the largest maximum across all entries, not the last one read. For
            // "C:\pagefile.sys 4096 6144" plus a system-managed entry it ends at 6144.
            largestMax = Math.Max(largestMax, max);
            // One fixed entry is enough to count the whole configuration as fixed, even if other
            // entries still resize.
            if (initial > 0 && initial == max) fixedSize = true;

            // A "?:" drive letter means Windows chooses the drive itself.
            var where = parts[0].StartsWith("?:") ? "System managed (Windows picks the drive)" : parts[0];
            rows.Add(new ToolRow(where,
                initial == 0 && max == 0 ? "system managed" : $"{initial} – {max} MB",
                initial == max && initial > 0 ? "Fixed size — no resizing pauses." : "Windows resizes this on demand, which stalls whatever is running."));
        }

        if (managed)
            rows.Add(new ToolRow("Page file", "system managed on all drives",
                "Windows decides the size and grows it when it needs to. Growing it takes time the game does not have."));

        var findings = new List<HealthItem>();

        // A fixed page file on the fastest drive stops the growth stalls
        // entirely; the size suggested here depends on the installed memory.
        var recommended = totalGb <= 8 ? 24 : totalGb <= 16 ? 32 : 16;

        // The finding fires at 80%, while the commit row above turns warn at 70% and bad at 85%.
        if (snap.CommitPercent > 80)
            findings.Add(new HealthItem("commit", HealthLevel.Bad,
                "You are close to the commit limit",
                $"{snap.CommittedMb / 1024.0:0.0} GB of {snap.CommitLimitMb / 1024.0:0.0} GB is committed. When " +
                "this fills, Windows does not slow down — programs close, usually with no error. This is what " +
                "\"FiveM just disappears\" almost always is.",
                null));

        // Machines with 32 GB or more never get this warning. For 16 GB the advice comes out as 32
        // GB, i.e. 32768 MB.
        if (!fixedSize && totalGb < 32)
            findings.Add(new HealthItem("pagefile", HealthLevel.Warning,
                "The page file can still resize itself",
                $"With {totalGb:0} GB installed, set a fixed page file of {recommended * 1024} MB — minimum and " +
                "maximum the same — on your fastest drive. A fixed size matters more than the size itself: " +
                "growing the file means finding contiguous space while a game is already stalling. Settings → " +
                "System → About → Advanced system settings → Performance → Advanced → Virtual memory.",
                null));

        // Only fires when a maximum is actually set. System-managed entries leave it at 0 and skip
        // this check.
        if (largestMax > 0 && largestMax < 8192 && totalGb <= 16)
            findings.Add(new HealthItem("small", HealthLevel.Bad,
                "The page file is too small for heavy games",
                $"It tops out at {largestMax} MB. Tarkov, FiveM and Rust all commit more than your installed RAM " +
                $"on a busy map. {recommended} GB is the figure their own developers give.", null));

        return new ToolOutcome("page-file", "Page file sizing", Toolbox.Worst(findings),
            managed
                ? $"System managed. Commit is at {snap.CommitPercent:0}% of the limit."
                : $"{entries.Length} page file(s), {(fixedSize ? "fixed size" : "resizable")}. " +
                  $"Commit at {snap.CommitPercent:0}%.",
            rows, findings);
    }

    // ---- Disk health and TRIM ---------------------------------------------

    public static async Task<ToolOutcome> DiskTrimAsync(CancellationToken ct)
    {
        var drives = StorageDoctor.Run(null);
        var rows = new List<ToolRow>();
        var findings = new List<HealthItem>();

        foreach (var d in drives)
            rows.Add(new ToolRow($"{d.Root} {d.Label}".Trim(), $"{d.Kind} · {d.FreeGb} GB free of {d.TotalGb} GB",
                d.Verdict, d.FreePercent < 10 ? "bad" : d.FreePercent < 20 ? "warn" : "good"));

        // TRIM is a per-volume setting for simple volumes but it lives in one
        // place, so asking once is the accurate answer for an ordinary desktop.
        var t = await Win.Shell.RunAsync("fsutil", "behavior query DisableDeleteNotify", 15_000, ct);
        // An enabled TRIM prints "= 0". Both spacings are accepted, and a match anywhere in the
        // output counts. Any other output, including a failed or timed-out run, is read as
        // disabled.
        var enabled = t.All.Contains("= 0") || t.All.Contains("=0");
        var hasSsd = drives.Any(d => d.Kind is DriveKind.Ssd or DriveKind.NvmeSsd);

        // Disabled TRIM is only marked bad when an SSD is present. On spinning drives it has no
        // status.
        rows.Insert(0, new ToolRow("TRIM", enabled ? "enabled" : "disabled",
            enabled ? "Windows tells the SSD which blocks are free, so it can keep writing at full speed."
                    : "Without TRIM an SSD gets slower as it fills and never recovers.",
            enabled ? "good" : hasSsd ? "bad" : ""));

        if (!enabled && hasSsd)
            findings.Add(new HealthItem("trim", HealthLevel.Bad, "TRIM is disabled and you have an SSD",
                "Run `fsutil behavior set DisableDeleteNotify 0` in an admin terminal. Without it the drive " +
                "cannot reclaim deleted blocks and write speed falls permanently as the drive fills.", null));

        foreach (var d in drives.Where(d => d.FreePercent < 10))
        {
            // The drive root is part of the id, so each full drive gets its own finding. For
            // example, 7% free reads as "93% full".
            findings.Add(new HealthItem($"full-{d.Root}", HealthLevel.Bad,
                $"Drive {d.Root} is {100 - d.FreePercent:0}% full",
                d.Kind is DriveKind.Ssd or DriveKind.NvmeSsd
                    ? "An SSD needs spare blocks to write quickly. Below 10% free the controller runs out of " +
                      "room to shuffle and write speed drops measurably."
                    : "A nearly-full mechanical drive fragments badly and seeks further for every read.", null));
        }

        return new ToolOutcome("disk-trim", "Drive health & TRIM", Toolbox.Worst(findings),
            StorageDoctor.Headline(drives), rows, findings);
    }

    // ---- Shader caches ------------------------------------------------------

    public static ToolOutcome ShaderCaches()
    {
        var caches = ShaderCache.Scan();

        var size = caches.Sum(e => e.Bytes);
        // 2L << 30 is 2,147,483,648 bytes (2 GiB). Each cache is flagged against it, and the total
        // below uses the same limit. So the finding can appear even when no single cache is
        // flagged.
        var rows = caches.Select(e => new ToolRow(e.Name, $"{e.Size} · {e.Files} file(s)", e.Detail,
            e.Bytes > 2L << 30 ? "warn" : "")).ToList();
        var findings = new List<HealthItem>();

        if (size > 2L << 30)
            findings.Add(new HealthItem("size", HealthLevel.Warning,
                $"{CacheCleaner.HumanSize(size)} of compiled shaders are cached",
                "A shader cache is a good thing while it is valid. It stops being valid the moment you update " +
                "your graphics driver — the entries are kept but can no longer be used, so the game walks a " +
                "cache full of misses and recompiles mid-frame. That is what \"it started stuttering after I " +
                "updated my driver\" is. Clearing costs one slower session.", null));

        // The clear action is offered only when at least one cache was found.
        return new ToolOutcome("shader-cache", "Shader cache inspector", Toolbox.Worst(findings),
            caches.Count == 0
                ? "No shader caches on this machine yet."
                : $"{CacheCleaner.HumanSize(size)} across {caches.Count} cache(s).",
            rows, findings, caches.Count > 0 ? "clear-shaders" : null, caches.Count > 0 ? "Clear every shader cache" : null);
    }

    // ---- Driver age -------------------------------------------------------

    // The device classes a normal machine has. WMI is the obvious way to read
    // these and WMI is also the obvious way to hang: the Win32_VideoController
    // query takes two seconds cold and not at all under load. The registry
    // class key holds the same DriverDesc and DriverDate values, reads in
    // microseconds, and works when CIM is wedged.
    private static readonly (string Class, string Label)[] DriverClasses =
    {
        (@"{4d36e968-e325-11ce-bfc1-08002be10318}", "Graphics"),
        (@"{4d36e972-e325-11ce-bfc1-08002be10318}", "Network"),
        (@"{4d36e96c-e325-11ce-bfc1-08002be10318}", "Audio"),
        (@"{745a17a0-74d3-11d0-b6fe-00a0c90f57da}", "Input"),
        (@"{4d36e97b-e325-11ce-bfc1-08002be10318}", "Storage controller"),
    };

    /// <summary>
    /// Graphics and network drivers are where ageing hurts most. A GPU driver
    /// that predates a game's shipping date leaves that game running its
    /// worst-case path.
    /// </summary>
    public static ToolOutcome DriverAudit()
    {
        var rows = new List<ToolRow>();
        var findings = new List<HealthItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (cls, kind) in DriverClasses)
        {
            var root = $@"SYSTEM\CurrentControlSet\Control\Class\{cls}";
            var found = new List<(string Name, string Ver, DateTime? Date, string Prov, bool InBox)>();

            foreach (var sub in Win.RegistryHelper.SubKeyNames(Win.RegRoot.HKLM, root))
            {
                // Skips non-driver subkeys such as Properties. Only numbered instance keys hold
                // DriverDesc.
                if (!int.TryParse(sub, out _)) continue;          // 0000, 0001… only
                var key = $@"{root}\{sub}";
                var name = Win.RegistryHelper.ReadString(Win.RegRoot.HKLM, key, "DriverDesc");
                // The key is class plus description, so the same device listed under several
                // numbered subkeys is reported once. Identical names in different classes are
                // still kept apart.
                if (string.IsNullOrWhiteSpace(name) || !seen.Add(kind + ":" + name)) continue;

                var ver = Win.RegistryHelper.ReadString(Win.RegRoot.HKLM, key, "DriverVersion") ?? "";
                var prov = Win.RegistryHelper.ReadString(Win.RegRoot.HKLM, key, "ProviderName") ?? "";
                // Any provider containing "Microsoft" is treated as Windows' own driver, whatever
                // the device.
                var inBox = prov.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
                // Stored as month-day-year text whatever the regional format, so it is parsed as
                // exactly that. An unreadable or missing date leaves null, and the row then shows
                // the provider without an age.
                DateTime? date = DateTime.TryParseExact(
                    Win.RegistryHelper.ReadString(Win.RegRoot.HKLM, key, "DriverDate"), "M-d-yyyy",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
                found.Add((name, ver, date, prov, inBox));
            }

            // A machine can have two adapters; report the newest few, with real
            // vendor drivers ahead of Windows' own, so the real one is not
            // hidden behind a basic driver.
            var byAge = found
                .OrderBy(f => f.InBox)                            // real vendors first
                .ThenByDescending(f => f.Date ?? DateTime.MinValue)
                .Take(kind == "Graphics" ? 3 : 2)
                .ToList();

            // Rows use an 18-month threshold. The graphics finding below uses 12 months, so a
            // driver can be flagged without its row turning warn.
            foreach (var f in byAge)
            {
                // Months are days divided by 30, truncated. For example, 400 days gives 13 months.
                // -1 marks an unknown date and leaves the row's status blank.
                var months = f.Date is null ? -1 : (int)((DateTime.Now - f.Date.Value).TotalDays / 30);
                rows.Add(new ToolRow($"{kind}: {f.Name}", f.Ver.Length > 0 ? f.Ver : "unknown",
                    f.InBox ? f.Prov + " · Windows' own driver"
                    : months < 0 ? f.Prov : $"{f.Prov} · {f.Date:MMM yyyy} ({months} months old)",
                    f.InBox ? "warn" : months > 18 ? "warn" : months >= 0 ? "good" : ""));
            }

            // One finding per class, against the first reported driver —
            // reporting both halves of an integrated-plus-discrete machine says
            // the same thing twice.
            var first = byAge.FirstOrDefault();
            // FirstOrDefault on a value tuple returns the default tuple when the class had no
            // drivers. Its null Name is the only sign of that, so the check must stay on Name.
            if (first.Name is null) continue;
            var age = first.Date is null ? -1 : (int)((DateTime.Now - first.Date.Value).TotalDays / 30);

            // The in-box test comes first, so a graphics card on Windows' own driver never also
            // gets the age warning. A date of -1 (unknown) never passes any age threshold.
            if (kind == "Graphics" && first.InBox)
                findings.Add(new HealthItem("inbox-gpu", HealthLevel.Bad,
                    "Your graphics card is on Windows' own driver",
                    $"\"{first.Name}\" is the basic driver Windows installs so the screen works at all. It has no " +
                    "game optimisations and often no proper power management. Install the real driver from NVIDIA, " +
                    "AMD or Intel — this is usually the largest single improvement available to a machine.", null));
            else if (kind == "Graphics" && age > 12)
                findings.Add(new HealthItem("old-gpu", HealthLevel.Warning,
                    $"The graphics driver is about {age} months old",
                    $"{first.Name}, dated {first.Date:MMM yyyy}. New titles regularly ship with driver-side " +
                    "optimisations worth double-digit percentages on release day, and a driver this old predates " +
                    "several of them.", null));
            else if (kind == "Network" && age > 36 && !first.InBox)
                findings.Add(new HealthItem("old-net", HealthLevel.Info,
                    $"The network driver is about {age / 12} years old",
                    $"{first.Name} from {first.Date:MMM yyyy}. Rarely a performance problem, occasionally a " +
                    "source of packet loss under load on Realtek and Killer parts.", null));
        }

        return new ToolOutcome("driver-audit", "Driver age audit", Toolbox.Worst(findings),
            findings.Count == 0
                ? $"{rows.Count} devices checked; nothing is dangerously out of date."
                : findings[0].Title,
            rows, findings);
    }

    // ---- GPU control panel --------------------------------------------------

    public static ToolOutcome GpuSettings()
    {
        var rows = new List<ToolRow>();
        var findings = new List<HealthItem>();

        // HAGS lets the GPU schedule its own work off the CPU, which can show
        // up as higher and steadier frame rates.
        var hags = Win.RegistryHelper.ReadDword(Win.RegRoot.HKLM,
            @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode");
        // A missing TdrDelay means Windows uses its 2-second default, and it is shown that way
        // below.
        var tdr = Win.RegistryHelper.ReadDword(Win.RegRoot.HKLM,
            @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "TdrDelay");
        var mpo = Win.RegistryHelper.ReadDword(Win.RegRoot.HKLM,
            @"SOFTWARE\Microsoft\Windows\Dwm", "OverlayTestMode");

        // Only the value 2 counts as on. A missing value or any other number is shown as off.
        rows.Add(new ToolRow("Hardware GPU scheduling", hags == 2 ? "on" : "off",
            "Moves frame queueing from the CPU to the GPU.", hags == 2 ? "good" : "warn"));

        // TDR is how long Windows waits for a frame before it assumes the
        // driver has hung and resets it. 2 seconds is the default and a tight
        // one for a heavily-modded server that streams in a thousand textures
        // at once — a load spike there can end in a driver reset.
        rows.Add(new ToolRow("Driver timeout (TDR)",
            tdr is null ? "2 s (Windows default)" : $"{tdr} s",
            tdr is null or < 5 ? "A heavy load spike can be mistaken for a driver hang and trigger a reset." : "Widened — a load spike will not be mistaken for a hang.",
            tdr is null or < 5 ? "warn" : "good"));

        // Multi-plane overlay is a common cause of multi-monitor problems:
        // one display flickers or shows artefacts while the other is fine.
        // Disabling it is harmless.
        rows.Add(new ToolRow("Multi-plane overlay",
            mpo == 5 ? "disabled" : "enabled",
            mpo == 5 ? "Disabled — the common fix for flicker on mixed-refresh multi-monitor setups."
                     : "Windows default. A frequent cause of flicker and micro-stutter with two monitors at different refresh rates.",
            mpo == 5 ? "good" : ""));

        // AMD-specific: power management and ULPS. These only exist as
        // registry values on AMD cards, so the loop below just finds nothing
        // on an NVIDIA or Intel-only machine.
        foreach (var id in Win.RegistryHelper.SubKeyNames(Win.RegRoot.HKLM,
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
        {
            if (!int.TryParse(id, out _)) continue;
            // The doubled braces produce literal braces inside the interpolated verbatim string.
            var key = $@"SYSTEM\CurrentControlSet\Control\Class\{{4d36e968-e325-11ce-bfc1-08002be10318}}\{id}";
            var desc = Win.RegistryHelper.ReadString(Win.RegRoot.HKLM, key, "DriverDesc");
            if (desc is null or { Length: 0 }) continue;

            var perf = Win.RegistryHelper.ReadDword(Win.RegRoot.HKLM, key, "PerfLevelSrc");
            var ulps = Win.RegistryHelper.ReadDword(Win.RegRoot.HKLM, key, "EnableUlps");

            if (perf is not null)
            {
                // Only this exact value is shown as maximum performance. Any other value present
                // reads as adaptive.
                var maxPerf = perf == 0x3332;
                rows.Add(new ToolRow($"{desc}: power management",
                    maxPerf ? "prefer maximum performance" : "adaptive",
                    maxPerf ? null : "Adaptive lets the card drop its clocks between frames, which shows up as inconsistent frame times.",
                    maxPerf ? "good" : "warn"));
            }
            // One finding per adapter with ULPS on. All of them share the id "ulps".
            if (ulps == 1)
                findings.Add(new HealthItem("ulps", HealthLevel.Warning,
                    "AMD ULPS is enabled", $"{desc} is allowed to enter its ultra-low power state. On a single-card " +
                    "system this buys almost nothing and adds latency coming out of idle.", null));
        }

        // This finding carries the "hags-on" action, and the TDR one below carries "gpu-tdr". The
        // other findings here have no action.
        if (hags != 2)
            findings.Add(new HealthItem("hags", HealthLevel.Warning,
                "Hardware GPU scheduling is off",
                "On a GTX 10-series or newer, or an RX 5000 or newer, turning it on takes frame queueing off the CPU.", "hags-on"));
        if (tdr is null or < 5)
            findings.Add(new HealthItem("tdr", HealthLevel.Info,
                "The driver timeout is at the Windows default",
                "Two seconds. Fine for most games; too tight for a heavily-modded server that drops a thousand " +
                "textures on you at once, where it produces a driver reset that looks like a crash.", "gpu-tdr"));

        // The headline counts every row, including the three fixed rows, not only the per-adapter
        // ones.
        return new ToolOutcome("gpu-settings", "GPU control panel audit", Toolbox.Worst(findings),
            $"{rows.Count} driver setting(s) read.",
            rows, findings);
    }

    // ---- Display modes ------------------------------------------------------

    public static ToolOutcome DisplayModes()
    {
        var report = DisplayDoctor.Run();

        var rows = new List<ToolRow>();
        foreach (var m in report.Monitors)
        {
            // Warns whenever the current refresh is below the fastest the monitor reports.
            rows.Add(new ToolRow($"{m.Name}{(m.Primary ? " (primary)" : "")}",
                $"{m.Width}×{m.Height} @ {m.Hz} Hz",
                $"native {m.NativeWidth}×{m.NativeHeight}, fastest {m.MaxHz} Hz · {m.ScalePercent}% scaling · {m.BitDepth}-bit",
                m.Hz < m.MaxHz ? "warn" : "good"));
            // The leading ideographic space indents this row under its monitor. Its status is left
            // blank.
            rows.Add(new ToolRow("\u3000refresh rates offered", m.AvailableHz.Count == 0 ? "unknown" : string.Join(" · ",
                m.AvailableHz.Select(h => h + " Hz")), m.Verdict, ""));
        }

        return new ToolOutcome("display-modes", "Every mode your monitor offers",
            Toolbox.Worst(report.Findings), report.Headline, rows, report.Findings);
    }
}
