/*
 * Maps each Colorway value to a persisted string id, a display label and a ColorwayPalette for
 * light or dark mode. Parse reverses StoredId by scanning All, so ids only round-trip while they
 * stay distinct. ResolvedPalette returns one of two fixed neutral palettes for Default. For any
 * other colorway it looks up a seven-colour HueSet in Hues and hands it to LightScheme or
 * DarkScheme, which spread those hues over the palette's thirteen positional slots. Apart from the
 * two Default palettes, each call builds a new palette object.
 */
using System;
using System.Linq;

namespace CylaTix.Core;

/// <summary>
/// Colorway definitions for CylaTix: persisted ids, display labels,
/// parsing, and palette resolution.
///
/// Each colorway resolves to a <see cref="ColorwayPalette"/> via
/// <see cref="ResolvedPalette"/> — pick the colorway, toggle light/dark, and the
/// palette comes out cohesive.
/// </summary>
public static class Colorways {

    /// <summary>
    /// Enum.GetValues orders values by their underlying number, so Parse scans colorways in that
    /// order and the first one whose id matches wins.
    /// </summary>
    public static readonly Colorway[] All = (Colorway[])Enum.GetValues(typeof(Colorway));

    /// <summary>Persisted string id.</summary>
    public static string StoredId(this Colorway c) => c switch {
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
        _ => "default",
    };

    /// <summary>
    /// Matching is exact, case-sensitive string equality, so "Silver" or an unknown string falls
    /// back to Default, and so does null, since StoredId never returns null. Ids need not match
    /// enum names: "neoGreen" parses to Colorway.Citrus.
    /// </summary>
    public static Colorway Parse(string stored) =>
        All.FirstOrDefault(c => c.StoredId() == stored, Colorway.Default);

    /// <summary>
    /// Only three members get hand-written labels, and every other member shows its enum name. So
    /// Citrus is labelled "Citrus" while it is stored as "neoGreen", and a value outside the enum
    /// shows as its number.
    /// </summary>
    public static string Label(this Colorway c) => c switch {
        Colorway.Default => "Default",
        Colorway.OceanBlue => "Ocean Blue",
        Colorway.ChampagneSilver => "Champagne Silver",
        _ => c.ToString(),
    };

    /* ---- hue recipe (only used for non-Default colorways) ---- */
    private sealed record HueSet(
        ThemeColor Accent,
        ThemeColor Background,
        ThemeColor Sidebar,
        ThemeColor Card,
        ThemeColor BarFill,
        ThemeColor Waveform,
        ThemeColor BarText);

    /// <summary>The palette this colorway takes in light or dark mode. Pure, no state.</summary>
    public static ColorwayPalette ResolvedPalette(this Colorway c, bool darkMode) {
        // This check must come before Hues, which has no Default arm and would throw. Default
        // hands back the same shared static instance on every call, while other colorways get a
        // new palette each time.
        if (c == Colorway.Default) return darkMode ? DefaultDark : DefaultLight;

        var h = Hues(c);
        // The same HueSet serves both modes. Dark mode uses its Background, Sidebar, Card and
        // Accent directly, while light mode builds everything from BarFill, Waveform and BarText
        // alone.
        return darkMode ? DarkScheme(h) : LightScheme(h);
    }

    /// <summary>
    /// Every non-Default member has an arm here, and the discard arm throws
    /// ArgumentOutOfRangeException for Default or any undefined value. A new enum member therefore
    /// needs an arm here as well as in StoredId, or ResolvedPalette will throw for it.
    /// </summary>
    private static HueSet Hues(Colorway c) => c switch {
        Colorway.Silver =>
            new HueSet(
                new ThemeColor(0.86, 0.88, 0.91),
                new ThemeColor(0.2, 0.205, 0.215),
                new ThemeColor(0.24, 0.245, 0.255),
                new ThemeColor(0.275, 0.28, 0.29),
                new ThemeColor(0.91, 0.92, 0.94),
                new ThemeColor(0.34, 0.36, 0.39),
                new ThemeColor(0.24, 0.25, 0.28)),
        Colorway.Blush =>
            new HueSet(
                new ThemeColor(0.97, 0.69, 0.75),
                new ThemeColor(0.26, 0.17, 0.19),
                new ThemeColor(0.3, 0.20, 0.22),
                new ThemeColor(0.35, 0.23, 0.26),
                new ThemeColor(0.99, 0.83, 0.86),
                new ThemeColor(0.52, 0.22, 0.28),
                new ThemeColor(0.37, 0.13, 0.19)),
        Colorway.Citrus =>
            new HueSet(
                new ThemeColor(0.73, 0.89, 0.33),
                new ThemeColor(0.16, 0.25, 0.1),
                new ThemeColor(0.19, 0.29, 0.12),
                new ThemeColor(0.21, 0.33, 0.13),
                new ThemeColor(0.85, 0.96, 0.62),
                new ThemeColor(0.28, 0.4, 0.07),
                new ThemeColor(0.15, 0.27, 0.06)),
        Colorway.Indigo =>
            new HueSet(
                new ThemeColor(0.58, 0.62, 0.92),
                new ThemeColor(0.14, 0.15, 0.26),
                new ThemeColor(0.165, 0.175, 0.3),
                new ThemeColor(0.19, 0.2, 0.35),
                new ThemeColor(0.77, 0.80, 0.95),
                new ThemeColor(0.22, 0.26, 0.52),
                new ThemeColor(0.14, 0.15, 0.38)),
        Colorway.Sage =>
            new HueSet(
                new ThemeColor(0.7, 0.80, 0.66),
                new ThemeColor(0.17, 0.22, 0.15),
                new ThemeColor(0.2, 0.26, 0.18),
                new ThemeColor(0.23, 0.3, 0.21),
                new ThemeColor(0.86, 0.92, 0.81),
                new ThemeColor(0.25, 0.34, 0.22),
                new ThemeColor(0.18, 0.25, 0.16)),
        Colorway.OceanBlue =>
            new HueSet(
                new ThemeColor(0.5, 0.67, 0.92),
                new ThemeColor(0.1, 0.16, 0.27),
                new ThemeColor(0.125, 0.195, 0.32),
                new ThemeColor(0.15, 0.23, 0.37),
                new ThemeColor(0.75, 0.85, 0.97),
                new ThemeColor(0.12, 0.24, 0.45),
                new ThemeColor(0.08, 0.17, 0.33)),
        Colorway.Lavender =>
            new HueSet(
                new ThemeColor(0.77, 0.7, 0.93),
                new ThemeColor(0.19, 0.15, 0.27),
                new ThemeColor(0.225, 0.18, 0.32),
                new ThemeColor(0.26, 0.21, 0.37),
                new ThemeColor(0.88, 0.83, 0.98),
                new ThemeColor(0.32, 0.24, 0.5),
                new ThemeColor(0.24, 0.18, 0.38)),
        Colorway.Coral =>
            new HueSet(
                new ThemeColor(0.98, 0.62, 0.55),
                new ThemeColor(0.26, 0.15, 0.13),
                new ThemeColor(0.3, 0.18, 0.155),
                new ThemeColor(0.35, 0.21, 0.18),
                new ThemeColor(1.0, 0.83, 0.78),
                new ThemeColor(0.45, 0.18, 0.13),
                new ThemeColor(0.35, 0.14, 0.1)),
        Colorway.Tangerine =>
            new HueSet(
                new ThemeColor(0.98, 0.62, 0.3),
                new ThemeColor(0.26, 0.18, 0.09),
                new ThemeColor(0.3, 0.215, 0.105),
                new ThemeColor(0.35, 0.25, 0.12),
                new ThemeColor(1.0, 0.85, 0.64),
                new ThemeColor(0.48, 0.26, 0.05),
                new ThemeColor(0.38, 0.2, 0.04)),
        Colorway.Maroon =>
            new HueSet(
                new ThemeColor(0.92, 0.45, 0.5),
                new ThemeColor(0.25, 0.12, 0.13),
                new ThemeColor(0.295, 0.145, 0.16),
                new ThemeColor(0.34, 0.17, 0.19),
                new ThemeColor(0.97, 0.75, 0.77),
                new ThemeColor(0.42, 0.12, 0.16),
                new ThemeColor(0.33, 0.09, 0.12)),
        Colorway.Espresso =>
            new HueSet(
                new ThemeColor(0.84, 0.65, 0.47),
                new ThemeColor(0.22, 0.17, 0.12),
                new ThemeColor(0.26, 0.20, 0.145),
                new ThemeColor(0.30, 0.23, 0.17),
                new ThemeColor(0.92, 0.83, 0.71),
                new ThemeColor(0.35, 0.24, 0.14),
                new ThemeColor(0.28, 0.19, 0.11)),
        Colorway.ChampagneSilver =>
            new HueSet(
                new ThemeColor(0.89, 0.85, 0.76),
                new ThemeColor(0.21, 0.20, 0.17),
                new ThemeColor(0.25, 0.24, 0.205),
                new ThemeColor(0.29, 0.28, 0.24),
                new ThemeColor(0.94, 0.92, 0.85),
                new ThemeColor(0.36, 0.33, 0.26),
                new ThemeColor(0.28, 0.26, 0.20)),
        Colorway.Graphite =>
            new HueSet(
                new ThemeColor(0.64, 0.66, 0.7),
                new ThemeColor(0.17, 0.18, 0.2),
                new ThemeColor(0.205, 0.215, 0.235),
                new ThemeColor(0.24, 0.25, 0.27),
                new ThemeColor(0.84, 0.86, 0.89),
                new ThemeColor(0.25, 0.27, 0.30),
                new ThemeColor(0.2, 0.21, 0.24)),
        _ => throw new ArgumentOutOfRangeException(nameof(c)),
    };

    /// <summary>
    /// Light surfaces are mixes of the fill hue with White or Waveform at fixed weights, so editing
    /// a colorway's BarFill shifts its light background, sidebar, card and toast together.
    /// </summary>
    private static ColorwayPalette LightScheme(HueSet h) {
        var pane = h.BarFill;
        var w = h.Waveform;

        // Arguments follow the slot order labelled in DefaultLight. Waveform fills the subtle (at
        // 0.2 opacity), accent, waveform and live accent slots, and BarText fills primary text,
        // bar text, bar border (0.25) and secondary text (0.68). The three mix weights set the
        // surfaces apart: card 0.12 and background 0.45 with White, and sidebar 0.16 with
        // Waveform.
        return new ColorwayPalette(
            pane.Mixed(0.45, ThemeColor.White),
            pane.Mixed(0.16, w),
            pane.Mixed(0.12, ThemeColor.White),
            h.Waveform.WithOpacity(0.2),
            h.Waveform,
            h.BarText,
            h.BarText.WithOpacity(0.68),
            h.BarFill.WithOpacity(0.84),
            h.BarText.WithOpacity(0.25),
            h.Waveform,
            h.BarText,
            h.Waveform,
            pane.Mixed(0.65, ThemeColor.White)
        );
    }

    /// <summary>
    /// Same slot order as LightScheme. The bar fill, bar border, waveform and bar text slots take
    /// the same values as in light mode, so bars look alike whichever mode is on. Primary and
    /// secondary text are translucent white whatever the hue, and BarText doubles as the live toast
    /// background.
    /// </summary>
    private static ColorwayPalette DarkScheme(HueSet h) => new ColorwayPalette(
        h.Background,
        h.Sidebar,
        h.Card,
            ThemeColor.White.WithOpacity(0.08),
        h.Accent,
            ThemeColor.White.WithOpacity(0.94),
            ThemeColor.White.WithOpacity(0.62),
        h.BarFill.WithOpacity(0.84),
        h.BarText.WithOpacity(0.25),
        h.Waveform,
        h.BarText,
        h.Accent,
        h.BarText
    );

    /* ---- neutral pair (Colorway.Default) ---- */

    public static readonly ColorwayPalette DefaultDark = new ColorwayPalette(
        new ThemeColor(0.082, 0.082, 0.09),
        new ThemeColor(0.06, 0.06, 0.066),
        new ThemeColor(0.125, 0.125, 0.138),
        ThemeColor.White.WithOpacity(0.07),
        new ThemeColor(0.96, 0.76, 0.76),
        ThemeColor.White.WithOpacity(0.92),
        ThemeColor.White.WithOpacity(0.55),
        ThemeColor.Black,
        ThemeColor.Black.WithOpacity(0.0),
        ThemeColor.White,
        ThemeColor.White,
        new ThemeColor(0.96, 0.76, 0.76),
        new ThemeColor(0.15, 0.1, 0.1)
    );

    /// <summary>
    /// Default is specified in bytes and never passes through a HueSet, so edits here leave other
    /// colorways untouched and the reverse holds too. Several slots repeat a colour: background and
    /// live toast bg are identical, accent equals live accent, and bar border reuses the waveform
    /// colour at 0.35 opacity.
    /// </summary>
    public static readonly ColorwayPalette DefaultLight = new ColorwayPalette(
        ThemeColor.FromBytes(251, 247, 228),   // background
        ThemeColor.FromBytes(233, 226, 198),   // sidebar
        ThemeColor.FromBytes(244, 239, 216),   // card
        ThemeColor.FromBytes(25, 25, 19).WithOpacity(0.12),  // subtle (#191913)
        ThemeColor.FromBytes(151, 133, 88),     // accent
        ThemeColor.FromBytes(25, 25, 19),       // primary text (#191913)
        ThemeColor.FromBytes(85, 85, 74),       // secondary text (#55554A)
        ThemeColor.FromBytes(242, 234, 208).WithOpacity(0.94),  // bar fill
        ThemeColor.FromBytes(122, 106, 66).WithOpacity(0.35),    // bar border
        ThemeColor.FromBytes(122, 106, 66),    // waveform
        ThemeColor.FromBytes(92, 79, 50),      // bar text (#5C4F32)
        ThemeColor.FromBytes(151, 133, 88),    // live accent
        ThemeColor.FromBytes(251, 247, 228)    // live toast bg
    );
}
