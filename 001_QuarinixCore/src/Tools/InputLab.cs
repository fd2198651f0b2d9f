using Quarinix.Core.Win;

namespace Quarinix.Core.Tools;

/// <summary>
/// Everything between your hand and the game that Windows can quietly change for you.
///
/// These are the numbers that decide whether your crosshair goes where you put your hand.
/// None of them are exotic — every one is a slider or a checkbox:
///
///   Pointer acceleration  "Enhance pointer precision" makes the crosshair move a different
///                         distance depending on how fast you flicked. The single most
///                         damaging default for aim there is, and plenty of people have it
///                         on without ever deciding to.
///   Pointer speed         The Windows slider, 1–20. Sitting anywhere but the middle scales
///                         your mouse counts before the game sees them.
///   Repeat delay / rate   Only matters for anything that isn't the first press, but it is
///                         why a held key feels different between machines.
///   Queue sizes           How deep the driver's buffer is before a peripheral's reports are
///                         merged or dropped under load.
///   Sticky / Filter keys  The "hold shift five times" prompt steals focus mid-fight.
///   USB selective suspend Lets Windows put a USB port to sleep to save power — which on a
///                         desktop you got nothing from buying anyway.
///
/// We do not change any of them. This only reads, and explains why each one matters.
/// </summary>
public sealed record InputReport(List<InputSetting> Settings, List<HealthItem> Findings, int PointerSpeed, bool Acceleration, int RepeatDelayMs, double RepeatPerSecond, int MouseQueueSize, int KeyboardQueueSize, string Headline);

/// <summary>
/// Reads registry values and builds an input report without writing anything back. Each check adds
/// a setting row, and only some of them also add a finding.
/// </summary>
public static class InputLab
{
    private const string Mouse    = @"Control Panel\Mouse";
    private const string Keyboard = @"Control Panel\Keyboard";
    private const string Accessibility = @"Control Panel\Accessibility";
    private const string MouClass = @"SYSTEM\CurrentControlSet\Services\mouclass\Parameters";
    private const string KbdClass = @"SYSTEM\CurrentControlSet\Services\kbdclass\Parameters";

    /// Registry stores numbers as strings. Read both.
    private static int NumberAt(RegRoot root, string path, string name, int fallback)
    {
        // Values can come back as a DWORD or as a string, so both types are accepted. Anything
        // else, or text that does not parse, falls back to the caller's default.
        var raw = RegistryHelper.Read(root, path, name);
        if (raw is int i) return i;
        if (raw is string s && int.TryParse(s, out var n)) return n;
        return fallback;
    }

    // KeyboardDelay is 0–3 in Windows, 1 is shown as 500ms in the control panel.
    private static int RepeatDelayFrom(int index) => 250 + Math.Clamp(index, 0, 3) * 250;

    // KeyboardSpeed 0–31 maps onto roughly 2.5–30 repeats per second.
    private static double RepeatRateFrom(int speed)
        => Math.Round(2.5 + Math.Clamp(speed, 0, 31) / 31.0 * 27.5, 1);

    public static InputReport Read()
    {
        var settings = new List<InputSetting>();
        var findings = new List<HealthItem>();

        // The fallbacks are chosen so that a missing value reads as the untouched state, not as a
        // problem.
        var speed     = NumberAt(RegRoot.HKCU, Mouse, "MouseSpeed", 0);
        var thresh1   = NumberAt(RegRoot.HKCU, Mouse, "MouseThreshold1", 0);
        var thresh2   = NumberAt(RegRoot.HKCU, Mouse, "MouseThreshold2", 0);
        // Any nonzero value among the three counts as acceleration on. If all three values are
        // missing, they read as 0, so acceleration reads as off.
        var accel     = speed != 0 || thresh1 != 0 || thresh2 != 0;

        settings.Add(new InputSetting(
            "accel", "Pointer acceleration",
            accel ? "On" : "Off", !accel,
            accel
                ? "\"Enhance pointer precision\" is on. The same flick moves your crosshair a different distance depending on how fast you moved it, so muscle memory never settles."
                : "Off — a given physical distance always moves the crosshair the same amount."));
        if (accel) findings.Add(new HealthItem("accel", HealthLevel.Bad,
            "Mouse acceleration is on",
            "This is the single most damaging default for aim. Your flicks are being scaled by how " +
            "fast you moved, so the same muscle memory lands somewhere different every time.", "mouse-input"));

        // A missing value falls back to 10, so an unset slider counts as the middle and passes.
        var sens = NumberAt(RegRoot.HKCU, Mouse, "MouseSensitivity", 10);
        var sensOk = sens == 10;
        settings.Add(new InputSetting("sensitivity", "Pointer speed", $"{sens} of 20", sensOk,
            sensOk
                ? "6/11 on the Windows slider — one mouse count becomes exactly one pixel of movement."
                : "Not 6/11. Windows is scaling your mouse counts before the game sees them, which " +
                  "throws away resolution below 6 and invents movement above it. Set the slider to the " +
                  "middle and raise your in-game sensitivity instead."));
        if (!sensOk) findings.Add(new HealthItem("sensitivity", HealthLevel.Warning,
            "Pointer speed is not 1:1",
            $"The Windows pointer slider is at {sens}/20 rather than the middle. Below the " +
            "middle Windows discards mouse counts; above it, it repeats them. Either way the game " +
            "is not seeing what your mouse sent. Settings → Mouse → Pointer speed, dead centre.", null));

        var swapped = NumberAt(RegRoot.HKCU, Mouse, "SwapMouseButtons", 0) != 0;
        if (swapped) settings.Add(new InputSetting("swap", "Mouse buttons", "Swapped", false,
            "Primary and secondary buttons are swapped. Harmless, but worth knowing if a game seems " +
            "to have the wrong button bound."));

        // If the values are absent, index 1 gives 500 ms and speed 31 gives 30.0/sec. Because the
        // delay index is 1, that pair does not pass the check.
        var delayIdx  = NumberAt(RegRoot.HKCU, Keyboard, "KeyboardDelay", 1);
        var repeatSpd = NumberAt(RegRoot.HKCU, Keyboard, "KeyboardSpeed", 31);
        var delayMs   = RepeatDelayFrom(delayIdx);
        var perSec    = RepeatRateFrom(repeatSpd);
        // This tests the raw registry values, not the clamped ones. A delay index of 0 with speed
        // 28 gives 250 ms and 27.3/sec, which passes.
        var repOk     = delayIdx == 0 && repeatSpd >= 28;

        settings.Add(new InputSetting("repeat", "Key repeat", $"{delayMs} ms delay · {perSec}/sec", repOk,
            repOk
                ? "As fast as Windows allows — held keys register their repeat immediately."
                : $"Windows waits {delayMs} ms before a held key starts repeating. It does not affect the " +
                  "first press, so it costs nothing in a shooter — it matters for menus, chat and anything " +
                  "where you hold a key to scroll."));

        // A missing DWORD is treated as 100, so an unset queue size passes both buffer checks.
        var mouseQueue    = (int)(RegistryHelper.ReadDword(RegRoot.HKLM, MouClass, "MouseDataQueueSize") ?? 100u);
        var keyboardQueue = (int)(RegistryHelper.ReadDword(RegRoot.HKLM, KbdClass, "KeyboardDataQueueSize") ?? 100u);

        settings.Add(new InputSetting("mouse-queue", "Mouse buffer", $"{mouseQueue} packets",
            mouseQueue >= 100,
            mouseQueue >= 100
                ? "The Windows default. Enough unless you run a 4000Hz or 8000Hz mouse, in which case a deeper buffer stops reports being dropped during a frame spike."
                : "Below the Windows default, which risks dropped mouse reports under load."));

        // This check adds only a settings row and never a finding.
        settings.Add(new InputSetting("kbd-queue", "Keyboard buffer", $"{keyboardQueue} packets",
            keyboardQueue >= 100,
            "How many key events the driver can hold before the class driver has to discard one."));

        // Sticky / Filter Keys interrupt a match with a modal prompt, and the shortcut is the
        // thing you press while playing. This is a genuine reason to leave them off.
        var stickyHotkey  = ArmedHotkey(@"Control Panel\Accessibility\StickyKeys", 510);
        // Each fallback has the 4 bit (shortcut active) set, so a missing Flags value reads as armed.
        var filterHotkey  = ArmedHotkey(@"Control Panel\Accessibility\Keyboard Response", 126);
        var toggleHotkey  = ArmedHotkey(@"Control Panel\Accessibility\ToggleKeys", 62);
        // If any one of the three shortcuts is armed, the whole prompt row is marked armed.
        var anyHotkey     = stickyHotkey || filterHotkey || toggleHotkey;

        settings.Add(new InputSetting("accessibility", "Sticky / Filter Keys prompt",
            anyHotkey ? "Armed" : "Disarmed", !anyHotkey,
            anyHotkey
                ? "Holding Shift or tapping it five times can still pop a dialog over your game. It steals focus mid-fight, which is how it ends up costing a round."
                : "The shortcuts that pop a dialog when you hold Shift are turned off."));
        if (anyHotkey) findings.Add(new HealthItem("accessibility", HealthLevel.Warning,
            "Sticky Keys can still interrupt you",
            "Holding or tapping Shift — which is walk, crouch or lean in most shooters — can raise a " +
            "Windows dialog over the game and take your focus with it.", "mouse-input"));

        var selectiveSuspend = RegistryHelper.ReadDword(RegRoot.HKLM, @"SYSTEM\CurrentControlSet\Services\USB", "DisableSelectiveSuspend");
        // Only an exact 1 suppresses this warning. A missing value comes back null, and null also
        // raises the warning.
        if (selectiveSuspend != 1)
            findings.Add(new HealthItem("usb", HealthLevel.Warning,
                "USB power saving is on",
                "Windows is allowed to put USB devices to sleep to save power. On a desktop that buys " +
                "nothing and occasionally costs you the first movement after an idle moment while the " +
                "port wakes up.", "usb-power"));

        // Only acceleration is raised as Bad, so it alone can take over the headline. Otherwise
        // the headline gives the finding count, for example "2 thing(s)".
        var bad      = findings.FirstOrDefault(f => f.Level == HealthLevel.Bad);
        var headline = findings.Count == 0
            ? "Input is set up for consistent aim — nothing here is scaling or delaying your mouse."
            : bad is not null
                ? $"{bad.Title} — fix this before you touch anything else."
                : $"{findings.Count} thing(s) worth changing on the input path.";

        // PointerSpeed carries the MouseSensitivity slider value, not MouseSpeed.
        return new InputReport(settings, findings, sens, accel, delayMs, perSec, mouseQueue, keyboardQueue, headline);
    }

    private static bool ArmedHotkey(string path, int fallback)
        => (NumberAt(RegRoot.HKCU, path, "Flags", fallback) & 4) != 0;
}
