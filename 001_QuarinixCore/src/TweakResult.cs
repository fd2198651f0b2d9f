/*
 * Describes the outcome of applying or reverting a tweak: a status enum, an immutable result
 * record with one factory per status, and a state record for what is set now. Factories fix the
 * status, so callers pass only an id and a message; only Ok and Reverted can set the reboot flag.
 */
using System.Text.Json.Serialization;

namespace Quarinix.Core;

/// <summary>
/// JSON stores status names such as "Applied" rather than integer positions.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TweakStatus
{
    Applied,
    AlreadyOptimal,
    Reverted,
    NothingToRevert,
    Blocked,   // เช็คเงื่อนไข hardware/มาตรฐาน แล้วไม่อนุญาต
    Skipped,   // ไม่ใช่เคสที่ควรทำ
    Failed
}

/// <summary>
/// ผลลัพธ์ของ Apply / Revert ของ tweak (immutable record ใช้ with-expression ปรับได้)
/// </summary>
public sealed record TweakResult(
    string TweakId,
    TweakStatus Status,
    string Message,
    bool RebootRequired = false)
{
    /// <summary>
    /// Only Applied and Reverted count as a change; AlreadyOptimal and NothingToRevert do not.
    /// </summary>
    public bool Changed => Status is TweakStatus.Applied or TweakStatus.Reverted;

    public static TweakResult Ok(string id, string msg, bool reboot = false)
        => new(id, TweakStatus.Applied, msg, reboot);
    public static TweakResult Already(string id, string msg = "Already set correctly")
        => new(id, TweakStatus.AlreadyOptimal, msg);
    public static TweakResult Reverted(string id, string msg = "Restored to the original value", bool reboot = false)
        => new(id, TweakStatus.Reverted, msg, reboot);
    public static TweakResult Nothing(string id, string msg = "Nothing to restore — never applied")
        => new(id, TweakStatus.NothingToRevert, msg);
    public static TweakResult Blocked(string id, string msg)
        => new(id, TweakStatus.Blocked, msg);
    public static TweakResult Skipped(string id, string msg)
        => new(id, TweakStatus.Skipped, msg);
    public static TweakResult Failed(string id, string msg)
        => new(id, TweakStatus.Failed, msg);
}

/// <summary>
/// สถานะปัจจุบันของ tweak (สำหรับ UI แสดงตัวเลข/สีว่าตอนนี้ใช้อะไร)
/// </summary>
public sealed record TweakState(bool Optimal, string Current, string? Detail = null)
{
    /// <summary>
    /// Unknown always gives Optimal false and Current "Unknown", with the reason kept in Detail.
    /// </summary>
    public static TweakState Unknown(string why) => new(false, "Unknown", why);
}
