/*
 * Draws a bottom-anchored Avalonia overlay in one of four forms, chosen in this order: a recovery
 * card when CardText is set and no notice is showing, a small pill for a notice or while
 * processing, a thin dot when idle, and otherwise a wider pill of audio level bars with an
 * optional live line above it. PushLevel feeds a ring buffer that the bars read from. RenderCard
 * records the card's rectangle, and OnPointerPressed hit-tests against it, so clicks follow
 * whatever the last render drew. A click raises CardHit as either Paste or Dismiss.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using CylaTix.Core;
using System;

namespace CylaTix.App;

public sealed class PillControl : Control
{
    public PillState State;
    public string? NoticeText;
    public string? LiveLine;
    public string? CardText;
    public RecoveryCardClass CardClass = RecoveryCardClass.Gentle;
    public bool CardUnclearEnding;
    public event Action<CardHitKind>? CardHit;
    /// <summary>
    /// Ring buffer with one slot per bar. _levelIndex counts every push, so taking it modulo 28
    /// gives the next slot to overwrite; after 30 pushes, the next write goes to slot 2.
    /// </summary>
    private readonly float[] _levels = new float[28];
    private int _levelIndex;
    /// <summary>
    /// Assigned only in RenderCard, so it holds the position of the most recently drawn card.
    /// </summary>
    private Rect _cardRect;

    public void PushLevel(float level)
    {
        _levels[_levelIndex % _levels.Length] = level;
        _levelIndex++;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // A notice hides the card (see Render), so a hidden card takes no clicks.
        if (CardText is null || NoticeText is not null) return;
        var p = e.GetPosition(this);
        if (!_cardRect.Contains(p)) return;
        // The 40x40 top-right square covers the drawn ✕; a click anywhere else on the card counts
        // as Paste.
        var dismiss = new Rect(_cardRect.Right - 40, _cardRect.Y, 40, 40);
        CardHit?.Invoke(dismiss.Contains(p) ? CardHitKind.Dismiss : CardHitKind.Paste);
        // The event is marked handled only when a card hit was reported, so clicks outside the
        // card still propagate.
        e.Handled = true;
    }

    public override void Render(DrawingContext context)
    {
        var pillBrush = new SolidColorBrush(PillTheme.Fill);
        var foreground = new SolidColorBrush(PillTheme.Foreground);
        var dim = new SolidColorBrush(PillTheme.Dim);

        if (CardText is not null && NoticeText is null)
        {
            RenderCard(context, pillBrush, foreground, dim);
            return;
        }

        if (NoticeText is not null || State == PillState.Processing)
        {
            var text = new FormattedText(NoticeText ?? "…", System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 13, foreground);
            // The 28 is 14 px of padding on each side, matching the text offset below; the width
            // never exceeds the control's width.
            var w = Math.Min(Bounds.Width, text.Width + 28);
            // Centred horizontally and 40 px above the bottom; a corner radius of 16 on a 32 px
            // height gives fully round ends.
            var rect = new Rect((Bounds.Width - w) / 2, Bounds.Height - 40, w, 32);
            context.DrawRectangle(pillBrush, null, rect, 16, 16);
            context.DrawText(text, new Point(rect.X + 14, rect.Y + (32 - text.Height) / 2));
            return;
        }

        if (State == PillState.Idle)
        {
            // Idle shows only a 64x8 bar, 12 px above the bottom edge.
            var dot = new Rect((Bounds.Width - 64) / 2, Bounds.Height - 12, 64, 8);
            context.DrawRectangle(pillBrush, null, dot, 4, 4);
            return;
        }

        var rect2 = new Rect((Bounds.Width - 280) / 2, Bounds.Height - 44, 280, 40);
        context.DrawRectangle(pillBrush, null, rect2, 20, 20);

        if (!string.IsNullOrEmpty(LiveLine))
        {
            var lineText = new FormattedText(LiveLine, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, dim);
            var w = lineText.Width + 20;
            // The live line floats 24 px above the pill and is 18 px tall; unlike the notice pill,
            // its width is not clamped to the control.
            var lineRect = new Rect((Bounds.Width - w) / 2, rect2.Y - 24, w, 18);
            context.DrawRectangle(pillBrush, null, lineRect, 9, 9);
            context.DrawText(lineText, new Point(lineRect.X + 10, lineRect.Y + (18 - lineText.Height) / 2));
        }

        var bars = _levels.Length;
        double barW = 4, gap = 5;
        // 28 bars times (4 + 5) is 252 px, so the row starts 14 px inside the 280 px pill.
        var startX = rect2.X + (rect2.Width - bars * (barW + gap)) / 2;
        for (var i = 0; i < bars; i++)
        {
            // Starting at _levelIndex puts the oldest sample on the left and the newest on the
            // right. Levels are scaled by 600 and clamped to 3–30 px, so 0.02 draws 12 px and 0.1
            // hits the 30 px cap.
            var lvl = Math.Clamp(_levels[(_levelIndex + i) % bars] * 600f, 3f, 30f);
            var x = startX + i * (barW + gap);
            context.DrawRectangle(foreground, null, new Rect(x, rect2.Y + (rect2.Height - lvl) / 2, barW, lvl), 2, 2);
        }
    }

    private void RenderCard(DrawingContext context, IBrush pillBrush, IBrush foreground, IBrush dim)
    {
        // The card is 304 px wide and fills the control's height, leaving an 8 px margin at the
        // top and bottom.
        _cardRect = new Rect((Bounds.Width - 304) / 2, 8, 304, Bounds.Height - 16);
        context.DrawRectangle(pillBrush, null, _cardRect, 14, 14);
        var type = new Typeface("Segoe UI");

        var text = new FormattedText(CardText!, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, type, 13, foreground)
        { MaxTextWidth = _cardRect.Width - 56, MaxTextHeight = 58, Trimming = TextTrimming.CharacterEllipsis };
        context.DrawText(text, new Point(_cardRect.X + 16, _cardRect.Y + 14));

        // Only ProvableFailure gets the short prompt; every other class gets the step-by-step
        // instructions.
        var prompt = CardClass == RecoveryCardClass.ProvableFailure
            ? "The text didn't land — click to paste it"
            : "If the text didn't appear, click into the text box so the cursor is blinking, then click here to paste";
        // With the hint, it starts 58 px up and then moves down 18 px, so the footer lands 40 px
        // above the bottom either way.
        var bottom = _cardRect.Bottom - (CardUnclearEnding ? 58.0 : 40);
        if (CardUnclearEnding)
        {
            var hint = new FormattedText("The last words were unclear — check the ending",
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, type, 11, dim)
            { MaxTextWidth = _cardRect.Width - 32 };
            context.DrawText(hint, new Point(_cardRect.X + 16, bottom));
            bottom += 18;
        }
        var meta = new FormattedText(prompt + "  ·  Esc to close",
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, type, 11, dim)
        { MaxTextWidth = _cardRect.Width - 32 };
        context.DrawText(meta, new Point(_cardRect.X + 16, bottom));

        // Dismiss ✕ at the card's top-right.
        var pen = new Pen(dim, 1.6);
        // The ✕ centre, 22 px from the right and 16 px from the top with 5 px arms, lies inside
        // the 40x40 dismiss square.
        var cx = _cardRect.Right - 22;
        var cy = _cardRect.Y + 16;
        context.DrawLine(pen, new Point(cx - 5, cy - 5), new Point(cx + 5, cy + 5));
        context.DrawLine(pen, new Point(cx - 5, cy + 5), new Point(cx + 5, cy - 5));
    }

    public enum CardHitKind { Paste, Dismiss }
}
