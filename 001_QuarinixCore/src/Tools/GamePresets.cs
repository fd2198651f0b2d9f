/*
 * Holds a fixed catalogue of per-game presets and runs the cleanup actions those presets offer.
 * Callers find a preset by id, by one executable name, or by matching every preset against a list
 * of scanned games. `PageFileAdvice` turns a preset's memory figures into page-file advice for the
 * machine's installed RAM. Each fix of kind "action" carries an action id, and `Run` dispatches on
 * that id. Most actions go through `Sweep`, which empties a set of folders. The shader actions go
 * through `ShaderCache` instead. The class keeps no state between calls, and every path and preset
 * list is rebuilt each time it is read.
 */
namespace Quarinix.Core.Tools;

/// <summary>
/// Game-specific fixes — the part of "make my PC faster" that is actually true.
/// </summary>
public static class GamePresets
{
    /// <summary>
    /// These per-user folder paths are properties, not fields, so each access asks the OS again.
    /// The paths built in `Run` are therefore resolved at the time the fix runs.
    /// </summary>
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static string Docs => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    /// <summary>
    /// `Path.GetTempPath` gives the temp folder of the current user. Only the Tarkov sweep builds
    /// on it.
    /// </summary>
    private static string Temp => Path.GetTempPath();

    /// <summary>
    /// Expression-bodied, so every read of `All` allocates a new array of twelve presets. The order
    /// is significant: `ById` and `ForExe` take the first preset that matches, and `Detect` returns
    /// its results in this order. An `ExeNames` entry that begins with '-' is treated as a filename
    /// suffix rather than a full name. Each "action" fix's last argument must equal a case label in
    /// `Run`, or running it yields "Unknown fix."
    /// </summary>
    public static IReadOnlyList<GamePreset> All => new GamePreset[]
    {
        new(
            Id: "fivem",
            Name: "FiveM / RedM",
            Engine: "CitizenFX (RAGE)",
            ExeNames: new[] { "FiveM.exe", "FiveM_b2699_GTAProcess.exe", "FiveM_GTAProcess.exe", "RedM.exe" },
            Summary: "FiveM is the hardest thing most people run. Every server streams its own scripts, models and textures into a local cache, and that cache is the number one cause of the problems players blame on their hardware: a five-minute join, a hitch every time a new vehicle spawns, or a hard crash on a server that worked yesterday. It is also memory-hungry in a way GTA V alone is not — a busy roleplay server will commit well past 16 GB, and if the page file cannot grow to meet it the game does not slow down, it closes.",
            RelevantFixes: new[] { "mem-management", "gpu-tdr", "ntfs-tuning", "power-plan", "power-throttling",
                                   "priority-separation", "game-priority", "background-reaper", "vbs-off",
                                   "gamedvr-off", "net-latency", "hags-on" },
            Fixes: new[]
            {
                new PresetFix("fivem-cache", "Clear the server cache",
                    "Deletes the downloaded server assets. FiveM redownloads what the next server actually needs, which is usually far less than what has accumulated. This is the fix for a slow join, for models that fail to load, and for a server that crashes you on entry.",
                    "action", "clear-fivem-cache"),
                new PresetFix("fivem-crashes", "Clear crash dumps and logs",
                    "FiveM keeps every crash dump it has ever written. They are useless once the crash is over and they routinely reach several gigabytes.",
                    "action", "clear-fivem-crashes"),
                new PresetFix("fivem-shader", "Clear the GTA shader cache",
                    "Shaders compiled by an older driver are kept but cannot be used, so the game recompiles mid-frame. Clearing them costs one slower session and fixes the stutter.",
                    "action", "clear-shader-cache"),
                new PresetFix("fivem-pagefile", "Give it a 32 GB page file",
                    "A full roleplay server commits more memory than most people have installed. Windows handles that with the page file — but only if it is allowed to get big enough. Set a fixed 32768 MB page file on your fastest drive: System → About → Advanced system settings → Performance → Advanced → Virtual memory. This is the single most common fix for FiveM closing itself with no error.",
                    "manual"),
                new PresetFix("fivem-pool", "Raise the pool sizes if you crash on a busy street",
                    "\"An error occurred while loading: pool full\" is not a hardware problem. Add a gameconfig with larger pool sizes to your FiveM install, or ask the server owner — on most servers it is a server-side file.",
                    "manual"),
            },
            LaunchOptions: null,
            ManualTips: new[]
            {
                "Set the graphics API to DirectX 11 rather than Vulkan unless you have specifically tested that Vulkan is faster on your card.",
                "Turn off Extended Distance Scaling — on a populated server it costs far more than it shows.",
                "Cap your frame rate about 3 below your refresh rate. Uncapped FiveM will happily use all of your CPU and give you worse frame pacing for it.",
                "Turn MSAA off and use FXAA. MSAA on a streamed world is the most expensive setting in the menu.",
            },
            MinRamGb: 16, PageFileGb: 32),

        new(
            Id: "gtav",
            Name: "Grand Theft Auto V",
            Engine: "RAGE",
            ExeNames: new[] { "GTA5.exe", "GTA5_Enhanced.exe", "PlayGTAV.exe" },
            Summary: "GTA V is old enough that it is limited by one CPU thread long before it is limited by your graphics card, which is why a fast modern GPU often changes nothing. The settings that matter are the ones on the second Advanced page, and the shader cache is the usual cause of a stutter that appeared after a driver update.",
            RelevantFixes: new[] { "power-plan", "power-throttling", "priority-separation", "game-priority",
                                   "gamedvr-off", "vbs-off", "hags-on", "mem-management", "background-reaper" },
            Fixes: new[]
            {
                new PresetFix("gta-shader", "Clear the shader cache",
                    "Rebuilt on the next launch. Fixes stutter that started after a driver update.",
                    "action", "clear-shader-cache"),
            },
            ManualTips: new[]
            {
                "Turn Extended Distance Scaling and Extended Shadows Distance down — they are on the Advanced page and they cost more than anything on the first page.",
                "Set Population Density and Variety to about half. This is a CPU setting, and GTA V is a CPU-limited game.",
                "Turn MSAA off. TXAA and FXAA together look better and cost a fraction as much.",
            },
            MinRamGb: 8, PageFileGb: 16),

        new(
            Id: "tarkov",
            Name: "Escape from Tarkov",
            Engine: "Unity",
            ExeNames: new[] { "EscapeFromTarkov.exe" },
            Summary: "Tarkov is the most memory-hungry title on this list and it is honest about it: the developer's own guidance is to give it a large page file, because the maps are streamed in whole and the game would rather page than drop them. The temp folder it writes to also grows without limit and is a documented cause of long load times.",
            RelevantFixes: new[] { "mem-management", "ntfs-tuning", "power-plan", "power-throttling", "game-priority",
                                   "priority-separation", "background-reaper", "vbs-off", "gamedvr-off", "sysmain-off" },
            Fixes: new[]
            {
                new PresetFix("tarkov-temp", "Clear the Battlestate temp folder",
                    "Tarkov writes streaming data into your temp folder and never cleans it up. Several gigabytes is normal, and a full one slows every raid load.",
                    "action", "clear-tarkov-temp"),
                new PresetFix("tarkov-pagefile", "Give it a 32 GB page file",
                    "This is Battlestate's own recommendation, not a community myth. With 16 GB installed set a fixed 32768 MB page file; with 32 GB installed, 24576 MB is enough.",
                    "manual"),
            },
            ManualTips: new[]
            {
                "Turn Shadow Quality to Low. It is the most expensive setting in Tarkov by a wide margin and it does not help you see players.",
                "Turn off SSR entirely; it costs frames and reflects almost nothing useful.",
                "Set Overall Visibility to about 1500 rather than the maximum — beyond that you are rendering fog.",
                "Turn off Vsync and cap frames in-game instead.",
            },
            MinRamGb: 16, PageFileGb: 32),

        new(
            Id: "cod",
            Name: "Call of Duty / Warzone",
            Engine: "IW",
            ExeNames: new[] { "cod.exe", "ModernWarfare.exe", "BlackOpsColdWar.exe", "Warzone.exe" },
            Summary: "Call of Duty compiles its shaders on the first launch after any driver change, and when that compile is interrupted the game is left with a broken cache that it will not rebuild on its own — the symptom is a stutter every few seconds that no graphics setting fixes. It is also one of the few titles where the on-demand texture streaming setting genuinely matters.",
            RelevantFixes: new[] { "power-plan", "power-throttling", "game-priority", "priority-separation",
                                   "mem-management", "vbs-off", "gamedvr-off", "hags-on", "net-latency",
                                   "background-reaper", "ntfs-tuning" },
            Fixes: new[]
            {
                new PresetFix("cod-shader", "Clear the Activision shader cache",
                    "Forces a clean recompile on the next launch. Let it finish before you queue — the menu shows the progress.",
                    "action", "clear-cod-shaders"),
            },
            ManualTips: new[]
            {
                "Restart the shader compilation from the Graphics menu after any driver update, and let it reach 100% before playing.",
                "Turn On-Demand Texture Streaming off unless you are on fibre — it re-downloads textures every session and stutters when the connection dips.",
                "Cap your frame rate rather than leaving it uncapped; the frame pacing is noticeably better.",
            },
            MinRamGb: 16, PageFileGb: 24),

        new(
            Id: "valorant",
            Name: "VALORANT",
            Engine: "Unreal Engine 4",
            ExeNames: new[] { "VALORANT-Win64-Shipping.exe", "VALORANT.exe" },
            Summary: "VALORANT is not demanding to render — on most machines it is limited by everything else on the PC rather than by the game. Its anti-cheat loads at boot and is sensitive to some system changes, so this preset deliberately leaves the security switches alone.",
            RelevantFixes: new[] { "power-plan", "power-throttling", "mouse-input", "input-buffer", "usb-power",
                                   "display-refresh", "game-priority", "priority-separation", "gamedvr-off",
                                   "notifications-off", "net-latency", "audio-latency" },
            Fixes: new[]
            {
                new PresetFix("valorant-note", "Leave VBS alone for this one",
                    "Vanguard is a kernel anti-cheat and it interacts with the same virtualization features. Quarinix's Advance profile turns VBS off; for VALORANT specifically, leave it as it is unless you are certain. Everything else in this preset is safe.",
                    "manual"),
            },
            ManualTips: new[]
            {
                "Set Multithreaded Rendering on and cap frames at your refresh rate — VALORANT rewards consistency over peak FPS.",
                "Turn off all the post-processing options: Bloom, Distortion, Cast Shadows. They cost frames and hide players.",
                "Use Fullscreen, not Borderless — it is the only mode that gets exclusive presentation.",
            },
            MinRamGb: 8, PageFileGb: 12),

        new(
            Id: "cs2",
            Name: "Counter-Strike 2",
            Engine: "Source 2",
            ExeNames: new[] { "cs2.exe" },
            Summary: "CS2 is a CPU game with a very high frame rate ceiling, which makes it the title where input path and refresh rate matter more than graphics settings. The launch options below are the ones that actually still do something in Source 2 — most of the ones people paste have been no-ops for years.",
            RelevantFixes: new[] { "power-plan", "power-throttling", "mouse-input", "input-buffer", "usb-power",
                                   "display-refresh", "game-priority", "priority-separation", "mmcss-games",
                                   "gamedvr-off", "vbs-off", "net-latency", "audio-latency", "notifications-off" },
            Fixes: new[]
            {
                new PresetFix("cs2-shader", "Clear the Steam shader cache",
                    "Steam downloads pre-compiled shaders for CS2 and they go stale after a driver update.",
                    "action", "clear-steam-shaders"),
            },
            LaunchOptions: "-high -novid -nojoy",
            ManualTips: new[]
            {
                "Turn Vsync off and NVIDIA Reflex on — Reflex does the frame-pacing job that a cap used to do, and does it better.",
                "Set Shadow Quality to at least Medium. Low removes shadows you need to spot players with.",
                "Run at your monitor's native resolution and refresh rate; stretched 4:3 costs you clarity for no frame benefit on a modern card.",
            },
            MinRamGb: 8, PageFileGb: 12),

        new(
            Id: "apex",
            Name: "Apex Legends",
            Engine: "Source",
            ExeNames: new[] { "r5apex.exe", "r5apex_dx12.exe" },
            Summary: "Apex caps itself at 144 FPS unless you tell it not to, which surprises people with faster monitors. It also has a well-known texture streaming budget setting that will quietly page against your VRAM if it is set beyond what the card has.",
            RelevantFixes: new[] { "power-plan", "power-throttling", "display-refresh", "game-priority",
                                   "mouse-input", "input-buffer", "priority-separation", "gamedvr-off",
                                   "vbs-off", "net-latency" },
            Fixes: Array.Empty<PresetFix>(),
            LaunchOptions: "+fps_max 0 -high -novid",
            ManualTips: new[]
            {
                "Set the Adaptive Resolution FPS Target to 0 — leaving it on makes the game blurry under load instead of dropping frames.",
                "Set the texture streaming budget one step below your card's VRAM, never at or above it.",
                "Turn off Impact Marks and Ragdolls; they are pure CPU cost in a fight.",
            },
            MinRamGb: 8, PageFileGb: 16),

        new(
            Id: "fortnite",
            Name: "Fortnite",
            Engine: "Unreal Engine 5",
            ExeNames: new[] { "FortniteClient-Win64-Shipping.exe" },
            Summary: "Fortnite on UE5 has two renderers with very different costs, and Performance Mode is not a lesser version of the game — it is a different renderer that removes the expensive lighting path entirely. For competitive play it is usually the correct choice, not a compromise.",
            RelevantFixes: new[] { "power-plan", "power-throttling", "display-refresh", "game-priority",
                                   "priority-separation", "mouse-input", "input-buffer", "gamedvr-off",
                                   "vbs-off", "net-latency", "mem-management" },
            Fixes: new[]
            {
                new PresetFix("ue-shader", "Clear the Unreal shader cache",
                    "UE5 keeps a derived-data cache that survives driver updates and goes stale with them.",
                    "action", "clear-ue-shaders"),
            },
            ManualTips: new[]
            {
                "Use Performance Mode for competitive play — it removes Lumen and Nanite entirely and roughly doubles the frame rate on mid-range hardware.",
                "If you stay on DirectX 12, turn Lumen off before you touch anything else.",
                "Turn Anti-Aliasing to TSR Low rather than off; off produces shimmer that is worse than the cost.",
            },
            MinRamGb: 8, PageFileGb: 16),

        new(
            Id: "rust",
            Name: "Rust",
            Engine: "Unity",
            ExeNames: new[] { "RustClient.exe" },
            Summary: "Rust streams an enormous procedural map and is one of the few titles where the recommended RAM figure is honest. Most of its stutter is memory pressure, not GPU load, which is why the settings that help are the ones that reduce what it has to keep resident.",
            RelevantFixes: new[] { "mem-management", "ntfs-tuning", "power-plan", "power-throttling", "game-priority",
                                   "priority-separation", "background-reaper", "vbs-off", "gamedvr-off", "sysmain-off" },
            Fixes: Array.Empty<PresetFix>(),
            LaunchOptions: "-maxMem=12000 -malloc=system",
            ManualTips: new[]
            {
                "Set Draw Distance to about 1500 and Shadow Distance to 100. Shadow distance is the most expensive slider in Rust.",
                "Turn Object Quality and Tree Quality down before touching texture quality — they are the ones that cause the stutter.",
                "Use Exclusive Fullscreen; Rust's borderless mode adds a frame of latency.",
            },
            MinRamGb: 16, PageFileGb: 24),

        new(
            Id: "roblox",
            Name: "Roblox",
            Engine: "Roblox",
            ExeNames: new[] { "RobloxPlayerBeta.exe" },
            Summary: "Roblox looks light and is not: the client is single-threaded for most of its work and heavily affected by anything else using the CPU. It also keeps a log folder that grows without limit and slows the launcher down over months of use.",
            RelevantFixes: new[] { "power-plan", "power-throttling", "game-priority", "priority-separation",
                                   "display-refresh", "mouse-input", "gamedvr-off", "notifications-off",
                                   "background-reaper" },
            Fixes: new[]
            {
                new PresetFix("roblox-logs", "Clear the Roblox logs folder",
                    "Roblox never deletes its own logs. A long-standing install often has tens of thousands of files here, and the launcher walks the folder on every start.",
                    "action", "clear-roblox-logs"),
            },
            ManualTips: new[]
            {
                "Set Graphics Mode to Manual and the quality slider to 4-6. Automatic keeps raising it until you drop frames, forever.",
                "Turn the in-game FPS counter on (Shift+F5) so you can see what a setting actually did.",
            },
            MinRamGb: 8, PageFileGb: 8),

        new(
            Id: "minecraft",
            Name: "Minecraft (Java)",
            Engine: "JVM",
            ExeNames: new[] { "javaw.exe", "java.exe" },
            Summary: "Minecraft's performance is decided by the Java virtual machine, not by Windows. Giving it more memory than it needs makes it *worse*, because the garbage collector then has more to walk — which is the opposite of the advice most people are given.",
            RelevantFixes: new[] { "power-plan", "power-throttling", "game-priority", "priority-separation",
                                   "display-refresh", "gamedvr-off", "mem-management" },
            Fixes: new[]
            {
                new PresetFix("mc-glcache", "Clear the OpenGL shader cache",
                    "Minecraft is one of the few remaining OpenGL titles, so its cache lives separately from the DirectX one and is missed by most cleaners.",
                    "action", "clear-gl-cache"),
                new PresetFix("mc-jvm", "Use 4-6 GB of heap, not 16",
                    "In your launcher's JVM arguments set -Xmx6G -Xms6G. More than that lengthens every garbage collection pause, which is exactly the stutter you were trying to fix. Add -XX:+UseG1GC for a modern collector.",
                    "manual"),
            },
            LaunchOptions: "-Xmx6G -Xms6G -XX:+UseG1GC -XX:+ParallelRefProcEnabled",
            ManualTips: new[]
            {
                "Install Sodium (Fabric) or Embeddium (Forge). They are worth more than every Windows tweak on this page combined.",
                "Set render distance to 12 chunks or less unless you have a reason; it is the setting that decides everything else.",
            },
            MinRamGb: 8, PageFileGb: 12),

        new(
            Id: "unreal",
            Name: "Any Unreal Engine 5 title",
            Engine: "Unreal Engine 5",
            ExeNames: new[] { "-Win64-Shipping.exe" },
            Summary: "A catch-all for UE5 games — Cyberpunk's sequel engine, ARK Ascended, Stalker 2, The Finals and the rest. They share the same two expensive features and the same derived-data cache, so the same three changes help all of them.",
            RelevantFixes: new[] { "power-plan", "power-throttling", "hags-on", "mem-management", "ntfs-tuning",
                                   "game-priority", "priority-separation", "vbs-off", "gamedvr-off",
                                   "background-reaper" },
            Fixes: new[]
            {
                new PresetFix("ue5-shader", "Clear the Unreal derived-data cache",
                    "UE5 keeps compiled material and shader data between sessions. It survives driver updates that invalidate it, which produces exactly the traversal stutter these games are known for.",
                    "action", "clear-ue-shaders"),
            },
            ManualTips: new[]
            {
                "Turn Lumen down to its lowest setting or off. It is the single most expensive feature in UE5 and hardware Lumen is more expensive still.",
                "Set Nanite foliage and shadow quality to Medium — the visual difference at High is small and the cost is not.",
                "Prefer TSR over DLAA if you are already GPU-limited; use DLSS Quality rather than dropping resolution.",
            },
            MinRamGb: 16, PageFileGb: 24),
    };

    /// <summary>
    /// Compares ids ordinally and ignores case, so "FiveM" finds "fivem". An unknown id returns
    /// null. So does a null id, because `string.Equals` with a null argument is false.
    /// </summary>
    public static GamePreset? ById(string id) =>
        All.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Which preset fits a detected game, matched on its executable name.
    ///
    /// Two passes, because the list contains engine names ("-Win64-Shipping.exe")
    /// that have to catch a whole family of games, and an exact match on those
    /// would never fire. Exact names always win over suffixes, so an Unreal title
    /// never shadows a game that has a preset of its own.
    /// </summary>
    public static GamePreset? ForExe(string? exeName)
    {
        // A null, empty or whitespace-only name returns null before either pass runs. This keeps
        // `EndsWith` in the second pass from ever seeing null.
        if (string.IsNullOrWhiteSpace(exeName)) return null;
        // Pass one compares whole names and skips suffix entries. Pass two runs only when pass one
        // found nothing, and it tests suffix entries with `EndsWith`. For example,
        // "VALORANT-Win64-Shipping.exe" ends with "-Win64-Shipping.exe", but pass one already
        // returns the VALORANT preset for it. A name like "Foo-Win64-Shipping.exe" falls through
        // to pass two and gets the Unreal catch-all. Both passes ignore case.
        return All.FirstOrDefault(p => p.ExeNames.Any(e => !e.StartsWith('-') &&
                                                          e.Equals(exeName, StringComparison.OrdinalIgnoreCase)))
            ?? All.FirstOrDefault(p => p.ExeNames.Any(e => e.StartsWith('-') &&
                                                          exeName.EndsWith(e, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Presets for the games this machine actually has installed.
    ///
    /// Takes games rather than scanning here, so an existing scan result can be
    /// passed straight in.
    /// </summary>
    public static List<PresetMatch> Detect(IEnumerable<GameInfoLike>? installed = null)
    {
        // A null argument becomes an empty list, and every preset then comes back as not
        // installed. `ToList` enumerates the caller's sequence once, not once per preset.
        var known = installed?.ToList() ?? new List<GameInfoLike>();
        // Produces exactly one `PresetMatch` per preset, whether or not it was found. The caller
        // gets all twelve in catalogue order and has to filter on the installed flag.
        return All.Select(p =>
        {
            // Unlike `ForExe`, this is a single pass per preset, with the '-' test made entry by
            // entry. The Unreal catch-all is therefore marked installed whenever any scanned game
            // ends with "-Win64-Shipping.exe", even one that also matches its own preset, such as
            // Fortnite. Likewise any scanned "javaw.exe" or "java.exe" marks the Minecraft preset.
            // When several scanned games match, the first in input order supplies the path.
            var hit = known.FirstOrDefault(g => p.ExeNames.Any(e => e.StartsWith('-')
                ? g.ExeName.EndsWith(e, StringComparison.OrdinalIgnoreCase)
                : g.ExeName.Equals(e, StringComparison.OrdinalIgnoreCase)));
            // The path is null exactly when no scanned game matched, so the installed flag and the
            // path always agree.
            return new PresetMatch(p, hit is not null, hit?.ExePath);
        }).ToList();
    }

    /// <summary>
    /// What page file a given preset needs on this machine.
    /// </summary>
    public static string PageFileAdvice(GamePreset preset)
    {
        // Dividing by 1024.0 keeps the fraction, so 16384 MB gives exactly 16.0, while a machine
        // reporting 16200 MB gives about 15.8. The message rounds that to "16" with the "0"
        // format.
        double ramGb = Hardware.SystemInfo.Get().RamTotalMb / 1024.0;
        int advised = preset.PageFileGb;
        // Machines with at least double the preset's minimum RAM are advised half the page file,
        // but never below 8 GB. FiveM (minimum 16, page file 32) on 32 GB gives 32/2 = 16 GB, or
        // 16384 MB. On 16 GB it stays at 32768 MB. VALORANT's 12/2 is 6, which is raised to 8.
        // Roblox with 8 GB ends at 8 either way.
        if (ramGb >= preset.MinRamGb * 2)
            advised = Math.Max(preset.PageFileGb / 2, 8);
        // `advised` is in whole GB, so multiplying by 1024 gives the MB figure Windows asks for.
        // For example, 24 becomes 24576.
        return $"With {ramGb:0} GB installed, set a fixed page file of {advised * 1024} MB " +
               $"(minimum and maximum the same) on your fastest drive. A fixed size is the point — a " +
               $"growing page file has to find contiguous space while the game is already stalling.";
    }

    /// <summary>
    /// Run one preset fix.
    /// </summary>
    public static PresetFixResult Run(string actionId)
    {
        // Each case label is one of the action ids stored in the catalogue's "action" fixes.
        // Several presets can share an id: "clear-shader-cache" serves FiveM and GTA V, and
        // "clear-ue-shaders" serves Fortnite and the Unreal catch-all.
        switch (actionId)
        {
            // Lists FiveM's cache folders together with RedM's. `Sweep` skips folders that do not
            // exist, so a machine with only one of the two still succeeds. The action fails only
            // when none of the five folders exist.
            case "clear-fivem-cache":
                return Sweep(actionId, new[]
                {
                    Path.Combine(Local, "FiveM", "FiveM.app", "data", "cache"),
                    Path.Combine(Local, "FiveM", "FiveM.app", "data", "server-cache"),
                    Path.Combine(Local, "FiveM", "FiveM.app", "data", "server-cache-priv"),
                    Path.Combine(Local, "FiveM", "FiveM.app", "data", "nui-storage"),
                    Path.Combine(Local, "RedM", "RedM.app", "data", "cache"),
                }, "FiveM server cache cleared. The next join redownloads only what that server needs.");

            // Clears crash dumps and logs. These are separate from the server cache, so this
            // action leaves downloaded assets in place.
            case "clear-fivem-crashes":
                return Sweep(actionId, new[]
                {
                    Path.Combine(Local, "FiveM", "FiveM.app", "crashes"),
                    Path.Combine(Local, "FiveM", "FiveM.app", "logs"),
                }, "FiveM crash dumps and logs cleared.");

            // The result is always reported as a success here, whatever `ShaderCache.Clear` did.
            // Its byte count, file count and message are passed through unchanged.
            case "clear-shader-cache":
            {
                var r = ShaderCache.Clear();
                return new PresetFixResult(actionId, true, r.BytesFreed, r.FilesDeleted, r.Message);
            }

            case "clear-steam-shaders":
            {
                // Passes a list of keys to `ShaderCache.Clear` so that only some caches are
                // cleared. Which caches each key selects is decided inside `ShaderCache`.
                var r = ShaderCache.Clear(new[] { "steam", "dx" });
                return new PresetFixResult(actionId, true, r.BytesFreed, r.FilesDeleted, r.Message);
            }

            // Uses the same pattern as the Steam case, with its own key set. Success is hard-coded
            // to true here too.
            case "clear-gl-cache":
            {
                var r = ShaderCache.Clear(new[] { "nv-gl", "amd-gl" });
                return new PresetFixResult(actionId, true, r.BytesFreed, r.FilesDeleted, r.Message);
            }

            // Only this one folder under the user's temp path is emptied. Nothing else in temp is
            // touched.
            case "clear-tarkov-temp":
                return Sweep(actionId, new[]
                {
                    Path.Combine(Temp, "Battlestate Games", "EscapeFromTarkov"),
                }, "Tarkov's temp folder cleared. Raid loads should be shorter.");

            // Covers three possible cache locations, two under local app data and one under
            // Documents. Any one of them existing is enough for `Sweep` to report success.
            case "clear-cod-shaders":
                return Sweep(actionId, new[]
                {
                    Path.Combine(Local, "Activision", "Call of Duty", "shadercache"),
                    Path.Combine(Local, "Activision", "Call of Duty HQ", "shadercache"),
                    Path.Combine(Docs, "Call of Duty", "players", "shadercache"),
                }, "Call of Duty shader cache cleared. Let the game finish recompiling before you queue.");

            // `UnrealCaches` is a lazy iterator. `ToArray` runs the whole directory search now,
            // because `Sweep` takes a list. If no game folder has the expected layout, the array
            // is empty and `Sweep` reports the folder as missing.
            case "clear-ue-shaders":
                return Sweep(actionId, UnrealCaches().ToArray(),
                    "Unreal derived-data caches cleared. The first level load will be slower, then faster.");

            case "clear-roblox-logs":
                return Sweep(actionId, new[]
                {
                    Path.Combine(Local, "Roblox", "logs"),
                }, "Roblox logs cleared.");

            // Unknown ids return failure with zero counts instead of throwing, so a caller can
            // pass any id.
            default:
                return new PresetFixResult(actionId, false, 0, 0, "Unknown fix.");
        }
    }

    /// <summary>
    /// Unreal keeps its caches under a per-game folder, so they have to be found
    /// rather than listed.
    /// </summary>
    private static IEnumerable<string> UnrealCaches()
    {
        // Treats each immediate subfolder of local and roaming app data as a candidate game
        // folder. A folder is kept only if it contains a "Saved" subfolder. Any application laid
        // out this way is included, whatever made it.
        foreach (var root in new[] { Local, Roaming })
        {
            IEnumerable<string> games;
            // The listing is assigned inside the try and looped over outside it. C# does not allow
            // `yield return` inside a try block that has a catch. If a root cannot be listed, that
            // root is skipped and the other one is still searched.
            try { games = Directory.EnumerateDirectories(root); }
            catch { continue; }
            foreach (var gdir in games)
            {
                var saved = Path.Combine(gdir, "Saved");
                if (!Directory.Exists(saved)) continue;
                // For a candidate such as `Local\X\Saved`, up to three paths can be yielded:
                // `DerivedDataCache`, `ShaderDebugInfo` and `Crashes`. Each is yielded only if it
                // exists at that moment.
                foreach (var name in new[] { "DerivedDataCache", "ShaderDebugInfo", "Crashes" })
                {
                    var candidate = Path.Combine(saved, name);
                    if (Directory.Exists(candidate)) yield return candidate;
                }
            }
        }
    }

    /// <summary>
    /// Delete the contents of the given folders, leaving the folders themselves.
    /// Files that are in use are skipped and counted.
    /// </summary>
    private static PresetFixResult Sweep(string id, IReadOnlyList<string> folders, string success)
    {
        // `found` counts folders that existed, and it alone decides the not-installed failure
        // below. `freed` and `removed` count only what was actually deleted, and `locked` counts
        // files that could not be deleted.
        long freed = 0;
        int removed = 0, locked = 0;
        int found = 0;

        foreach (var folder in folders)
        {
            // A missing folder is skipped silently. It is not counted, so a list in which every
            // folder is missing ends in the failure result.
            if (!Directory.Exists(folder)) continue;
            found++;

            IEnumerable<string> files;
            // `ToList` captures the full recursive file list before anything is deleted, so
            // deleting does not disturb a live enumeration. If listing fails, the whole folder is
            // skipped, but it has already been counted in `found`.
            try { files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList(); }
            catch { continue; }

            foreach (var file in files)
            {
                try
                {
                    // The size is read before deletion and added only after `Delete` returns.
                    // `freed` therefore holds bytes of files actually removed. Any exception from
                    // either call counts the file as locked, which covers more than files in use.
                    long size = new FileInfo(file).Length;
                    File.Delete(file);
                    freed += size;
                    removed++;
                }
                catch { locked++; }
            }

            // With the files gone, each direct subfolder is deleted recursively and any failure is
            // ignored. A subfolder still holding a locked file may stay behind. The top folder
            // itself is never deleted, only emptied.
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(folder))
                {
                    try { Directory.Delete(sub, recursive: true); } catch { }
                }
            }
            catch { }
        }

        // Returned only when none of the listed folders existed. A folder that existed but was
        // empty, or whose files were all locked, still reaches the success path.
        if (found == 0)
            return new PresetFixResult(id, false, 0, 0, "That folder is not on this machine — the game may not be installed.");

        // A run that removes nothing says "Already clean" even when files were locked. The locked
        // note below is then appended. For example, 3 deleted files totalling 2 MB with 1 locked
        // gives the success text, the freed size and "3 file(s)", followed by the note about 1
        // file in use.
        string msg = removed == 0
            ? "Already clean — there was nothing to remove."
            : $"{success} Freed {CacheCleaner.HumanSize(freed)} across {removed} file(s).";
        if (locked > 0)
            msg += $" {locked} file(s) were in use; close the game and run it again to get those too.";

        // Success is true whenever at least one folder existed, even if every file in it was
        // locked. Callers that need to know whether anything was deleted should check the removed
        // count or the message.
        return new PresetFixResult(id, true, freed, removed, msg);
    }
}

/// <summary>
/// A game the scanner found, reduced to what preset matching needs.
/// </summary>
public sealed record GameInfoLike(string ExeName, string ExePath);
