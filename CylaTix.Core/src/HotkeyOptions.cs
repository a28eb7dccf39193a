namespace CylaTix.Core;

using System;
public static class HotkeyOptions
{
    /// <summary>
    /// Any value outside the three choices behaves as Right Ctrl, matching Stored and DisplayName.
    /// </summary>
    public static int VirtualKey(this HotkeyChoice choice) => choice switch
    {
        HotkeyChoice.RightCtrl => 0xA3,
        HotkeyChoice.RightAlt => 0xA5,
        HotkeyChoice.F13 => 0x7C,
        _ => 0xA3,
    };
    /// <summary>
    /// These strings must equal the cases in Parse exactly, since it compares case-sensitively, or
    /// a saved choice reloads as Right Ctrl.
    /// </summary>
    public static string Stored(this HotkeyChoice choice) => choice switch
    {
        HotkeyChoice.RightCtrl => "rightCtrl",
        HotkeyChoice.RightAlt => "rightAlt",
        HotkeyChoice.F13 => "f13",
        _ => "rightCtrl",
    };
    public static string DisplayName(this HotkeyChoice choice) => choice switch
    {
        HotkeyChoice.RightCtrl => "Right Ctrl",
        HotkeyChoice.RightAlt => "Right Alt",
        HotkeyChoice.F13 => "F13",
        _ => "Right Ctrl",
    };
    public static HotkeyChoice Parse(string? stored) => stored switch
    {
        "rightCtrl" => HotkeyChoice.RightCtrl,
        "rightAlt" => HotkeyChoice.RightAlt,
        "f13" => HotkeyChoice.F13,
        _ => HotkeyChoice.RightCtrl,
    };
}
public static class DictationTriggerOptions
{
    /// <summary>
    /// Only the exact text "toggle" selects Toggle; null or anything else means Hold.
    /// </summary>
    public static DictationTrigger Parse(string? stored) => stored == "toggle" ? DictationTrigger.Toggle : DictationTrigger.Hold;
    public static string Stored(this DictationTrigger trigger) => trigger == DictationTrigger.Toggle ? "toggle" : "hold";
}
/// <summary>
/// The stages from key press to running capture, in milliseconds: key to session begin, the preamble
/// before the microphone call, and the microphone start itself.
/// </summary>
public static class StartStages
{
    /// <summary>Past this from key to running capture the user may lose their opening words.</summary>
    public const int LateStartNoticeMs = 400;
    /// <summary>A key stamp this old belongs to an earlier press.</summary>
    public const int StaleKeySeconds = 10;
    /// <summary>
    /// The key stamp this press may use: hands-free starts, missing, future or stale stamps fall back to now.
    /// </summary>
    public static long KeyStampForThisPress(long keyTicks, long nowTicks, bool handsFree, long ticksPerSecond) =>
        handsFree || keyTicks <= 0 || keyTicks > nowTicks || ticksPerSecond <= 0
        || nowTicks - keyTicks > StaleKeySeconds * ticksPerSecond ? nowTicks : keyTicks;
    /// <summary>
    /// The origin is the earlier of the key and begin stamps, and a reversed stage reads 0. Total
    /// is measured end to end, so truncation can make it differ from the sum. Example at 10,000,000
    /// ticks per second: stamps 0, 500,000, 1,500,000 and 3,000,000 give 50, 100, 150 and 300 ms.
    /// </summary>
    public static Reading Stages(long keyTicks, long beginTicks, long micCallTicks, long micRunningTicks,
        long ticksPerSecond)
    {
        // Called only after the guard below, so the rate is positive here; integer division
        // truncates.
        int Ms(long from, long to) => to <= from ? 0 : (int)((to - from) * 1000 / ticksPerSecond);
        if (ticksPerSecond <= 0)
        {
            return new Reading(0, 0, 0, 0);
        }
        long origin = Math.Min(keyTicks, beginTicks);
        return new Reading(
            Ms(origin, beginTicks),
            Ms(beginTicks, micCallTicks),
            Ms(micCallTicks, micRunningTicks),
            Ms(origin, micRunningTicks));
    }
    public static string Line(Reading s) =>
        $"start stages: key->begin {s.KeyToBegin} ms · preamble {s.Preamble} ms · mic start {s.MicStart} ms = {s.Total} ms";
    /// <summary>
    /// Exactly 400 ms already counts as late.
    /// </summary>
    public static bool IsLate(int totalMs) => totalMs >= LateStartNoticeMs;
    public static string LateLine(int totalMs) =>
        $"capture started LATE — {totalMs} ms after the key; the first words may be lost";
    public readonly record struct Reading(int KeyToBegin, int Preamble, int MicStart, int Total);
}
