namespace CylaTix.Core;

/// <summary>
/// The pure open-chip-menu state machine, extracted so it can be unit-tested on its own.
/// The app feeds it the open chip id and what the click landed on; it
/// answers what the menu should do — far simpler to cover than exercising WPF hit-testing
/// through the whole window.
///
/// The pill is a *toggle* (click it again closes), clicking another chip swaps, and a click
/// on the menu surface itself passes through so the items keep working — without that,
/// Start/Cancel would close the menu before their click ever reaches them.
/// </summary>
public static class ChipMenuLogic
{
    /// What the click landed on.
    public enum RegionKind
    {
        /// A real chip; `Region.ChipId` is it.
        Chip,
        /// The pill, on a chip other than the one the menu is open for.
        PillElsewhere,
        /// The menu's popup surface itself.
        MenuSurface,
        /// Anywhere else on the chip row / toolbar.
        Outside,
    }

    /// <summary>
    /// ChipId is read only when Kind is Chip. The shared non-chip instances carry a placeholder id
    /// that OnClick never compares.
    /// </summary>
    public readonly record struct Region(RegionKind Kind, string ChipId)
    {
        public static readonly Region PillElsewhere = new(RegionKind.PillElsewhere, "");
        /// <summary>
        /// MenuSurface is the only non-chip region that never closes an open menu.
        /// </summary>
        public static readonly Region MenuSurface = new(RegionKind.MenuSurface, "");
        public static readonly Region Outside = new(RegionKind.Outside, "");
        public static Region Chip(string id) => new(RegionKind.Chip, id);
    }

    /// What the click means for the menu.
    public enum ActionKind
    {
        /// Open the menu for a different chip.
        Open,
        /// Close the menu.
        Close,
        /// Close this chip's menu and open another chip's, in one step.
        CloseThenOpen,
        /// Leave it alone — the menu handles the click itself.
        PassThrough,
    }

    /// <summary>
    /// As with Region, ChipId matters only for Open and CloseThenOpen. Close and PassThrough carry
    /// a placeholder id that callers should ignore.
    /// </summary>
    public readonly record struct MenuAction(ActionKind Kind, string ChipId)
    {
        /// <summary>
        /// Close is returned for a same-chip click, for PillElsewhere, for Outside and for any
        /// other region kind.
        /// </summary>
        public static readonly MenuAction Close = new(ActionKind.Close, "");
        public static readonly MenuAction PassThrough = new(ActionKind.PassThrough, "");
        /// <summary>
        /// Open and CloseThenOpen are the only actions whose id names the chip to show next.
        /// </summary>
        public static MenuAction Open(string id) => new(ActionKind.Open, id);
        public static MenuAction CloseThenOpen(string id) => new(ActionKind.CloseThenOpen, id);
    }

    // padding is the breathing room around the menu, so it closes as you move away rather
    // than the instant the pointer steps off the chip.

    /// <summary>
    /// What clicking at <paramref name="region"/> means while <paramref name="openChip"/>'s menu
    /// is open (<c>null</c> when it's closed).
    /// </summary>
    public static MenuAction OnClick(string? openChip, Region region)
    {
        // A null openChip is the only "closed" signal. Any non-null id, even an empty one, counts
        // as open.
        if (openChip is null)
            // Closed: only a click on a chip opens it. The pill isn't an opener — chips are
            // — so clicking the pill does nothing.
            return region.Kind == RegionKind.Chip ? MenuAction.Open(region.ChipId) : MenuAction.PassThrough;

        // Chip ids are compared with ordinal string equality, so ids that differ only in case
        // count as different chips and trigger CloseThenOpen. Outside, and any enum value not
        // listed, closes the menu. Only MenuSurface leaves it open.
        return region.Kind switch
        {
            // The same chip → close; a different chip → swap the menu over to it.
            RegionKind.Chip => region.ChipId == openChip
                ? MenuAction.Close
                : MenuAction.CloseThenOpen(region.ChipId),
            // The pill is a different chip's menu entirely.
            RegionKind.PillElsewhere => MenuAction.Close,
            // The menu's own surface: let it handle the click.
            RegionKind.MenuSurface => MenuAction.PassThrough,
            _ => MenuAction.Close,
        };
    }

    /// <summary>
    /// Whether Escape should be consumed to close the menu, rather than reaching the board
    /// (where it clears the selection). Consuming it when the menu is open closes the menu
    /// *instead of* clearing the selection, so two Escapes don't both fire at once.
    /// </summary>
    public static bool ConsumesEscape(string? openChip) => openChip is not null;

    /// <summary>
    /// The rectangular zone spanning the menu and its padding, to open (<c>x</c>, <c>y</c>)
    /// with size (<c>w</c>, <c>h</c>) around an anchor — the pill at the menu's bottom-left,
    /// opening upward. Keeping the pointer inside it keeps the menu open.
    /// </summary>
    public static (double x, double y, double w, double h) MenuZone(
        double anchorX, double anchorY, double menuWidth, double menuHeight, double padding = 24)
        => (
            anchorX - padding,
            anchorY - menuHeight - padding,
            menuWidth + padding * 2,
            menuHeight + padding * 2);
}
