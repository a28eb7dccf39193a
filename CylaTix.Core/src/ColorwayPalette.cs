/*
 * Holds a full colorway as thirteen ThemeColor values in one positional record.
 */
namespace CylaTix.Core;

/// <summary>
/// Record equality compares all thirteen colors.
/// </summary>
public sealed record ColorwayPalette(
    ThemeColor Background,
    ThemeColor Sidebar,
    ThemeColor Card,
    ThemeColor CardBorder,
    ThemeColor Accent,
    ThemeColor TextPrimary,
    ThemeColor TextSecondary,
    ThemeColor BarFill,
    ThemeColor BarStroke,
    ThemeColor Waveform,
    ThemeColor BarText,
    ThemeColor SidebarPill,
    ThemeColor SidebarPillText);
