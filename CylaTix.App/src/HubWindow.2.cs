/*
 * Builds the app's main window as a sidebar plus one page at a time, and throws away and recreates
 * the whole visual tree whenever the section, theme or persisted data changes. Rebuild is the
 * single entry point: it reads _section, asks the matching Build…Page method for a fresh control
 * tree and places it beside the sidebar. State that must survive a rebuild lives in fields or in
 * shared static stores (History, WinSettings, FeedbackDraft, AccountFlow), not in the controls.
 * Feedback upload and account calls run on Task.Run and post their UI updates back through
 * Dispatcher.UIThread. Closing the window hides it unless CloseForExit set the exit flag first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Avalonia.Threading;
using System.Threading.Tasks;

using CylaTix.Core;

namespace CylaTix.App;

/// <summary>The main hub window: sidebar + sections — Home, History, Dictionary, Settings, Account.
/// Non-modal; closing only hides it until the app exits.</summary>
public sealed class HubWindow : Window
{
    /// <summary>
    /// Pages the window can show. Rebuild maps each one to a builder, and Home is also the fallback
    /// arm of its switch.
    /// </summary>
    enum Section { Home, History, Dictionary, Settings, Account }
    /// <summary>
    /// Survives rebuilds and hide/show, so reopening the window returns to the last page viewed
    /// unless OpenAccount overrides it.
    /// </summary>
    private Section _section = Section.Home;
    /// <summary>
    /// Used here only to push a changed hotkey through ApplySettings.
    /// </summary>
    private readonly DictationController _controller;
    // Called with the picked locale when the app language changes.
    private readonly Action<string> _switchLocale;
    /// <summary>
    /// Set only by CloseForExit. While it is false, the Closing handler cancels every close and
    /// hides the window instead.
    /// </summary>
    private bool _reallyClose;
    /// <summary>
    /// Points at the list panel of the most recently built History page, so search, expand and
    /// delete can refill just the list without rebuilding the page. It stays set after the user
    /// leaves History.
    /// </summary>
    private StackPanel _historyList;
    /// <summary>
    /// Guards against overlapping sends. It is set on the UI thread when a report starts and
    /// cleared in the posted completion callback. It lives on the window rather than the card, so a
    /// rebuild in the middle of a send still sees it.
    /// </summary>
    private bool _feedbackSending;
    /// <summary>
    /// Kept across rebuilds so the History search box can be refilled with the last query.
    /// </summary>
    private string _historySearch = "";
    /// <summary>
    /// Ids of long History entries the user has expanded. The expand button toggles them and each
    /// card reads them when it is built, so the expanded state survives list refreshes.
    /// </summary>
    private readonly HashSet<string> _historyExpanded = new HashSet<string>();

    public HubWindow(DictationController controller, Action<string> switchLocale)
    {
        _controller = controller;
        _switchLocale = switchLocale;
        Title = "CylaTix";
        Width = 900; Height = 620; MinWidth = 760; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Builds the first tree so the window has content before it is first shown. The theme
        // subscription follows, so this first frame uses the palette current at construction.
        Rebuild();
        // Repaint when the colorway or the system's light/dark flips.
        Theming.Changed += OnThemeChanged;
        // Closing just hides unless the app is exiting.
        Closing += (_, e) => { AudioPlayback.Stop(); if (!_reallyClose) { e.Cancel = true; Hide(); } };
    }

    /// <summary>
    /// Sets the flag before Close so the Closing handler lets this close through. It also
    /// unsubscribes from the static Theming.Changed event, so that event no longer references this
    /// window.
    /// </summary>
    public void CloseForExit() { _reallyClose = true; Theming.Changed -= OnThemeChanged; Close(); }

    /// <summary>
    /// Rebuilds before showing so the page reflects data that changed while the window was hidden,
    /// such as new dictations or a sign-in.
    /// </summary>
    public void Open() { Rebuild(); Show(); Activate(); }

    /// <summary>Open the hub on the Account page.</summary>
    public void OpenAccount() { _section = Section.Account; Open(); }

    /// <summary>
    /// Posting makes Rebuild run on the UI thread, whatever thread raised the event.
    /// </summary>
    private void OnThemeChanged() => Dispatcher.UIThread.Post(Rebuild);

    // MARK: Colorway-aware chrome

    private static ColorwayPalette P => Theming.Palette;
    /// <summary>
    /// P reads the live palette on every access, and B turns one of its colors into a brush, so
    /// each rebuild picks up the current colorway.
    /// </summary>
    private static SolidColorBrush B(ThemeColor c) => Theming.Brush(c);

    /// <summary>
    /// Replaces the whole window content: the sidebar docks left and the selected page fills the
    /// rest. Every control and handler from the previous build is discarded, so per-control state
    /// such as box text or button labels is lost unless it is kept in a field or a shared store.
    /// </summary>
    private void Rebuild()
    {
        Background = B(P.Background);
        var grid = new DockPanel();
        grid.Children.Add(BuildSidebar());
        var content = new ContentControl
        {
            Content = _section switch
            {
                Section.History => BuildHistoryPage(),
                Section.Dictionary => BuildDictionaryPage(),
                Section.Settings => BuildSettingsPage(),
                Section.Account => BuildAccountPage(),
                _ => BuildHomePage(),
            },
        };
        // Added last so the DockPanel lets it fill the space that the left-docked sidebar leaves.
        grid.Children.Add(content);
        Content = grid;
    }

    /// <summary>
    /// Builds the fixed-width left column: a stack of section buttons with the current section
    /// highlighted, and an account button docked to the bottom.
    /// </summary>
    private Control BuildSidebar()
    {
        var sidebar = new StackPanel { Spacing = 3, Margin = new Thickness(10) };
        sidebar.Children.Add(new TextBlock
        {
            Text = "〰  CylaTix",
            FontSize = 15, FontWeight = FontWeight.Bold,
            Foreground = B(P.TextPrimary),
            Margin = new Thickness(10, 8, 10, 14),
        });
        // Account is not in this list. It is reached only through the bottom badge or OpenAccount.
        foreach (var (section, label) in new[]
        {
            (Section.Home, "Home"),
            (Section.History, "History"),
            (Section.Dictionary, "Dictionary"),
            (Section.Settings, "Settings"),
        })
        {
            bool selected = _section == section;
            var button = new Button
            {
                Content = new TextBlock
                {
                    Text = label,
                    FontSize = 13,
                    FontWeight = selected ? FontWeight.SemiBold : FontWeight.Medium,
                    Foreground = selected ? B(P.SidebarPillText) : B(P.TextSecondary),
                },
                Background = selected ? B(P.SidebarPill) : Brushes.Transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 7),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            // The click handler captures this local, switches to that section and rebuilds.
            var target = section;
            button.Click += (_, _) => { _section = target; Rebuild(); };
            sidebar.Children.Add(button);
        }
        // Account badge at the very bottom of the sidebar, below Settings.
        var accountBadge = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "〰",
                        FontSize = 13,
                        Foreground = B(P.Accent),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = AccountClient.SignedInEmail != null ? "My account" : "Sign in",
                        FontSize = 13,
                        FontWeight = FontWeight.Medium,
                        Foreground = B(P.TextPrimary),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
            Background = B(P.Sidebar),
            BorderBrush = B(P.TextPrimary.WithOpacity(0.24)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(12, 7),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(10, 8, 10, 10),
        };
        // Selects the Account page. None of the section buttons is highlighted while it shows.
        accountBadge.Click += (_, _) => { _section = Section.Account; Rebuild(); };
        var column = new DockPanel { Width = 200, Background = B(P.Sidebar) };
        // The badge is docked to the bottom and added before the section stack. Because a
        // DockPanel's last child fills what is left, the stack takes the height above the badge.
        DockPanel.SetDock(accountBadge, Dock.Bottom);
        column.Children.Add(accountBadge);
        column.Children.Add(sidebar);
        // The column itself docks left inside Rebuild's DockPanel.
        DockPanel.SetDock(column, Dock.Left);
        return column;
    }

    /// <summary>
    /// Shared rounded card chrome. Callers override Padding or Margin on the returned Border where
    /// they need to.
    /// </summary>
    private static Border Card(Control child) => new()
    {
        Background = B(P.Card),
        BorderBrush = B(P.CardBorder),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(18),
        Child = child,
    };

    private static TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        FontSize = 14,
        FontWeight = FontWeight.SemiBold,
        Foreground = B(P.TextPrimary),
    };

    /// <summary>
    /// Small wrapped secondary text used for hints, statuses and empty-state messages. Several
    /// callers keep the returned block and rewrite its Text later.
    /// </summary>
    private static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 11.5,
        Foreground = B(P.TextSecondary),
        TextWrapping = TextWrapping.Wrap,
    };

    // MARK: Home

    private Control BuildHomePage()
    {
        // History is loaded fresh on every Home rebuild. The same list feeds the stats and the
        // recent cards below, which are its first three entries.
        var entries = History.Load();
        var stats = UsageStatsCalc.Compute(entries, DateTime.Now);
        var body = new StackPanel { Spacing = 20 };

        // Greeting by local hour: 5 to 11 gives morning, 12 to 16 gives afternoon, and everything
        // else (17 to 23 and 0 to 4) gives evening. For example, hour 16 gives afternoon and hour
        // 3 gives evening.
        int hour = DateTime.Now.Hour;
        var greeting = hour is >= 5 and < 12 ? "Good morning" :
                       hour is >= 12 and < 17 ? "Good afternoon" : "Good evening";
        body.Children.Add(new TextBlock { Text = greeting, FontSize = 28, FontWeight = FontWeight.Bold, Foreground = B(P.TextPrimary) });
        // The chord's display name is reused in the intro caption, in the first two how-to rows
        // and in the empty-state hint.
        var hk = HotkeyOptions.DisplayName(WinSettings.Hotkey);
        body.Children.Add(Caption($"Hold {hk} and speak — polished text appears wherever your cursor is. Everything stays on this PC."));

        // Stat cards.
        var stats_row = new WrapPanel { Orientation = Orientation.Horizontal };
        // Each tuple becomes one card with the value above its caption. Counts use N0 grouping, so
        // 12345 shows as 12,345 in an English culture. Words per minute shows a dash when the
        // average is zero or below.
        foreach (var (value, label) in new (string value, string label)[]
        {
            ($"{stats.TotalWords:N0}", "Words dictated"),
            ($"{stats.TotalDictations:N0}", "Dictations"),
            (stats.AverageWordsPerMinute > 0 ? $"{stats.AverageWordsPerMinute}" : "—", "Words per minute"),
            ($"{stats.TotalDaysUsed}", "Days used"),
            ($"{stats.CurrentStreakDays}", "Day streak"),
        })
        {
            var card = new StackPanel { Spacing = 6, MinWidth = 118 };
            card.Children.Add(new TextBlock { Text = value, FontSize = 26, FontWeight = FontWeight.Bold, Foreground = B(P.TextPrimary) });
            card.Children.Add(Caption(label));
            var statCard = Card(card);
            // Right and bottom margins space the cards as the WrapPanel wraps them onto new rows.
            statCard.Margin = new Thickness(0, 0, 12, 12);
            stats_row.Children.Add(statCard);
        }
        body.Children.Add(stats_row);

        // How to flow.
        var howto = new StackPanel { Spacing = 8 };
        howto.Children.Add(SectionTitle("How to flow"));
        // hk ?? "" keeps the first badge's Text from being null. The second row interpolates hk
        // directly, and a null there becomes empty text.
        foreach (var (shortcut, text) in new[]
        {
            (hk ?? "", "Hold to talk — release to insert the text"),
            ($"{hk} + Space", "Hands-free mode — press again (or Esc) to stop"),
            ("Esc", "Stop a hands-free dictation"),
        })
        {
            // Badge-style shortcut keys.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            // The badge has a fixed width so the descriptions in all three rows line up.
            row.Children.Add(new Border
            {
                Child = new TextBlock
                {
                    Text = shortcut, FontSize = 11.5, FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Consolas"), Foreground = B(P.TextPrimary),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                Background = B(P.TextPrimary.WithOpacity(0.08)),
                BorderBrush = B(P.TextPrimary.WithOpacity(0.14)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4), Width = 130,
            });
            row.Children.Add(new TextBlock { Text = text, FontSize = 12.5, Foreground = B(P.TextSecondary), VerticalAlignment = VerticalAlignment.Center });
            howto.Children.Add(row);
        }
        body.Children.Add(Card(howto));

        // Recent activity.
        var recentHeader = new DockPanel();
        var seeAll = new Button
        {
            Content = "See all", FontSize = 12,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = B(P.Accent), Padding = new Thickness(4, 0),
        };
        // Switches to History through a full rebuild, the same path the sidebar uses.
        seeAll.Click += (_, _) => { _section = Section.History; Rebuild(); };
        // Docked right and added first so the title fills the remaining width to its left.
        DockPanel.SetDock(seeAll, Dock.Right);
        recentHeader.Children.Add(seeAll);
        recentHeader.Children.Add(new TextBlock { Text = "Recent activity", FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = B(P.TextPrimary) });
        body.Children.Add(recentHeader);
        // An empty history shows a hint instead of cards. Otherwise up to three compact cards
        // appear, which hide the action buttons and clamp text to two lines.
        if (entries.Count == 0)
        {
            body.Children.Add(Card(Caption($"Nothing yet — click into any text field, hold {hk}, and say hello.")));
        }
        else
        {
            foreach (var entry in entries.Take(3))
            {
                body.Children.Add(HistoryCard(entry, compact: true));
            }
        }

        return Page(body);
    }

    // MARK: History

    private Control BuildHistoryPage()
    {
        // Builds the History page shell once. RefreshHistoryList fills and refills the card list,
        // so typing a search does not replace the box being typed into.
        var body = new StackPanel { Spacing = 14 };

        // Page head: the "Clear all" delete control sits top-right, like Home's "See all".
        var pageHead = new DockPanel();
        var clearAll = new Button { Content = "Clear all", FontSize = 12 };
        // Delete takes two clicks. The first only relabels the button as a confirmation; the
        // second deletes all entries and rebuilds. Any rebuild in between recreates the button
        // with its original label, which cancels the pending confirmation.
        clearAll.Click += (_, _) =>
        {
            if (clearAll.Content as string == "Clear all") { clearAll.Content = "Really delete everything?"; return; }
            History.DeleteAll();
            Rebuild();
        };
        DockPanel.SetDock(clearAll, Dock.Right);
        pageHead.Children.Add(clearAll);
        pageHead.Children.Add(new TextBlock { Text = "History", FontSize = 24, FontWeight = FontWeight.Bold, Foreground = B(P.TextPrimary) });
        body.Children.Add(pageHead);

        // Refilled from _historySearch so the query survives rebuilds caused by other actions,
        // such as a theme change.
        var search = new TextBox
        {
            Watermark = "Search your dictations…",
            Text = _historySearch,
            MaxWidth = 340,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        body.Children.Add(search);
        body.Children.Add(Caption("Your last 30 dictations keep their audio here — replay one to compare what you said with what was written. Clips exist only on this PC, are overwritten as new dictations arrive, and are never sent anywhere unless you attach one to a problem report yourself."));

        // Stored in the field before RefreshHistoryList runs, so the first fill and every later
        // refill target this panel.
        _historyList = new StackPanel { Spacing = 10 };
        body.Children.Add(_historyList);

        // Subscribed after the initializer set Text, so restoring the saved query does not trigger
        // a refill. The explicit call below does the first fill.
        search.TextChanged += (_, _) => { _historySearch = search.Text ?? ""; RefreshHistoryList(); };
        RefreshHistoryList();

        return Page(body);
    }

    /// <summary>
    /// Refills the list panel from a fresh History load, filtered by a case-insensitive substring
    /// match on each entry's text. A blank or whitespace-only query shows every entry. Search,
    /// expand/collapse and delete all call this instead of rebuilding the page.
    /// </summary>
    private void RefreshHistoryList()
    {
        // There is nothing to refill until a History page has been built.
        if (_historyList == null) return;
        _historyList.Children.Clear();
        var all = History.Load();
        var entries = string.IsNullOrWhiteSpace(_historySearch)
            ? all
            : all.Where(e => e.Text.Contains(_historySearch, StringComparison.OrdinalIgnoreCase)).ToList();
        if (entries.Count == 0)
        {
            // Tells an empty history apart from a search with no hits.
            _historyList.Children.Add(Caption(all.Count == 0 ? "Your dictations will appear here." : "No matches."));
            return;
        }
        // Show only the newest 200 — controls are built per card.
        const int HistoryPageLimit = 200;
        // Caps how many cards are built. For example, 450 matches build 200 cards, and the note
        // below then reports 200 of 450.
        foreach (var entry in entries.Take(HistoryPageLimit))
        {
            _historyList.Children.Add(HistoryCard(entry, compact: false));
        }
        if (entries.Count > HistoryPageLimit)
            _historyList.Children.Add(Caption($"Showing the latest {HistoryPageLimit} of {entries.Count} matches — narrow the search to see older ones."));
    }

    /// <summary>
    /// Builds one entry card. Compact cards on Home show two lines of text and the footer only.
    /// Full cards on History add expand, playback, report, copy and delete, and their handlers
    /// change state and then redraw through RefreshHistoryList.
    /// </summary>
    private Border HistoryCard(HistoryEntry entry, bool compact)
    {
        var stack = new StackPanel { Spacing = 6 };
        // An entry counts as long past 700 characters or with 11 or more line breaks. Only long
        // entries get the expand button and the 12-line clamp.
        bool longEntry = entry.Text.Length > 700 || entry.Text.Count(ch => ch == '\n') > 10;
        bool expanded = _historyExpanded.Contains(entry.Id);
        var textBlock = new TextBlock
        {
            Text = entry.Text,
            FontSize = 13, Foreground = B(P.TextPrimary),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Compact cards always clamp to two lines. Full cards clamp long collapsed entries to 12
        // lines and leave short or expanded ones unclamped, and text that is cut off ends in an
        // ellipsis.
        if (compact) textBlock.MaxLines = 2;
        else if (longEntry && !expanded) textBlock.MaxLines = 12;
        stack.Children.Add(textBlock);
        if (!compact && longEntry)
        {
            var expand = new Button
            {
                Content = expanded ? "Collapse" : "Show the whole dictation", FontSize = 11,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = B(P.Accent), Padding = new Thickness(2, 0),
            };
            expand.Click += (_, _) =>
            {
                // Remove returns false when the id was absent, so one line toggles the state:
                // collapsing removes the id and expanding adds it.
                if (!_historyExpanded.Remove(entry.Id)) _historyExpanded.Add(entry.Id);
                RefreshHistoryList();
            };
            stack.Children.Add(expand);
        }
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // A parseable date is shown in local time as day, short month, year and 24-hour time. A
        // date that cannot be parsed is shown as the stored string.
        var date = UsageStatsCalc.ParseDate(entry.Date)?.ToLocalTime().ToString("d MMM yyyy, HH:mm") ?? entry.Date;
        // Effective words: the audit-corrected count where one exists.
        var words = UsageStatsCalc.EffectiveWordCount(entry);
        // Words per minute is the word count divided by the duration in minutes, cast to an
        // integer. For example, 120 words over 60 seconds gives 120 WPM. A zero duration gives 0,
        // which hides the WPM and duration parts of the caption.
        var wpm = entry.Duration > 0 ? (int)(words / (entry.Duration / 60)) : 0;
        footer.Children.Add(Caption($"{date} · {words} words{(wpm > 0 ? $" · {wpm} WPM · {entry.Duration:0.0}s" : "")}"));
        // This entry was already sent as a report.
        if (ReportedItemsStore.Shared.Contains(entry.Id))
        {
            var reported = Caption("✓ Reported");
            reported.VerticalAlignment = VerticalAlignment.Center;
            footer.Children.Add(reported);
        }
        // Only an explicit true shows the recovered badge.
        if (entry.Recovered == true)
        {
            var badge = Caption("Recovered — the recording ended unexpectedly");
            badge.VerticalAlignment = VerticalAlignment.Center;
            footer.Children.Add(badge);
        }
        stack.Children.Add(footer);
        if (!compact)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Audio: replay the dictation's clips that still exist on this PC.
            var clipPaths = (entry.ClipStems ?? new List<string>())
                .Select(DiagnosticAudioStore.WavPath)
                .Where(File.Exists)
                .ToList();
            // clipPaths keeps only stems whose WAV file exists right now. Entries whose clips are
            // gone get no Play or Report button, while Copy and Delete appear regardless.
            if (clipPaths.Count > 0)
            {
                // Created on the first click and reused afterwards, so every Toggle call from this
                // card passes AudioPlayback the same callback that relabels the button Play.
                Action? playReset = null;
                // The starting label reflects playback already running for this entry when the
                // card was built, for example after a list refresh during playback.
                var play = new Button { Content = AudioPlayback.CurrentKey == entry.Id && !AudioPlayback.IsPaused ? "Pause" : "Play", FontSize = 11 };
                play.Click += (_, _) =>
                {
                    var state = AudioPlayback.Toggle(entry.Id, clipPaths,
                        playReset ?? (playReset = () => play.Content = "Play"));
                    // The label follows the state Toggle returns: Playing shows Pause, and any
                    // other state shows Play.
                    play.Content = state == AudioPlayback.State.Playing ? "Pause" : "Play";
                };
                actions.Children.Add(play);
                // Report link: prefills the feedback card with this dictation. Hidden once reported.
                if (!ReportedItemsStore.Shared.Contains(entry.Id))
                {
                    // Shown only for unreported entries that still have audio, because it sits
                    // inside the clip check.
                    var reportLink = new Button { Content = "Report a problem", FontSize = 11 };
                    reportLink.Click += (_, _) =>
                    {
                        // The draft is shared and static, so the prefill survives the switch to
                        // Settings where the feedback card reads it. A problem report is an error
                        // report, whatever type was picked last.
                        FeedbackDraft.Type = "error";
                        FeedbackDraft.Description = FeedbackPrefill.ReportBody(entry.Text);
                        FeedbackDraft.AttachedEntry = entry;
                        // Goes straight to Settings, where BuildFeedbackCard reads the draft and
                        // shows the attachment badge.
                        _section = Section.Settings;
                        Rebuild();
                    };
                    actions.Children.Add(reportLink);
                }
            }
            var copy = new Button { Content = "Copy", FontSize = 11 };
            copy.Click += async (_, _) =>
            {
                // Copying is skipped when the window has no clipboard.
                var clipboard = this.Clipboard;
                if (clipboard != null) await clipboard.SetTextAsync(entry.Text);
                copy.Content = "Copied";
                Action revert = () => copy.Content = "Copy";
                // Reverts the label after 1.2 seconds on the UI dispatcher. If the list was
                // refreshed in the meantime, the timer only touches the discarded button.
                DispatcherTimer.RunOnce(revert, TimeSpan.FromSeconds(1.2));
            };
            var del = new Button { Content = "Delete", FontSize = 11 };
            del.Click += (_, _) =>
            {
                // Playback of this entry is stopped before its clip files are removed.
                if (AudioPlayback.CurrentKey == entry.Id) AudioPlayback.Stop();
                // Deleting removes the history row and its clips with it.
                foreach (var stem in entry.ClipStems ?? new List<string>())
                    DiagnosticAudioStore.Delete(stem);
                // The clips are deleted before the history row, and then the list is refilled from
                // disk.
                History.Delete(entry.Id);
                RefreshHistoryList();
            };
            actions.Children.Add(copy);
            actions.Children.Add(del);
            stack.Children.Add(actions);
        }
        var card = Card(stack);
        // Slightly tighter padding than the default card.
        card.Padding = new Thickness(14);
        return card;
    }

    // MARK: Dictionary

    private Control BuildDictionaryPage()
    {
        // The page works on one in-memory StoredDictionary parsed from disk at build time. Every
        // change edits store.Items, then Save writes the whole store back and Refresh redraws the
        // rows. The local functions share store, list and the text boxes through their closures.
        var body = new StackPanel { Spacing = 14 };
        // When the file is missing or cannot be read, Parse receives null.
        var store = StoredDictionary.Parse(ReadDictionaryFile());

        var header = new DockPanel();
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var importBtn = new Button { Content = "Import…", FontSize = 12 };
        var exportBtn = new Button { Content = "Export…", FontSize = 12 };
        toolbar.Children.Add(importBtn);
        toolbar.Children.Add(exportBtn);
        DockPanel.SetDock(toolbar, Dock.Right);
        header.Children.Add(toolbar);
        header.Children.Add(new TextBlock { Text = "Dictionary", FontSize = 24, FontWeight = FontWeight.Bold, Foreground = B(P.TextPrimary) });
        body.Children.Add(header);
        body.Children.Add(Caption("When CylaTix hears the word on the left, it writes the word on the right — fix names and brands the engine keeps mishearing. Your entries always win over imports and country packs."));

        // One status line that add, import and export all reuse to report their outcome.
        var status = Caption("");
        body.Children.Add(status);

        var addRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var spokenBox = new TextBox { Watermark = "When it hears… (e.g. fable flow)", Width = 240 };
        var replacementBox = new TextBox { Watermark = "Write… (e.g. CylaTix)", Width = 240 };
        var addBtn = new Button { Content = "Add" };
        addRow.Children.Add(spokenBox);
        addRow.Children.Add(replacementBox);
        addRow.Children.Add(addBtn);
        body.Children.Add(addRow);

        var list = new StackPanel { Spacing = 8 };
        body.Children.Add(list);

        // Serializes and writes the entire store on every change.
        void Save()
        {
            WriteDictionaryFile(store.Serialize());
        }

        // Clears and redraws every row from a copy of store.Items. An empty store shows a hint
        // instead of rows.
        void Refresh()
        {
            list.Children.Clear();
            if (store.Items.Count == 0)
            {
                list.Children.Add(Caption("No entries yet — add your first word above."));
                return;
            }
            foreach (var item in store.Items.ToList())
            {
                var row = new DockPanel { Margin = new Thickness(0, 2) };
                var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                var edit = new Button { Content = "Edit", FontSize = 11 };
                // Copies the pair into the add boxes and removes the entry from the store at once,
                // saving that removal. Pressing Add puts the pair back with any changes.
                edit.Click += (_, _) =>
                {
                    spokenBox.Text = item.Spoken;
                    replacementBox.Text = item.Replacement;
                    store.Items.Remove(item);
                    Save(); Refresh();
                };
                var del = new Button { Content = "Delete", FontSize = 11 };
                del.Click += (_, _) => { store.Items.Remove(item); Save(); Refresh(); };
                controls.Children.Add(edit);
                controls.Children.Add(del);
                DockPanel.SetDock(controls, Dock.Right);
                row.Children.Add(controls);

                var pair = new TextBlock
                {
                    Text = $"{item.Spoken}  →  {item.Replacement}",
                    FontSize = 13,
                    Foreground = item.Enabled ? B(P.TextPrimary) : B(P.TextSecondary),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // The checkbox saves the new Enabled value without calling Refresh. The pair's
                // text color comes from Enabled only when the row is drawn.
                var enabled = new CheckBox { IsChecked = item.Enabled, VerticalAlignment = VerticalAlignment.Center };
                enabled.IsCheckedChanged += (_, _) => { item.Enabled = enabled.IsChecked == true; Save(); };
                var line = new StackPanel { Orientation = Orientation.Horizontal };
                line.Children.Add(enabled);
                line.Children.Add(pair);
                row.Children.Add(line);
                var rowCard = Card(row);
                rowCard.Padding = new Thickness(12, 8);
                list.Children.Add(rowCard);
            }
        }

        // Both fields are trimmed and both must be non-empty. A spoken form that already exists,
        // compared case-insensitively, is updated in place and re-enabled rather than duplicated.
        // For example, adding "Fable Flow" when "fable flow" exists changes that entry's
        // replacement and keeps its spoken spelling.
        addBtn.Click += (_, _) =>
        {
            var spoken = spokenBox.Text?.Trim() ?? "";
            var replacement = replacementBox.Text?.Trim() ?? "";
            if (spoken.Length == 0 || replacement.Length == 0) return;
            var existing = store.Items.FirstOrDefault(i => string.Equals(i.Spoken, spoken, StringComparison.OrdinalIgnoreCase));
            if (existing != null) { existing.Replacement = replacement; existing.Enabled = true; status.Text = $"Updated \"{spoken}\"."; }
            else { store.Add(spoken, replacement); status.Text = $"Added \"{spoken}\" → \"{replacement}\"."; }
            spokenBox.Text = ""; replacementBox.Text = "";
            Save(); Refresh();
        };

        // Import picks a file, parses it, merges it into the current entries and then rebuilds
        // store.Items in the merged order. A cancelled picker returns an empty list and changes
        // nothing. Exceptions are logged and the status line explains the expected file format.
        importBtn.Click += async (_, _) =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import a shared dictionary", AllowMultiple = false,
            });
            if (files.Count == 0) return;
            try
            {
                await using var stream = await files[0].OpenReadAsync();
                using var reader = new StreamReader(stream);
                var parsed = DictionaryImporter.Parse(await reader.ReadToEndAsync());
                var existingEntries = store.ToEntries();
                var summary = DictionaryImporter.Merge(parsed, existingEntries);
                // Rebuild the store keeping every entry's order, preferring existing items on conflicts.
                var byKey = store.Items.ToDictionary(i => i.Spoken.ToLowerInvariant(), i => i);
                store.Items.Clear();
                // Walks existingEntries as it stands after Merge, so that list's order becomes the
                // store's order.
                foreach (var e in existingEntries)
                {
                    if (byKey.TryGetValue(e.Spoken.ToLowerInvariant(), out var item)) store.Items.Add(item);
                    else store.Items.Add(new StoredDictionary.Item { Spoken = e.Spoken, Replacement = e.Replacement });
                }
                Save();
                status.Text = "Imported: " + summary.Text;
                Refresh();
            }
            catch (Exception ex)
            {
                DiagLog.Log($"dictionary import failed: {ex.Message}");
                status.Text = "Couldn't read that file — it needs one \"spoken → written\" pair per line.";
            }
        };

        // Export writes the store's entries as text through DictionaryImporter. A cancelled save
        // picker returns null and nothing is written. The status counts every item in the store.
        exportBtn.Click += async (_, _) =>
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export your dictionary", SuggestedFileName = "CylaTix-Dictionary.txt",
            });
            if (file == null) return;
            try
            {
                await using var stream = await file.OpenWriteAsync();
                await using var writer = new StreamWriter(stream);
                await writer.WriteAsync(DictionaryImporter.ExportText(store.ToEntries()));
                status.Text = $"Exported {store.Items.Count} entries.";
            }
            catch (Exception ex)
            {
                DiagLog.Log($"dictionary export failed: {ex.Message}");
                status.Text = "Couldn't write the file.";
            }
        };

        // The first fill; later fills come from the handlers above.
        Refresh();
        return Page(body);
    }

    // Dictionary persistence: a read or write failure never surfaces as a fault.
    private static string DictionaryPath => System.IO.Path.Combine(AppPaths.Root, "dictionary.json");

    /// <summary>
    /// Returns null both when the file is absent and when reading throws, so callers cannot tell
    /// the two cases apart.
    /// </summary>
    private static string? ReadDictionaryFile()
    {
        try { return System.IO.File.Exists(DictionaryPath) ? System.IO.File.ReadAllText(DictionaryPath) : null; }
        catch { return null; }
    }

    /// <summary>
    /// A failed write is logged and not rethrown, so the caller carries on with its in-memory
    /// store.
    /// </summary>
    private static void WriteDictionaryFile(string json)
    {
        try { System.IO.File.WriteAllText(DictionaryPath, json); }
        catch (Exception ex) { DiagLog.Log($"dictionary save failed: {ex.Message}"); }
    }

    // MARK: Settings

    private Control BuildSettingsPage()
    {
        // Each control saves its value to WinSettings in its change handler. Only the hotkey also
        // calls ApplySettings and rebuilds, and appearance changes also call Theming.Refresh.
        var body = new StackPanel { Spacing = 18 };
        body.Children.Add(new TextBlock { Text = "Settings", FontSize = 24, FontWeight = FontWeight.Bold, Foreground = B(P.TextPrimary) });

        var langGroup = new StackPanel { Spacing = 10 };
        langGroup.Children.Add(SectionTitle("Language"));
        // The app-language picker; picking a new locale hands it to the switch callback.
        var localeIds = Languages.All.Select(l => l.LocaleId).ToArray();
        // When the normalized saved locale is not in the list, IndexOf returns -1 and Math.Max
        // turns it into 0, the first language.
        var languagePicker = new ComboBox
        {
            ItemsSource = Languages.All.Select(l => l.DisplayName).ToArray(),
            SelectedIndex = Math.Max(0, Array.IndexOf(localeIds, Languages.Normalize(WinSettings.LocaleID))),
            MinWidth = 260,
        };
        languagePicker.SelectionChanged += (_, _) =>
        {
            // Ignores out-of-range indexes and a re-pick of the current locale, so only a real
            // change reaches the callback.
            if (languagePicker.SelectedIndex < 0 || languagePicker.SelectedIndex >= localeIds.Length) return;
            var picked = localeIds[languagePicker.SelectedIndex];
            if (picked == Languages.Normalize(WinSettings.LocaleID)) return;
            _switchLocale(picked);
        };
        langGroup.Children.Add(languagePicker);
        langGroup.Children.Add(Caption("English and the 24 European languages run on the same on-device Parakeet engine. Chinese uses SenseVoice and auto-detects Chinese and English mixed in one dictation. Everything runs offline."));
        body.Children.Add(Card(langGroup));

        var keyGroup = new StackPanel { Spacing = 10 };
        keyGroup.Children.Add(SectionTitle("Shortcut"));
        // The dictation chord: pick one of three layouts here; chord + Space hands-free and
        // Esc-stop layer on top of whichever layout is picked.
        var hotkeys = new[] { HotkeyChoice.AltCommandD, HotkeyChoice.ControlAltD, HotkeyChoice.ControlShiftD };
        // IndexOf returns -1 when the saved hotkey is not one of the three, which leaves the
        // picker with no selection.
        var hotkeyPicker = new ComboBox
        {
            ItemsSource = hotkeys.Select(h => HotkeyOptions.DisplayName(h)).ToArray(),
            SelectedIndex = Array.IndexOf(hotkeys, WinSettings.Hotkey),
            MinWidth = 160,
        };
        // Applies the new chord to the controller, then rebuilds so captions that show the chord,
        // including the one below, update.
        hotkeyPicker.SelectionChanged += (_, _) =>
        {
            if (hotkeyPicker.SelectedIndex < 0) return;
            WinSettings.Hotkey = hotkeys[hotkeyPicker.SelectedIndex];
            _controller.ApplySettings();
            Rebuild(); // Home/intro copy reflect the new chord
        };

        var triggers = new[] { DictationTrigger.Hold, DictationTrigger.TapToToggle };
        // A saved trigger outside the two options gives -1 and leaves the picker empty until the
        // user picks one.
        var triggerPicker = new ComboBox
        {
            ItemsSource = new[] { "Hold to dictate (release to insert)", "Press to start, press again to stop" },
            SelectedIndex = Array.IndexOf(triggers, WinSettings.Trigger),
            MinWidth = 260,
        };
        triggerPicker.SelectionChanged += (_, _) =>
        {
            if (triggerPicker.SelectedIndex < 0) return;
            WinSettings.Trigger = triggers[triggerPicker.SelectedIndex];
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(hotkeyPicker);
        row.Children.Add(triggerPicker);
        keyGroup.Children.Add(row);
        keyGroup.Children.Add(Caption($"{HotkeyOptions.DisplayName(WinSettings.Hotkey)} + Space starts hands-free dictation; press the chord again or Esc to stop."));
        body.Children.Add(Card(keyGroup));

        var cleanupGroup = new StackPanel { Spacing = 10 };
        cleanupGroup.Children.Add(SectionTitle("Dictation"));
        cleanupGroup.Children.Add(ToggleRow("Remove filler words", "Removes ums and uhs. Nothing else — your words are never rewritten.", WinSettings.RemoveFillers, on => WinSettings.RemoveFillers = on));
        cleanupGroup.Children.Add(ToggleRow("Remove stutters", "Broken word starts disappear: a stray letter (\"c… customer\"), a stuttered sound (\"k-k-capable\"), or a half word (\"ba bake\") — the full word stays. Deliberate letters and self-corrections are never touched.", WinSettings.RemoveStutters, on => WinSettings.RemoveStutters = on));
        cleanupGroup.Children.Add(ToggleRow("Remove repeated words", "When a thought restarts (\"that was… that was okay\"), the repeat collapses to one. Deliberate repeats — \"If it works, it works\", \"very very\", \"had had\" — are always kept.", WinSettings.RemoveRepeats, on => WinSettings.RemoveRepeats = on));
        cleanupGroup.Children.Add(ToggleRow("Mix languages as you speak (beta)", "Speak two languages in one dictation — pause briefly when you switch. While this is on, both speech engines stay loaded (uses more memory on 8 GB PCs). Your words come through in every language; deep formatting is strongest in English and Chinese today and grows per language.", WinSettings.MixLanguages, on => WinSettings.MixLanguages = on));

        // packs and the displayed names are parallel arrays: index 0 is the empty id shown as
        // None, and index i+1 is the i-th available pack. An unknown saved id falls back to None
        // through Math.Max.
        var packs = new[] { "" }.Concat(CountryPacks.Available.Select(p => p.Id)).ToArray();
        var packPicker = new ComboBox
        {
            ItemsSource = new[] { "None" }.Concat(CountryPacks.Available.Select(p => p.Name)).ToArray(),
            SelectedIndex = Math.Max(0, Array.IndexOf(packs, WinSettings.CountryPack)),
            MinWidth = 200,
        };
        packPicker.SelectionChanged += (_, _) =>
        {
            if (packPicker.SelectedIndex < 0) return;
            WinSettings.CountryPack = packs[packPicker.SelectedIndex];
        };
        var packRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        packRow.Children.Add(new TextBlock { Text = "Country conventions:", FontSize = 13, FontWeight = FontWeight.Medium, Foreground = B(P.TextPrimary), VerticalAlignment = VerticalAlignment.Center });
        packRow.Children.Add(packPicker);
        cleanupGroup.Children.Add(packRow);
        cleanupGroup.Children.Add(Caption("Writes local place names, brands and terms the way locals write them — Sukhumvit, PromptPay, Chanote. Your own Dictionary entries always win."));

        // Paragraph pauses + their pause-length slider: reset 3s, range 2–5s, 0.25s steps,
        // hidden while pause breaks are off.
        var pauseArea = new StackPanel { Spacing = 6 };
        // The slider runs from 2 to 5 seconds and snaps to 0.25 steps, giving values such as 2.25
        // or 3.75. The label's 0.## format shows 3 as 3s and 2.25 as 2.25s.
        var pauseSlider = new Slider
        {
            Minimum = 2, Maximum = 5,
            Value = WinSettings.ParagraphPauseSeconds,
            TickFrequency = 0.25, IsSnapToTickEnabled = true,
            Width = 220,
        };
        var pauseValue = new TextBlock
        {
            Text = $"{WinSettings.ParagraphPauseSeconds:0.##}s", FontSize = 12.5, FontWeight = FontWeight.SemiBold,
            Foreground = B(P.TextPrimary), VerticalAlignment = VerticalAlignment.Center, Width = 44,
        };
        // PropertyChanged fires for every property, so only Value changes are saved and shown.
        pauseSlider.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            WinSettings.ParagraphPauseSeconds = pauseSlider.Value;
            pauseValue.Text = $"{WinSettings.ParagraphPauseSeconds:0.##}s";
        };
        var pauseReset = new Button { Content = "Reset to default", FontSize = 11 };
        // Setting Value to 3 goes through the PropertyChanged handler, which saves the value and
        // updates the label.
        pauseReset.Click += (_, _) => pauseSlider.Value = 3;
        var pauseRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        pauseRow.Children.Add(new TextBlock { Text = "Pause length:", FontSize = 12.5, Foreground = B(P.TextSecondary), VerticalAlignment = VerticalAlignment.Center });
        pauseRow.Children.Add(pauseSlider);
        pauseRow.Children.Add(pauseValue);
        pauseRow.Children.Add(pauseReset);
        pauseArea.Children.Add(pauseRow);
        // The callback both saves the flag and shows or hides the slider row. The starting
        // visibility is set separately below from the saved flag.
        var breakToggle = ToggleRow("Paragraph breaks on pauses", "Pause after finishing a sentence and the transcript starts a new paragraph. Instant — no AI involved.", WinSettings.PauseParagraphs, on =>
        {
            WinSettings.PauseParagraphs = on;
            pauseArea.IsVisible = on;
        });
        var breakGroup = new StackPanel { Spacing = 4 };
        breakGroup.Children.Add(breakToggle);
        pauseArea.IsVisible = WinSettings.PauseParagraphs;
        breakGroup.Children.Add(pauseArea);
        cleanupGroup.Children.Add(breakGroup);
        cleanupGroup.Children.Add(ToggleRow("AI formatting", "Formats letters and spoken lists. The on-device model pass arrives in a later Windows update.", WinSettings.AiFormatting, on => WinSettings.AiFormatting = on));
        body.Children.Add(Card(cleanupGroup));

        // Appearance: the colorway picker + the dark/match-system toggles. Changes repaint the hub
        // immediately via Theming.Refresh.
        var appearanceGroup = new StackPanel { Spacing = 10 };
        appearanceGroup.Children.Add(SectionTitle("Appearance"));
        var colorways = Colorways.All;
        // The picker index is used directly on Colorways.All, so the displayed labels and the
        // array must stay in the same order.
        var colorwayPicker = new ComboBox
        {
            ItemsSource = colorways.Select(c => Colorways.Label(c)).ToArray(),
            SelectedIndex = Array.IndexOf(colorways, WinSettings.ColorwaySetting),
            MinWidth = 200,
        };
        colorwayPicker.SelectionChanged += (_, _) =>
        {
            if (colorwayPicker.SelectedIndex < 0) return;
            WinSettings.ColorwaySetting = colorways[colorwayPicker.SelectedIndex];
            Theming.Refresh();
        };
        appearanceGroup.Children.Add(colorwayPicker);
        appearanceGroup.Children.Add(ToggleRow("Dark mode", "The darker tinted look for colorways. Default is always dark unless it follows a light system below.", WinSettings.ColorwayDarkMode, on =>
        {
            WinSettings.ColorwayDarkMode = on;
            Theming.Refresh();
        }));
        appearanceGroup.Children.Add(ToggleRow("Match the system's light & dark mode", "Follows whatever Windows is set to — including any schedule Windows runs. CylaTix never runs its own.", WinSettings.MatchSystemAppearance, on =>
        {
            WinSettings.MatchSystemAppearance = on;
            Theming.Refresh();
        }));
        body.Children.Add(Card(appearanceGroup));

        var betaGroup = new StackPanel { Spacing = 10 };
        betaGroup.Children.Add(SectionTitle("Updates"));
        // Automatic updates are optional: off means updates are manual.
        betaGroup.Children.Add(ToggleRow("Update automatically", "New versions download, verify and install themselves quietly — like your phone. Turn off to update by hand from downloads.example.", WinSettings.AutoUpdate, on => WinSettings.AutoUpdate = on));
        var updateStatus = Caption("");
        var checkNow = new Button { Content = "Check for updates now" };
        // Disables the button while the check runs and then shows the message CheckNowAsync
        // returns. The handler resumes on the UI thread after the await, so it can update the
        // controls directly.
        checkNow.Click += async (_, _) =>
        {
            checkNow.IsEnabled = false; updateStatus.Text = "Checking…";
            updateStatus.Text = await UpdateChecker.CheckNowAsync();
            checkNow.IsEnabled = true;
        };
        betaGroup.Children.Add(checkNow);
        betaGroup.Children.Add(updateStatus);
        betaGroup.Children.Add(Caption("CylaTix also checks automatically once a day. The check sends nothing about you or this PC."));
        body.Children.Add(Card(betaGroup));

        // Report a problem / enquiry / feature.
        body.Children.Add(Card(BuildFeedbackCard()));
        body.Children.Add(Caption("CylaTix for Windows win-3.6 — everything you dictate is processed on this PC and never uploaded."));
        return Page(body);
    }

    /// <summary>
    /// The composer keeps its state in the static FeedbackDraft rather than in controls, so a
    /// rebuild brings back the same type, text and attachment. Send copies what it needs from the
    /// draft, uploads on a background task and posts the result back to the UI thread.
    /// </summary>
    private Control BuildFeedbackCard()
    {
        var group = new StackPanel { Spacing = 10 };
        group.Children.Add(SectionTitle("Report a problem or send feedback"));

        // types and the displayed labels are parallel arrays. A draft type not in the list leaves
        // the picker unselected.
        var types = new[] { "error", "enquiry", "feature" };
        var typePicker = new ComboBox
        {
            ItemsSource = new[] { "A dictation came out wrong (error)", "A question (enquiry)", "A feature idea" },
            SelectedIndex = Array.IndexOf(types, FeedbackDraft.Type),
            MinWidth = 260,
        };
        typePicker.SelectionChanged += (_, _) => { if (typePicker.SelectedIndex >= 0) FeedbackDraft.Type = types[typePicker.SelectedIndex]; };
        group.Children.Add(typePicker);

        var description = new TextBox
        {
            Text = FeedbackDraft.Description,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 96,
            Watermark = "Describe the problem — dictate it if you can",
        };
        // Every keystroke is copied into the draft, which is what Send reads.
        description.TextChanged += (_, _) => FeedbackDraft.Description = description.Text ?? "";
        group.Children.Add(description);

        // When a dictation was attached via "Report a problem", show a removable badge for it.
        if (FeedbackDraft.AttachedEntry != null)
        {
            var attachRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var attachLabel = new TextBlock { Text = "〰 Attached: the reported dictation's audio and text", FontSize = 11.5, FontWeight = FontWeight.Medium, Foreground = B(P.Accent), VerticalAlignment = VerticalAlignment.Center };
            attachRow.Children.Add(attachLabel);
            var attachClear = new Button { Content = "✕", FontSize = 11, Padding = new Thickness(6, 2), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = B(P.Accent) };
            // Clearing the attachment in the draft and rebuilding updates both the badge and the
            // caption below.
            attachClear.Click += (_, _) => { FeedbackDraft.AttachedEntry = null; Rebuild(); };
            attachRow.Children.Add(attachClear);
            var attachBadge = new Border
            {
                Background = B(P.Accent.WithOpacity(0.12)),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 5),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = attachRow,
            };
            group.Children.Add(attachBadge);
        }
        // The caption depends first on whether a dictation is attached, then on the type:
        // attached, plain error, or any other type.
        group.Children.Add(Caption(FeedbackDraft.AttachedEntry != null
            ? "Add any other notes below what CylaTix wrote. Sending includes this dictation's audio and text, plus the app's recent activity log — nothing else."
            : FeedbackDraft.Type == "error"
            ? "Error reports include the app's recent activity log. A dictation's audio is attached only when you press \"Report a problem\" on it in History."
            : "Includes the app's recent activity log — no audio."));

        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var send = new Button { Content = "Send report" };
        var status = Caption("");
        status.VerticalAlignment = VerticalAlignment.Center;
        send.Click += (_, _) =>
        {
            // The trimmed text needs at least 10 characters, so "broken" with 6 is rejected. A
            // send that is already running gets the same message.
            var text = (FeedbackDraft.Description ?? "").Trim();
            if (_feedbackSending || text.Length < 10)
            {
                status.Text = "Say a little more about what happened first.";
                return;
            }
            // The flag and the disabled button are set before any work starts. Both are restored
            // only in the posted completion.
            _feedbackSending = true;
            send.Content = "Sending…"; send.IsEnabled = false; status.Text = "";
            // Type and attachment are captured now, so later edits to the draft do not change what
            // this send uploads.
            var type = FeedbackDraft.Type;
            var attached = FeedbackDraft.AttachedEntry;
            // Sending marks the attached dictation as reported right away.
            if (attached != null)
            {
                // Saved before the upload starts, so the entry's History card shows Reported on
                // its next build whatever the outcome.
                ReportedItemsStore.Shared.Mark(attached.Id);
                ReportedItemsStore.Save();
            }

            // A problem report can carry one attached dictation (audio + text).
            var historySample = new List<Dictionary<string, string>>();
            var audio = new List<(byte[] Wav, string Note)>();
            // Audio and the text sample go out only with error reports. A draft of another type
            // keeps its attached entry but sends neither.
            if (type == "error" && attached != null)
            {
                historySample.Add(new Dictionary<string, string>
                {
                    ["clip"] = "reported dictation",
                    ["text"] = attached.Text,
                    ["raw"] = attached.RawText,
                    ["duration"] = $"{attached.Duration:0.0}s",
                    ["date"] = attached.Date,
                });
                foreach (var stem in attached.ClipStems ?? new List<string>())
                {
                    var path = DiagnosticAudioStore.WavPath(stem);
                    try
                    {
                        // Each existing clip is read whole. Its note carries at most the first 50
                        // characters of the dictation, so a 200-character dictation contributes
                        // its first 50. Missing files are skipped and each clip's read errors are
                        // swallowed.
                        if (File.Exists(path))
                            audio.Add((File.ReadAllBytes(path), "reported dictation: " + attached.Text[..Math.Min(50, attached.Text.Length)]));
                    }
                    catch { }
                }
                // When a dictation is attached but no clip could be read, the texts still go out
                // and the log records why the audio is missing.
                if (audio.Count == 0)
                    DiagLog.Log("feedback: the reported dictation's clip was already overwritten — sending its texts without audio");
            }
            var locale = Languages.Normalize(WinSettings.LocaleID);
            // The upload and the optional tester bundle run off the UI thread. Nothing awaits this
            // task, and every control update is posted back to the UI thread.
            _ = Task.Run(async () =>
            {
                var ok = await FeedbackClient.SubmitAsync(text, attached?.Text ?? "", locale, "win-3.6", type, audio, historySample);
                // In tester mode a successful report also uploads the diagnostic bundle.
                if (ok && TesterMode.Active)
                {
                    DiagLog.Log("tester mode: feedback report sent — uploading the diagnostic bundle (as consented)");
                    await TesterMode.UploadBundleNowAsync();
                }
                Dispatcher.UIThread.Post(() =>
                {
                    _feedbackSending = false;
                    send.Content = "Send report"; send.IsEnabled = true;
                    status.Text = ok ? "Report sent — thank you!" : "Couldn't send — are you online?";
                    // Only a successful send clears the draft and the text box. After a failure,
                    // the description and the attachment stay for a retry.
                    if (ok)
                    {
                        // Sent: clear the composer so a future report starts clean.
                        FeedbackDraft.Description = "";
                        FeedbackDraft.AttachedEntry = null;
                        description.Text = "";
                    }
                });
            });
        };
        footer.Children.Add(send);
        footer.Children.Add(status);
        group.Children.Add(footer);

        return group;
    }

    // ---- Account (sign-in is optional).

    public event Action? AccountChanged;

    /// <summary>
    /// Shows one of two layouts depending on AccountClient.SignedInEmail. Signed in, it shows the
    /// account details with a device list loaded in the background. Signed out, it shows the
    /// email-code sign-in form, whose progress lives in AccountFlow so it survives rebuilds.
    /// </summary>
    private Control BuildAccountPage()
    {
        var body = new StackPanel { Spacing = 16 };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(new TextBlock { Text = "My", FontSize = 24, FontWeight = FontWeight.Bold, Foreground = B(P.TextPrimary) });
        header.Children.Add(new TextBlock { Text = "〰", FontSize = 24, FontWeight = FontWeight.Bold, Foreground = B(P.Accent) });
        header.Children.Add(new TextBlock { Text = "CylaTix account", FontSize = 24, FontWeight = FontWeight.Bold, Foreground = B(P.TextPrimary) });
        body.Children.Add(header);

        var email = AccountClient.SignedInEmail;
        if (email != null)
        {
            var info = new StackPanel { Spacing = 2 };
            info.Children.Add(new TextBlock { Text = email, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = B(P.TextPrimary) });
            info.Children.Add(Caption("Free account"));
            body.Children.Add(info);

            // Devices signed in to this account.
            var deviceBox = new StackPanel { Spacing = 8 };
            deviceBox.Children.Add(SectionTitle("Devices you're signed in on"));
            var deviceList = new StackPanel { Spacing = 6 };
            deviceList.Children.Add(Caption("Loading…"));
            deviceBox.Children.Add(deviceList);
            body.Children.Add(Card(deviceBox));

            // The list starts as Loading… and the posted result replaces it. An empty result is
            // shown as a load failure, which also covers an account that returns no devices.
            _ = Task.Run(async () =>
            {
                var devices = await AccountClient.FetchMyDevicesAsync();
                Dispatcher.UIThread.Post(() =>
                {
                    deviceList.Children.Clear();
                    if (devices.Count == 0)
                    {
                        deviceList.Children.Add(Caption("Couldn't load the device list — check your connection."));
                        return;
                    }
                    foreach (var device in devices)
                    {
                        var row = new DockPanel { Margin = new Thickness(0, 2) };
                        // Only other devices get a Sign out button. This PC is signed out with the
                        // button further down.
                        if (!device.IsThisDevice)
                        {
                            var signOutDevice = new Button { Content = "Sign out", FontSize = 11 };
                            signOutDevice.Click += (_, _) =>
                            {
                                signOutDevice.IsEnabled = false;
                                signOutDevice.Content = "Signing out…";
                                // Once the remote sign-out finishes, the whole page is rebuilt,
                                // which fetches the device list again.
                                _ = Task.Run(async () =>
                                {
                                    await AccountClient.UnclaimOtherDeviceAsync(device.Id);
                                    Dispatcher.UIThread.Post(Rebuild);
                                });
                            };
                            DockPanel.SetDock(signOutDevice, Dock.Right);
                            row.Children.Add(signOutDevice);
                        }
                        var line = new StackPanel { Spacing = 1 };
                        line.Children.Add(new TextBlock
                        {
                            Text = device.Model.Length > 0 ? device.Model : "Unknown device",
                            FontSize = 12.5, FontWeight = FontWeight.Medium, Foreground = B(P.TextPrimary),
                        });
                        // Keeps the first 10 characters of the last-seen string when it has at
                        // least that many, and otherwise shows it whole.
                        var lastSeen = device.LastSeen.Length >= 10 ? device.LastSeen.Substring(0, 10) : device.LastSeen;
                        line.Children.Add(Caption(device.IsThisDevice
                            ? "This PC · v" + device.AppVersion
                            : "v" + device.AppVersion + " · last seen " + lastSeen));
                        row.Children.Add(line);
                        deviceList.Children.Add(row);
                    }
                });
            });

            var signOut = new Button { Content = "Sign out of this PC" };
            signOut.Click += (_, _) =>
            {
                signOut.IsEnabled = false;
                signOut.Content = "Signing out…";
                // SignOutAsync runs on a pool thread and posts its rebuild back to the UI thread.
                _ = Task.Run(SignOutAsync);
            };
            body.Children.Add(signOut);
            body.Children.Add(Caption("Signing out unlinks this PC from your account. Your History, Dictionary and settings stay on this PC."));
        }
        else
        {
            body.Children.Add(Caption("Sign in with your email — we send a code, you type it in. No passwords."));
            // The email is copied into AccountFlow on each change, so a rebuild refills the box.
            var emailBox = new TextBox { Watermark = "Email address", Text = AccountFlow.Email, MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Left };
            emailBox.TextChanged += (_, _) => AccountFlow.Email = emailBox.Text ?? "";
            // AccountFlow.CodeSent decides the button label and whether the code box and Sign in
            // button are visible, so a rebuild after sending keeps the second step on screen.
            var sendCode = new Button { Content = AccountFlow.CodeSent ? "Resend code" : "Send code" };
            var codeBox = new TextBox { Watermark = "Code from your email", MaxWidth = 200, HorizontalAlignment = HorizontalAlignment.Left, IsVisible = AccountFlow.CodeSent };
            var signIn = new Button { Content = "Sign in", IsVisible = AccountFlow.CodeSent };
            var status = Caption(AccountFlow.Status ?? "");

            sendCode.Click += (_, _) =>
            {
                var address = (emailBox.Text ?? "").Trim();
                // Only an address that contains @ is sent. Anything else is ignored without a
                // message.
                if (!address.Contains('@')) return;
                sendCode.IsEnabled = false; status.Text = "Sending the code…";
                _ = Task.Run(async () =>
                {
                    var problem = await AccountClient.RequestCodeAsync(address);
                    Dispatcher.UIThread.Post(() =>
                    {
                        sendCode.IsEnabled = true;
                        // RequestCodeAsync returns null on success or a message to show. The
                        // message is also kept in AccountFlow.Status so later rebuilds show it.
                        if (problem != null) { status.Text = problem; AccountFlow.Status = problem; return; }
                        AccountFlow.CodeSent = true;
                        AccountFlow.Status = "Code sent — check your email (the code is in the subject line).";
                        status.Text = AccountFlow.Status;
                        sendCode.Content = "Resend code";
                        codeBox.IsVisible = true; signIn.IsVisible = true;
                        codeBox.Focus();
                    });
                });
            };

            signIn.Click += (_, _) =>
            {
                var address = (emailBox.Text ?? "").Trim();
                var code = (codeBox.Text ?? "").Trim();
                // A code shorter than 6 characters after trimming is ignored without a message.
                if (code.Length < 6) return;
                signIn.IsEnabled = false; status.Text = "Checking the code…";
                _ = Task.Run(async () =>
                {
                    var problem = await AccountClient.VerifyAsync(address, code);
                    Dispatcher.UIThread.Post(() =>
                    {
                        signIn.IsEnabled = true;
                        if (problem != null) { status.Text = problem; AccountFlow.Status = problem; return; }
                        // On success the flow state is cleared and listeners are told the account
                        // changed. The rebuild then sees a signed-in email and shows the account
                        // details.
                        AccountFlow.Reset();
                        AccountChanged?.Invoke();
                        Rebuild();
                    });
                });
            };

            body.Children.Add(emailBox);
            body.Children.Add(sendCode);
            body.Children.Add(codeBox);
            body.Children.Add(signIn);
            body.Children.Add(status);
        }
        return Page(body);
    }

    /// <summary>
    /// Awaits the remote sign-out, then raises AccountChanged and rebuilds on the UI thread.
    /// </summary>
    private async Task SignOutAsync()
    {
        await AccountClient.SignOutAsync();
        Dispatcher.UIThread.Post(() => { AccountChanged?.Invoke(); Rebuild(); });
    }


    /// <summary>
    /// Builds a row with a title and subtitle on the left and a switch docked right. The callback
    /// receives the new checked state on every change, with null treated as off.
    /// </summary>
    private static Control ToggleRow(string title, string subtitle, bool isOn, Action<bool> changed)
    {
        // Null OnContent and OffContent hide the switch's own on/off labels.
        var toggle = new ToggleSwitch { IsChecked = isOn, OnContent = null, OffContent = null, VerticalAlignment = VerticalAlignment.Top };
        toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked == true);
        var text = new StackPanel { Spacing = 3 };
        text.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeight.Medium, Foreground = B(P.TextPrimary) });
        text.Children.Add(Caption(subtitle));
        var row = new DockPanel { Margin = new Thickness(0, 4) };
        DockPanel.SetDock(toggle, Dock.Right);
        row.Children.Add(toggle);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Wraps every page body in a padded scroll viewer, so long pages scroll inside the content
    /// area.
    /// </summary>
    private static ScrollViewer Page(StackPanel body) => new()
    {
        Content = body,
        Padding = new Thickness(28),
    };
}
