/*
 * Holds one display's current mode, its best refresh rate at that resolution and its native
 * limits, and derives flags by comparing them.
 */
namespace Quarinix.Core.Win;

/// <summary>หน้าจอหนึ่งตัว พร้อมค่าความละเอียด + Hz ปัจจุบัน และค่าสูงสุดที่จอรองรับจริง</summary>
public sealed record DisplayStatus(
    string DeviceName,
    DisplayMode Current,
    DisplayMode BestAtCurrentResolution,
    IReadOnlyList<int> AvailableHz,
    string FriendlyName = "",
    bool Primary = true,
    int BitDepth = 32,
    int PositionX = 0,
    int PositionY = 0,
    int MaxWidth = 0,
    int MaxHeight = 0,
    int BestHzAtNative = 0)
{
    public bool RunningBelowMax => Current.Hz < BestAtCurrentResolution.Hz;

    /// <summary>User ตั้งความละเอียดต่ำกว่าที่จอรองรับเต็ม</summary>
    public bool BelowNativeResolution => MaxWidth > 0 && (Current.Width <= MaxWidth && Current.Height <= MaxHeight)
        && (Current.Width < MaxWidth || Current.Height < MaxHeight);

    /// <summary>เหตุการณ์ปัจจุบัน ทำให้เสียความคมภาพแลกความลื่น</summary>
    public bool TradedResolutionForSpeed => BelowNativeResolution && BestHzAtNative > 0
        && Current.Hz > BestHzAtNative;
}

public sealed record DisplayMode(int Width, int Height, int Hz)
{
    public override string ToString() => $"{Width}x{Height} @ {Hz}Hz";
}
