using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CylaTix.Core;

namespace CylaTix.App;

/// <summary>
/// The HUD: a borderless, transparent, always-on-top window at the bottom centre of the screen
/// holding one <see cref="PillControl"/>. It never takes focus, so the text box the user dictates
/// into keeps it. The controller calls it from the hook, audio and decode threads: every member
/// posts its work to the UI thread.
/// </summary>
public sealed class PillWindow : Window
{
    private readonly PillControl _pill = new();
    /// <summary>Bumped by every notice, so an older notice's timer does not clear a newer one.</summary>
    private int _noticeGeneration;

    public event Action? CardPasteClicked;
    public event Action? CardDismissClicked;

    public PillWindow()
    {
        Title = "CylaTix";
        Width = 600;
        Height = 150;
        CanResize = false;
        WindowDecorations = WindowDecorations.None;
        ShowActivated = false;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Content = _pill;
        _pill.CardHit += kind =>
            (kind == PillControl.CardHitKind.Paste ? CardPasteClicked : CardDismissClicked)?.Invoke();
        // ShowActivated only covers the showing: a click on the card would still activate the
        // window and take the focus from the text box the card pastes into.
        Opened += (_, _) => { if (OperatingSystem.IsWindows() && TryGetPlatformHandle() is { } handle) Win32.NoActivate(handle.Handle); };
    }

    /// <summary>Centres the window horizontally on the primary screen's working area, its
    /// bottom edge on the working area's bottom (above the taskbar). An X server that names no
    /// primary output (Xvfb) gives its first screen.</summary>
    public void PositionBottomCenter() => Dispatcher.UIThread.Post(() =>
    {
        var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
        if (screen is null) return;
        var area = screen.WorkingArea;
        int width = (int)(Width * screen.Scaling);
        int height = (int)(Height * screen.Scaling);
        Position = new PixelPoint(area.X + (area.Width - width) / 2, area.Bottom - height);
    });

    /// <summary>A new state replaces any notice still up, so the level bars show at once. Back at
    /// rest a notice keeps its time: the controller posts one (the punctuation tip) just before it
    /// sets Idle after a paste.</summary>
    public void SetState(PillState state) => Dispatcher.UIThread.Post(() =>
    {
        _pill.State = state;
        if (state != PillState.Idle)
        {
            _pill.NoticeText = null;
            _noticeGeneration++;
        }
        _pill.InvalidateVisual();
    });

    /// <summary>Shows <paramref name="text"/> for <paramref name="seconds"/>. After
    /// SetState(Processing) the error paths end with a notice alone, so a notice also ends
    /// Processing: once it goes, the pill is back at rest.</summary>
    public void Notice(string text, double seconds) => Dispatcher.UIThread.Post(() =>
    {
        if (_pill.State == PillState.Processing) _pill.State = PillState.Idle;
        _pill.NoticeText = text;
        int generation = ++_noticeGeneration;
        _pill.InvalidateVisual();
        DispatcherTimer.RunOnce(() =>
        {
            if (generation != _noticeGeneration) return;
            _pill.NoticeText = null;
            _pill.InvalidateVisual();
        }, TimeSpan.FromSeconds(seconds));
    });

    public void SetLevel(float level) => Dispatcher.UIThread.Post(() =>
    {
        _pill.PushLevel(level);
        if (_pill.State == PillState.Recording) _pill.InvalidateVisual();
    });

    public void SetLiveLine(string? line) => Dispatcher.UIThread.Post(() =>
    {
        _pill.LiveLine = line;
        _pill.InvalidateVisual();
    });

    /// <summary>The recovery card. It is the end of a dictation too, so it ends
    /// Processing.</summary>
    public void ShowCard(string text, RecoveryCardClass cls, bool unclearEnding) => Dispatcher.UIThread.Post(() =>
    {
        if (_pill.State == PillState.Processing) _pill.State = PillState.Idle;
        _pill.CardText = text;
        _pill.CardClass = cls;
        _pill.CardUnclearEnding = unclearEnding;
        _pill.InvalidateVisual();
    });

    public void HideCard() => Dispatcher.UIThread.Post(() =>
    {
        _pill.CardText = null;
        _pill.InvalidateVisual();
    });

    /// <summary>Paints again with the current <see cref="PillTheme"/> colours.</summary>
    public void Repaint() => Dispatcher.UIThread.Post(_pill.InvalidateVisual);
}
