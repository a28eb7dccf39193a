/*
 * Defines the selectable colorways, the string ids they are saved under, their picker labels, and
 * how a colorway plus a dark or light flag resolves to a full thirteen-colour palette. Default
 * resolves to one of two fixed palettes, and every other colorway supplies a seven-colour HueSet
 * through Hues. DarkScheme mostly copies that set's own dark surfaces. LightScheme ignores those
 * surfaces and derives each one by blending the set's BarFill toward white or toward its Waveform
 * ink. Parse is the inverse of StoredId, found by scanning All, so it stays correct only while
 * each stored id is distinct.
 */
namespace CylaTix.Core;

/// <summary>
/// Members take numbers in declaration order, so Default is 0 and equals default(Colorway).
/// Reordering members changes the order of Colorways.All, but the StoredId strings are unaffected.
/// </summary>
public enum Colorway
{
    Default,
    Silver,
    Blush,
    /// <summary>
    /// Its stored id is "neoGreen" rather than its lowercased name, so renaming this member must
    /// leave that mapping in StoredId alone or saved selections will parse back to Default.
    /// </summary>
    Citrus,
    Indigo,
    Sage,
    OceanBlue,
    Lavender,
    Coral,
    Tangerine,
    Maroon,
    Espresso,
    ChampagneSilver,
    Graphite
}

/// <summary>
/// Every value the UI needs to paint without caring which user-selected colorway is active.
/// </summary>
/// <param name="Background">Main canvas tint, pane column, chrome strip behind the card.</param>
/// <param name="Sidebar">Source/preset pane column tint.</param>
/// <param name="Card">Elevated surface for grouped controls.</param>
/// <param name="CardBorder">Subtle divider tint for sections, pills, toolbar strokes.</param>
/// <param name="Accent">Highlight tint of the colorway.</param>
/// <param name="TextPrimary">High-contrast text colour for body copy and headings.</param>
/// <param name="TextSecondary">Secondary copy that stays readable on <see cref="Card"/>.</param>
/// <param name="BarFill">Fill of the bars overlay.</param>
/// <param name="BarStroke">Top/bottom stroke hairline for those bars.</param>
/// <param name="Waveform">Waveform stripe when the editor paints one by default.</param>
/// <param name="BarText">Ink for time / loop labels inside the bars.</param>
/// <param name="SidebarPill">Filled pill on the currently selected list row.</param>
/// <param name="SidebarPillText">Ink drawn on <see cref="SidebarPill"/>.</param>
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

/// <summary>
/// Static helpers over Colorway. The palettes are immutable records, so ResolvedPalette can hand
/// out the shared DefaultDark and DefaultLight instances directly.
/// </summary>
public static class Colorways
{
    /// <summary>
    /// Enum.GetValues returns members sorted by numeric value, so this array runs Default, Silver,
    /// … Graphite and includes Default; Parse scans it in that order.
    /// </summary>
    public static readonly Colorway[] All = (Colorway[])Enum.GetValues(typeof(Colorway));

    /// <summary>
    /// Hand-tuned dark palette used only for Default and not built from a HueSet. BarStroke has
    /// opacity 0, so bars draw with no visible hairline, and SidebarPill reuses the Accent tint.
    /// </summary>
    public static readonly ColorwayPalette DefaultDark = new ColorwayPalette(
        Background: new ThemeColor(0.082, 0.082, 0.09),
        Sidebar: new ThemeColor(0.06, 0.06, 0.066),
        Card: new ThemeColor(0.125, 0.125, 0.138),
        CardBorder: ThemeColor.White.WithOpacity(0.07),
        Accent: new ThemeColor(0.96, 0.76, 0.76),
        TextPrimary: ThemeColor.White.WithOpacity(0.92),
        TextSecondary: ThemeColor.White.WithOpacity(0.55),
        BarFill: ThemeColor.Black,
        BarStroke: ThemeColor.Black.WithOpacity(0),
        Waveform: ThemeColor.White,
        BarText: ThemeColor.White,
        SidebarPill: new ThemeColor(0.96, 0.76, 0.76),
        SidebarPillText: new ThemeColor(0.15, 0.1, 0.1));

    /// <summary>
    /// Light palette for Default, written as 0–255 bytes that FromBytes divides by 255, so 251
    /// becomes about 0.984. Opacity on CardBorder, BarFill and BarStroke is applied afterwards with
    /// WithOpacity instead of through FromBytes' alpha argument.
    /// </summary>
    public static readonly ColorwayPalette DefaultLight = new ColorwayPalette(
        Background: ThemeColor.FromBytes(251, 247, 228),
        Sidebar: ThemeColor.FromBytes(233, 226, 198),
        Card: ThemeColor.FromBytes(244, 239, 216),
        CardBorder: ThemeColor.FromBytes(25, 25, 19).WithOpacity(0.12),
        Accent: ThemeColor.FromBytes(151, 133, 88),
        TextPrimary: ThemeColor.FromBytes(25, 25, 19),
        TextSecondary: ThemeColor.FromBytes(85, 85, 74),
        BarFill: ThemeColor.FromBytes(242, 234, 208).WithOpacity(0.94),
        BarStroke: ThemeColor.FromBytes(122, 106, 66).WithOpacity(0.35),
        Waveform: ThemeColor.FromBytes(122, 106, 66),
        BarText: ThemeColor.FromBytes(92, 79, 50),
        SidebarPill: ThemeColor.FromBytes(151, 133, 88),
        SidebarPillText: ThemeColor.FromBytes(251, 247, 228));

    /// <summary>Stable ids persisted in settings.</summary>
    public static string StoredId(this Colorway c) => c switch
    {
        Colorway.Default => "default",
        Colorway.Silver => "silver",
        Colorway.Blush => "blush",
        Colorway.Citrus => "neoGreen",
        Colorway.Indigo => "indigo",
        Colorway.Sage => "sage",
        Colorway.OceanBlue => "oceanBlue",
        Colorway.Lavender => "lavender",
        Colorway.Coral => "coral",
        Colorway.Tangerine => "tangerine",
        Colorway.Maroon => "maroon",
        Colorway.Espresso => "espresso",
        Colorway.ChampagneSilver => "champagneSilver",
        Colorway.Graphite => "graphite",
        _ => "default"
    };

    /// <summary>
    /// Compares the input against each StoredId with case-sensitive ordinal equality and returns
    /// the first match. Anything unknown falls back to Default, including null or empty input,
    /// because StoredId never returns either. Example: "neoGreen" gives Citrus, but "NeoGreen" or
    /// "citrus" gives Default.
    /// </summary>
    public static Colorway Parse(string stored) =>
        All.FirstOrDefault(c => StoredId(c) == stored, Colorway.Default);

    /// <summary>Display label in the colorway picker.</summary>
    public static string Label(this Colorway c) => c switch
    {
        Colorway.Default => "Default",
        Colorway.OceanBlue => "Ocean Blue",
        Colorway.ChampagneSilver => "Champagne Silver",
        _ => c.ToString()
    };

    /// <summary>Resolve the semantic palette for the currently selected colorway + appearance.</summary>
    public static ColorwayPalette ResolvedPalette(this Colorway c, bool darkMode)
    {
        // Default must be caught here because Hues has no arm for it and would throw
        // ArgumentOutOfRangeException.
        if (c == Colorway.Default)
            return darkMode ? DefaultDark : DefaultLight;

        // A number outside the declared members also reaches Hues and throws here, whereas
        // StoredId maps the same value to "default".
        var h = Hues(c);
        return darkMode ? DarkScheme(h) : LightScheme(h);
    }

    /// <summary>
    /// Seven base colours per colorway, in the positional order Accent, Background, Sidebar, Card,
    /// BarFill, Waveform, BarText, which every Hues entry relies on. DarkScheme reads all seven.
    /// LightScheme reads only BarFill, Waveform and BarText, so the first four affect dark mode
    /// alone.
    /// </summary>
    private sealed record HueSet(
        ThemeColor Accent,
        ThemeColor Background,
        ThemeColor Sidebar,
        ThemeColor Card,
        ThemeColor BarFill,
        ThemeColor Waveform,
        ThemeColor BarText);

    /// <summary>
    /// Each entry passes its seven colours positionally in HueSet order, so swapping two arguments
    /// silently swaps their roles instead of failing to compile. The discard arm throws for Default
    /// and for any number not declared in the enum.
    /// </summary>
    private static HueSet Hues(Colorway c) => c switch
    {
        Colorway.Silver => new HueSet(
            new ThemeColor(0.86, 0.88, 0.91),
            new ThemeColor(0.2, 0.205, 0.215),
            new ThemeColor(0.24, 0.245, 0.255),
            new ThemeColor(0.275, 0.28, 0.29),
            new ThemeColor(0.91, 0.92, 0.94),
            new ThemeColor(0.34, 0.36, 0.39),
            new ThemeColor(0.24, 0.25, 0.28)),
        Colorway.Blush => new HueSet(
            new ThemeColor(0.97, 0.69, 0.75),
            new ThemeColor(0.26, 0.17, 0.19),
            new ThemeColor(0.3, 0.2, 0.22),
            new ThemeColor(0.35, 0.23, 0.26),
            new ThemeColor(0.99, 0.83, 0.86),
            new ThemeColor(0.52, 0.22, 0.28),
            new ThemeColor(0.37, 0.13, 0.19)),
        Colorway.Citrus => new HueSet(
            new ThemeColor(0.73, 0.89, 0.33),
            new ThemeColor(0.16, 0.25, 0.1),
            new ThemeColor(0.19, 0.29, 0.12),
            new ThemeColor(0.21, 0.33, 0.13),
            new ThemeColor(0.85, 0.96, 0.62),
            new ThemeColor(0.28, 0.4, 0.07),
            new ThemeColor(0.15, 0.27, 0.06)),
        Colorway.Indigo => new HueSet(
            new ThemeColor(0.58, 0.62, 0.92),
            new ThemeColor(0.14, 0.15, 0.26),
            new ThemeColor(0.165, 0.175, 0.3),
            new ThemeColor(0.19, 0.2, 0.35),
            new ThemeColor(0.77, 0.8, 0.95),
            new ThemeColor(0.22, 0.26, 0.52),
            new ThemeColor(0.14, 0.15, 0.38)),
        Colorway.Sage => new HueSet(
            new ThemeColor(0.7, 0.8, 0.66),
            new ThemeColor(0.17, 0.22, 0.15),
            new ThemeColor(0.2, 0.26, 0.18),
            new ThemeColor(0.23, 0.3, 0.21),
            new ThemeColor(0.86, 0.92, 0.81),
            new ThemeColor(0.25, 0.34, 0.22),
            new ThemeColor(0.18, 0.25, 0.16)),
        Colorway.OceanBlue => new HueSet(
            new ThemeColor(0.5, 0.67, 0.92),
            new ThemeColor(0.1, 0.16, 0.27),
            new ThemeColor(0.125, 0.195, 0.32),
            new ThemeColor(0.15, 0.23, 0.37),
            new ThemeColor(0.75, 0.85, 0.97),
            new ThemeColor(0.12, 0.24, 0.45),
            new ThemeColor(0.08, 0.17, 0.33)),
        Colorway.Lavender => new HueSet(
            new ThemeColor(0.77, 0.7, 0.93),
            new ThemeColor(0.19, 0.15, 0.27),
            new ThemeColor(0.225, 0.18, 0.32),
            new ThemeColor(0.26, 0.21, 0.37),
            new ThemeColor(0.88, 0.83, 0.98),
            new ThemeColor(0.32, 0.24, 0.5),
            new ThemeColor(0.24, 0.18, 0.38)),
        Colorway.Coral => new HueSet(
            new ThemeColor(0.98, 0.62, 0.55),
            new ThemeColor(0.26, 0.15, 0.13),
            new ThemeColor(0.3, 0.18, 0.155),
            new ThemeColor(0.35, 0.21, 0.18),
            new ThemeColor(1.0, 0.83, 0.78),
            new ThemeColor(0.45, 0.18, 0.13),
            new ThemeColor(0.35, 0.14, 0.1)),
        Colorway.Tangerine => new HueSet(
            new ThemeColor(0.98, 0.62, 0.3),
            new ThemeColor(0.26, 0.18, 0.09),
            new ThemeColor(0.3, 0.215, 0.105),
            new ThemeColor(0.35, 0.25, 0.12),
            new ThemeColor(1.0, 0.85, 0.64),
            new ThemeColor(0.48, 0.26, 0.05),
            new ThemeColor(0.38, 0.2, 0.04)),
        Colorway.Maroon => new HueSet(
            new ThemeColor(0.92, 0.45, 0.5),
            new ThemeColor(0.25, 0.12, 0.13),
            new ThemeColor(0.295, 0.145, 0.16),
            new ThemeColor(0.34, 0.17, 0.19),
            new ThemeColor(0.97, 0.75, 0.77),
            new ThemeColor(0.42, 0.12, 0.16),
            new ThemeColor(0.33, 0.09, 0.12)),
        Colorway.Espresso => new HueSet(
            new ThemeColor(0.84, 0.65, 0.47),
            new ThemeColor(0.22, 0.17, 0.12),
            new ThemeColor(0.26, 0.2, 0.145),
            new ThemeColor(0.3, 0.23, 0.17),
            new ThemeColor(0.92, 0.83, 0.71),
            new ThemeColor(0.35, 0.24, 0.14),
            new ThemeColor(0.28, 0.19, 0.11)),
        Colorway.ChampagneSilver => new HueSet(
            new ThemeColor(0.89, 0.85, 0.76),
            new ThemeColor(0.21, 0.2, 0.17),
            new ThemeColor(0.25, 0.24, 0.205),
            new ThemeColor(0.29, 0.28, 0.24),
            new ThemeColor(0.94, 0.92, 0.85),
            new ThemeColor(0.36, 0.33, 0.26),
            new ThemeColor(0.28, 0.26, 0.2)),
        Colorway.Graphite => new HueSet(
            new ThemeColor(0.64, 0.66, 0.7),
            new ThemeColor(0.17, 0.18, 0.2),
            new ThemeColor(0.205, 0.215, 0.235),
            new ThemeColor(0.24, 0.25, 0.27),
            new ThemeColor(0.84, 0.86, 0.89),
            new ThemeColor(0.25, 0.27, 0.3),
            new ThemeColor(0.2, 0.21, 0.24)),
        _ => throw new ArgumentOutOfRangeException(nameof(c))
    };

    /// <summary>
    /// Builds the light palette from only BarFill (the pane) and the two inks, ignoring the set's
    /// dark surfaces. Background, Card and SidebarPillText lighten the pane toward white by 45%,
    /// 12% and 65%, while Sidebar moves it 16% toward the Waveform ink. Example with Silver: a pane
    /// red of 0.91 becomes 0.91 + 0.09 × 0.45 ≈ 0.95 for Background and 0.91 + (0.34 − 0.91) × 0.16
    /// ≈ 0.82 for Sidebar. Waveform serves as Accent, as the pill fill and, at 20% opacity, as the
    /// border.
    /// </summary>
    private static ColorwayPalette LightScheme(HueSet h)
    {
        var pane = h.BarFill;
        var ink = h.Waveform;
        return new ColorwayPalette(
            Background: pane.Mixed(0.45, ThemeColor.White),
            Sidebar: pane.Mixed(0.16, ink),
            Card: pane.Mixed(0.12, ThemeColor.White),
            CardBorder: h.Waveform.WithOpacity(0.2),
            Accent: h.Waveform,
            TextPrimary: h.BarText,
            TextSecondary: h.BarText.WithOpacity(0.68),
            BarFill: h.BarFill.WithOpacity(0.84),
            BarStroke: h.BarText.WithOpacity(0.25),
            Waveform: h.Waveform,
            BarText: h.BarText,
            SidebarPill: h.Waveform,
            SidebarPillText: pane.Mixed(0.65, ThemeColor.White));
    }

    /// <summary>
    /// Uses the set's own Background, Sidebar and Card directly, and its Accent for both the accent
    /// and the pill. Text is white at fixed opacities rather than tinted, and pill text is the
    /// BarText ink drawn on the Accent pill. BarFill, BarStroke, Waveform and BarText are built
    /// exactly as in LightScheme, so the bars look the same in both appearances.
    /// </summary>
    private static ColorwayPalette DarkScheme(HueSet h) => new ColorwayPalette(
        Background: h.Background,
        Sidebar: h.Sidebar,
        Card: h.Card,
        CardBorder: ThemeColor.White.WithOpacity(0.08),
        Accent: h.Accent,
        TextPrimary: ThemeColor.White.WithOpacity(0.94),
        TextSecondary: ThemeColor.White.WithOpacity(0.62),
        BarFill: h.BarFill.WithOpacity(0.84),
        BarStroke: h.BarText.WithOpacity(0.25),
        Waveform: h.Waveform,
        BarText: h.BarText,
        SidebarPill: h.Accent,
        SidebarPillText: h.BarText);
}
