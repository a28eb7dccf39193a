/*
 * Builds the app's main window entirely from code-built Avalonia controls: a left sidebar plus one
 * page (Home, History, Dictionary, Accent, Settings or Account), chosen by _section. Navigation,
 * theme changes and several actions call Rebuild, which discards the whole control tree and builds
 * it again from the stores (History, the dictionary file, the voice-profile store, WinSettings,
 * FeedbackDraft, AccountFlow). Any state that must outlive a rebuild therefore sits in fields or
 * in those static stores, not in controls. Lighter refreshes repopulate a single panel in place:
 * the history list, dictionary rows and accent pairs. Network and account calls run on Task.Run
 * and post their results back to the UI thread before touching controls, and history cards share
 * one 100 ms karaoke ticker tracked by the window.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CylaTix.Core;
using System.ComponentModel;

namespace CylaTix.App;

/// <summary>The Hub window: Home, History, Dictionary, Accent, Settings and the
/// account page.</summary>
public sealed class HubWindow : Window
{
    /// <summary>
    /// Selects the page that Rebuild renders. The field outlives each rebuild, so the window
    /// reopens on the last page viewed. Home is the start page and the switch fallback.
    /// </summary>
    private Section _section = Section.Home;
    private readonly DictationController _controller;
    private readonly Action<string> _switchLocale;
    /// <summary>
    /// While this is false, the Closing handler cancels every close and hides the window instead.
    /// Only CloseForExit sets it, so that path is the only one that really closes the window.
    /// </summary>
    private bool _reallyClose;
    /// <summary>
    /// Panel holding the cards of the most recent History page build. RefreshHistoryList
    /// repopulates it and does nothing while it is still null, which is the case until the History
    /// page has been built once.
    /// </summary>
    private StackPanel? _historyList;
    /// <summary>
    /// The search query lives here rather than in the TextBox, so a rebuild (a theme change, say)
    /// restores the typed filter into the newly created box.
    /// </summary>
    private string _historySearch = "";
    /// <summary>
    /// Ids of long history entries the user has expanded. Because it is a field, expansion survives
    /// list refreshes and rebuilds. Each toggle click adds or removes one id.
    /// </summary>
    private readonly HashSet<string> _historyExpanded = new();
    /// <summary>
    /// The single karaoke ticker that is currently running. Starting a new one stops this one
    /// first, so at most one card is ever lit.
    /// </summary>
    private DispatcherTimer? _karaokeTimer;
    /// <summary>
    /// Repaints the card of the most recent ticker with no word lit. StartKaraokeTicker calls it
    /// when it replaces the ticker, because a timer stopped from outside never reaches its own
    /// final repaint.
    /// </summary>
    private Action? _karaokeUnlit;   // the last ticker's card, repainted with nothing lit
    /// <summary>
    /// Set true while a feedback report is in flight and cleared in the UI-thread callback. It
    /// keeps a second Send click from submitting again before the first finishes.
    /// </summary>
    private bool _feedbackSending;

    /// <summary>Fires when the signed-in account changes, so the host can reset the
    /// orb's account menu.</summary>
    public event Action? AccountChanged;

    /// <summary>
    /// The locale switch is handed in as a callback because changing language is left to the host;
    /// this window only detects a different choice and passes the new id on.
    /// </summary>
    public HubWindow(DictationController controller, Action<string> switchLocale)
    {
        _controller = controller;
        _switchLocale = switchLocale;
        Title = "CylaTix";
        Width = 900;
        Height = 620;
        MinWidth = 760;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The first Rebuild fills Content before the window is ever shown. Subscribing to
        // Theming.Changed afterwards means later colorway switches restyle the window too.
        Rebuild();
        Theming.Changed += OnThemeChanged;

        // Hide rather than close: the app lives in the tray.
        Closing += (_, e) =>
        {
            // Playback stops before the _reallyClose check, so hiding the window silences a clip
            // exactly as a real exit does.
            AudioPlayback.Stop();
            if (_reallyClose) return;
            // Cancelling the Closing event keeps the window object alive; Hide only takes it off
            // screen, and Open can show it again later with fresh content.
            e.Cancel = true;
            Hide();
        };
    }

    /// <summary>
    /// Exit path for the host. It must be used instead of Close, because a plain Close is turned
    /// into a hide by the Closing handler.
    /// </summary>
    public void CloseForExit()
    {
        _reallyClose = true;
        // Theming.Changed is static and holds a reference to this handler, so the window
        // unsubscribes before it closes to stop theme changes from rebuilding a closed window.
        Theming.Changed -= OnThemeChanged;
        Close();
    }

    /// <summary>
    /// Rebuilds before showing the window, so the pages reflect whatever changed in the stores (new
    /// dictations, settings) while the window was hidden.
    /// </summary>
    public void Open()
    {
        Rebuild();
        Show();
        Activate();
    }

    /// <summary>
    /// Lets the host jump straight to the account page. _section is set before Open because Open
    /// rebuilds from it.
    /// </summary>
    public void OpenAccount()
    {
        _section = Section.Account;
        Open();
    }

    /// <summary>Switching colorway must restyle the window and its history cards —
    /// re-running Rebuild does that.</summary>
    private void OnThemeChanged() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(Rebuild);

    // ---- Styling helpers shared by every page ----

    private static ColorwayPalette P => Theming.Palette;

    /// <summary>
    /// Short helper that maps a palette ThemeColor to a brush, used across every page so each
    /// colour follows the active colorway.
    /// </summary>
    private static SolidColorBrush B(ThemeColor c) => Theming.Brush(c);

    /// <summary>
    /// The pages the window can show. Account is absent from the sidebar's button loop and is
    /// reached only through the account footer button or OpenAccount.
    /// </summary>
    private enum Section
    {
        Home,
        History,
        Dictionary,
        Accent,
        Settings,
        Account,
    }

    /// <summary>
    /// Recreates the entire window content for the current _section and palette. Any control-local
    /// state (scroll position, half-typed text not mirrored into a field or store) is lost on each
    /// call.
    /// </summary>
    private void Rebuild()
    {
        // Window background follows the active colorway too — switching themes
        // restyles the entire Hub, not just its controls.
        Background = B(P.Background);
        // DockPanel gives its last child the remaining space: the sidebar docks itself left inside
        // BuildSidebar, so the page content added second fills the rest.
        var root = new DockPanel();
        root.Children.Add(BuildSidebar());

        // The switch selects the page builder; any value not listed, Home included, falls to
        // BuildHomePage.
        var content = new ContentControl
        {
            Content = _section switch
            {
                Section.History => BuildHistoryPage(),
                Section.Dictionary => BuildDictionaryPage(),
                Section.Accent => BuildAccentPage(),
                Section.Settings => BuildSettingsPage(),
                Section.Account => BuildAccountPage(),
                _ => BuildHomePage(),
            },
        };
        root.Children.Add(content);
        Content = root;
    }

    /// <summary>
    /// Builds the left navigation: a title, one button per main section with the current one drawn
    /// as a filled pill, and an account button pinned to the bottom.
    /// </summary>
    private Control BuildSidebar()
    {
        var panel = new StackPanel { Spacing = 3, Margin = new Thickness(10) };
        panel.Children.Add(new TextBlock
        {
            Text = "〰  CylaTix",
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Foreground = B(P.TextPrimary),
            Margin = new Thickness(10, 8, 10, 14),
        });

        // Each tuple pairs a section with its visible label. The order here is the order of the
        // buttons on screen.
        foreach (var (section, label) in new[]
        {
            (Section.Home, "Home"),
            (Section.History, "History"),
            (Section.Dictionary, "Dictionary"),
            (Section.Accent, "Accent"),
            (Section.Settings, "Settings"),
        })
        {
            // Decides each button's styling: the selected section gets the pill background and
            // pill text colour, and all other buttons stay transparent with secondary text.
            bool selected = _section == section;
            var button = new Button
            {
                Content = new TextBlock
                {
                    Text = label,
                    FontSize = 13,
                    FontWeight = selected ? FontWeight.SemiBold : FontWeight.Medium,
                    Foreground = B(selected ? P.SidebarPillText : P.TextSecondary),
                },
                Background = selected ? B(P.SidebarPill) : Brushes.Transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 7),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            // foreach gives every iteration its own section variable, so each button's lambda
            // switches to its own page rather than to the last one in the list.
            button.Click += (_, _) =>
            {
                _section = section;
                Rebuild();
            };
            panel.Children.Add(button);
        }

        // Account footer: a sign-in / my-account prompt docked to the bottom of
        // the sidebar.
        var accountRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Center };
        accountRow.Children.Add(new TextBlock
        {
            Text = "〰", FontSize = 13, Foreground = B(P.Accent),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The footer label reads the static signed-in email at build time. That is why sign-in and
        // sign-out rebuild the window, so that this text updates.
        accountRow.Children.Add(new TextBlock
        {
            Text = AccountClient.SignedInEmail != null ? "My account" : "Sign in",
            FontSize = 13, FontWeight = FontWeight.Medium, Foreground = B(P.TextPrimary),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The account button uses the sidebar colour with a faint outline (text colour at 24%
        // opacity), so it stands apart from the flat navigation buttons.
        var accountButton = new Button
        {
            Content = accountRow,
            Background = B(P.Sidebar),
            BorderBrush = B(P.TextPrimary.WithOpacity(0.24)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(12, 7),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(10, 8, 10, 10),
        };
        accountButton.Click += (_, _) =>
        {
            _section = Section.Account;
            Rebuild();
        };

        // The account button is added first and docked to the bottom, so the navigation panel
        // added after it takes the remaining height above. Swapping these two adds would change
        // the layout.
        var sidebar = new DockPanel { Width = 200, Background = B(P.Sidebar) };
        DockPanel.SetDock(accountButton, Dock.Bottom);
        sidebar.Children.Add(accountButton);
        sidebar.Children.Add(panel);
        // This dock applies inside the root DockPanel from Rebuild and puts the whole 200-pixel
        // sidebar on the left edge.
        DockPanel.SetDock(sidebar, Dock.Left);
        return sidebar;
    }

    /// <summary>
    /// Shared rounded card frame used by every page. Callers that want a tighter frame overwrite
    /// Padding on the returned Border.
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
    /// Secondary-colour wrapping text, used for notes, status lines and empty-state messages.
    /// Several call sites later set Text on it to show progress.
    /// </summary>
    private static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 11.5,
        Foreground = B(P.TextSecondary),
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
    };

    /// <summary>
    /// A setting row: title and caption on the left, a switch docked right. The callback runs on
    /// every IsChecked change, and a null check state counts as off.
    /// </summary>
    private static Control ToggleRow(string title, string subtitle, bool isOn, Action<bool> changed)
    {
        var toggle = new ToggleSwitch
        {
            IsChecked = isOn,
            OnContent = null,
            OffContent = null,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The switch starts from isOn before this handler is attached, so building the row never
        // fires the callback; only user changes (or later code changes) do.
        toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked == true);

        var textStack = new StackPanel { Spacing = 3 };
        textStack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            Foreground = B(P.TextPrimary),
        });
        textStack.Children.Add(Caption(subtitle));

        // The toggle is added first with Dock.Right, so the text stack added last fills the space
        // to its left and wraps there.
        var row = new DockPanel { Margin = new Thickness(0, 4) };
        DockPanel.SetDock(toggle, Dock.Right);
        row.Children.Add(toggle);
        row.Children.Add(textStack);
        return row;
    }

    /// <summary>
    /// Wraps a page body in a padded ScrollViewer, so long pages such as Settings or History scroll
    /// inside the window.
    /// </summary>
    private static ScrollViewer Page(StackPanel body) => new()
    {
        Content = body,
        Padding = new Thickness(28),
    };

    // ---- Pages ----

    private Control BuildHomePage()
    {
        // Loaded fresh on each Home build, so the stats and recent list reflect dictations made
        // while the window was hidden.
        var entries = History.Load();
        var stats = UsageStatsCalc.Compute(entries, DateTime.Now);
        var hour = DateTime.Now.Hour;
        // Maps the local hour to a greeting. Examples: hour 4 falls outside both ranges and gives
        // "Good evening", 12 gives "Good afternoon", 17 gives "Good evening".
        string greeting = hour switch
        {
            >= 5 and < 12 => "Good morning",
            >= 12 and < 17 => "Good afternoon",
            _ => "Good evening",
        };
        // The hotkey's display name is used in the intro text, the how-to rows and the empty-state
        // hint, so all three match the current setting.
        string hotkey = HotkeyOptions.DisplayName(WinSettings.Hotkey);

        var stack = new StackPanel { Spacing = 20 };
        stack.Children.Add(new TextBlock
        {
            Text = greeting,
            FontSize = 28,
            FontWeight = FontWeight.Bold,
            Foreground = B(P.TextPrimary),
        });
        stack.Children.Add(Caption(
            $"Hold {hotkey} and speak — polished text appears wherever your cursor is. Everything stays on this PC."));

        var statsPanel = new WrapPanel { Orientation = Orientation.Horizontal };
        // Each tuple is a stat tile: the number formatted for display and its label. N0 adds group
        // separators, so 12345 shows as "12,345" in an English culture, and an average of 0 shows
        // a dash.
        foreach (var (value, label) in new[]
        {
            (stats.TotalWords.ToString("N0"), "Words dictated"),
            (stats.TotalDictations.ToString("N0"), "Dictations"),
            (stats.AverageWordsPerMinute > 0 ? stats.AverageWordsPerMinute.ToString() : "—", "Words per minute"),
            (stats.TotalDaysUsed.ToString(), "Days used"),
            (stats.CurrentStreakDays.ToString(), "Day streak"),
        })
        {
            var tile = new StackPanel { Spacing = 6, MinWidth = 118 };
            tile.Children.Add(new TextBlock
            {
                Text = value,
                FontSize = 26,
                FontWeight = FontWeight.Bold,
                Foreground = B(P.TextPrimary),
            });
            tile.Children.Add(Caption(label));
            statsPanel.Children.Add(Card(tile));
        }
        // Add margins between wrapped tiles.
        foreach (Border b in statsPanel.Children)
        {
            // The cast is valid because every child added above is a Card Border. The right and
            // bottom margins give gaps between tiles whether they sit on one row or wrap.
            b.Margin = new Thickness(0, 0, 12, 12);
        }
        stack.Children.Add(statsPanel);

        // How-to card. The second row's text is built with plain concatenation, so the chord reads
        // as the hotkey name followed by "+ Space".
        stack.Children.Add(Card(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                SectionTitle("How to flow"),
                HowRow(hotkey ?? "", "Hold to talk — release to insert the text"),
                HowRow(hotkey + " + Space", "Hands-free mode — press again (or Esc) to stop"),
                HowRow("Esc", "Stop a hands-free dictation"),
            },
        }));

        var recentHeader = new DockPanel();
        var seeAll = new Button
        {
            Content = "See all",
            FontSize = 12,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = B(P.Accent),
            Padding = new Thickness(4, 0),
        };
        // "See all" on Home switches to the History page through the same _section-and-Rebuild
        // path the sidebar uses.
        seeAll.Click += (_, _) =>
        {
            _section = Section.History;
            Rebuild();
        };
        // Docking the button right before adding the title lets the title fill the rest of the
        // header row.
        DockPanel.SetDock(seeAll, Dock.Right);
        recentHeader.Children.Add(seeAll);
        recentHeader.Children.Add(new TextBlock
        {
            Text = "Recent activity",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = B(P.TextPrimary),
        });
        stack.Children.Add(recentHeader);

        // With no history, a hint card replaces the recent list and repeats the current hotkey
        // name.
        if (entries.Count == 0)
        {
            stack.Children.Add(Card(Caption(
                "Nothing yet — click into any text field, hold " + hotkey + ", and say hello.")));
        }
        else
        {
            // Shows the first three entries in the order History.Load returns them, as compact
            // cards (two lines, no buttons, no karaoke).
            foreach (var entry in entries.Take(3))
            {
                stack.Children.Add(HistoryCard(entry, compact: true));
            }
        }

        return Page(stack);
    }

    /// <summary>
    /// One how-to row: a key badge beside a description.
    /// </summary>
    private Control HowRow(string keys, string description) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 12,
        Children =
        {
            new Border
            {
                // The badge is tinted with faint overlays of the text colour (8% fill, 14%
                // border), so it reads correctly in light and dark colorways. The fixed 130-pixel
                // width lines up the descriptions.
                Background = B(P.TextPrimary.WithOpacity(0.08)),
                BorderBrush = B(P.TextPrimary.WithOpacity(0.14)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4),
                Width = 130,
                Child = new TextBlock
                {
                    Text = keys,
                    FontSize = 11.5,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Consolas"),
                    Foreground = B(P.TextPrimary),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
            new TextBlock
            {
                Text = description,
                FontSize = 12.5,
                Foreground = B(P.TextSecondary),
                VerticalAlignment = VerticalAlignment.Center,
            },
        },
    };

    /// <summary>
    /// Builds the History page: a header with Clear all, a search box, a note on clip retention,
    /// and a list panel that RefreshHistoryList fills.
    /// </summary>
    private Control BuildHistoryPage()
    {
        var stack = new StackPanel { Spacing = 14 };

        var headerRow = new DockPanel();
        var clearAll = new Button { Content = "Clear all", FontSize = 12 };
        // Two-step confirmation. The first click only relabels the button, and the second click
        // (label no longer "Clear all") deletes. A rebuild creates a fresh button, which resets
        // the prompt.
        clearAll.Click += (_, _) =>
        {
            if (clearAll.Content as string == "Clear all")
            {
                clearAll.Content = "Really delete everything?";
            }
            else
            {
                // After every entry is deleted, Rebuild redraws the page, which shows the
                // empty-state message and restores the button label.
                History.DeleteAll();
                Rebuild();
            }
        };
        DockPanel.SetDock(clearAll, Dock.Right);
        headerRow.Children.Add(clearAll);
        headerRow.Children.Add(new TextBlock
        {
            Text = "History",
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            Foreground = B(P.TextPrimary),
        });
        stack.Children.Add(headerRow);

        // The box is pre-filled from _historySearch, so a rebuilt History page keeps its filter.
        var search = new TextBox
        {
            Watermark = "Search your dictations…",
            Text = _historySearch,
            MaxWidth = 340,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        stack.Children.Add(search);
        stack.Children.Add(Caption(
            "Your last 30 dictations keep their audio here — replay one to compare what " +
            "you said with what was written. Clips exist only on this PC, are overwritten as new " +
            "dictations arrive, and are never sent anywhere unless you attach one to a problem " +
            "report yourself."));

        var list = new StackPanel { Spacing = 10 };
        // Stored in a field so that search changes and the card buttons (expand, delete) can
        // repopulate just this list without rebuilding the window.
        _historyList = list;
        stack.Children.Add(list);

        // The handler is attached after Text was set in the initializer, so it fires only on user
        // edits, and the explicit RefreshHistoryList below does the first fill.
        search.TextChanged += (_, _) =>
        {
            _historySearch = search.Text ?? "";
            RefreshHistoryList();
        };

        RefreshHistoryList();
        return Page(stack);
    }

    /// <summary>
    /// Reloads history from disk on each call and redraws the cards that match the current query.
    /// It is called from the search box and from the card buttons that change the list.
    /// </summary>
    private void RefreshHistoryList()
    {
        if (_historyList == null) return;
        _historyList.Children.Clear();
        var all = History.Load();
        // A blank or whitespace-only query shows everything. Otherwise an entry matches by
        // case-insensitive substring: "TEST" matches "a test run".
        var filtered = string.IsNullOrWhiteSpace(_historySearch)
            ? all
            : all.Where(e => e.Text.Contains(_historySearch, StringComparison.OrdinalIgnoreCase)).ToList();

        // An empty result has two captions: one for no history at all and one for a query that
        // matched nothing.
        if (filtered.Count == 0)
        {
            _historyList.Children.Add(Caption(all.Count == 0
                ? "Your dictations will appear here."
                : "No matches."));
            return;
        }
        // Show at most 200 cards, with a note when results are hidden.
        foreach (var entry in filtered.Take(200))
        {
            _historyList.Children.Add(HistoryCard(entry, compact: false));
        }
        // With 250 matches, the first 200 become cards and this caption reports "200 of 250". The
        // cap bounds how many cards one refresh creates.
        if (filtered.Count > 200)
        {
            _historyList.Children.Add(Caption(
                $"Showing the latest 200 of {filtered.Count} matches — narrow the search to see older ones."));
        }
    }

    // ---- Karaoke highlighting ----------------------------------------
    // The sidecar's word list is shown instead of the cleaned transcript;
    // misheard words are underlined in red, fixed words are green, the word
    // at the playhead is highlighted, and 100 ms polling clears the
    // highlight when the clip stops or another one starts.

    private void BuildKaraokeRuns(TextBlock block, KaraokeSidecar sc, int? lit)
    {
        // Rebuilds the block's inlines from scratch on each call, one Run per sidecar word. The
        // sets make each per-word check a lookup instead of a list scan.
        block.Inlines!.Clear();
        var suspect = sc.Suspects.ToHashSet();
        var fixedSet = sc.Fixed.ToHashSet();
        for (int i = 0; i < sc.Words.Count; i++)
        {
            // Each word except the last gets a trailing space, so the runs join into normal text
            // with no space after the final word.
            var run = new Run(sc.Words[i] + (i + 1 < sc.Words.Count ? " " : ""));
            // Suspect words are checked first, so a word index listed as both suspect and fixed
            // shows red and underlined, not green.
            if (suspect.Contains(i))
            {
                run.Foreground = Avalonia.Media.Brushes.Red;
                run.TextDecorations = Avalonia.Media.TextDecorations.Underline;
            }
            else if (fixedSet.Contains(i))
            {
                run.Foreground = Avalonia.Media.Brushes.Green;
            }
            // The lit word's accent background and bold weight stack on top of its red or green
            // colour, so a misheard word still shows as misheard while it plays.
            if (lit == i)
            {
                run.Background = B(P.Accent);
                run.FontWeight = FontWeight.Bold;
            }
            block.Inlines.Add(run);
        }
    }

    /// <summary>
    /// Polls playback every 100 ms and lights the word at the playhead on this card's block. The
    /// timer is local to this call, and _karaokeTimer only tracks which one is current.
    /// </summary>
    private void StartKaraokeTicker(string entryId, TextBlock block, KaraokeSidecar sc)
    {
        // Stopping the previous ticker before starting a new one keeps two cards from lighting
        // words at once, for instance after replaying another entry.
        _karaokeTimer?.Stop();
        // The stopped ticker misses the final repaint it gives itself, so its card gets it here.
        _karaokeUnlit?.Invoke();
        // Word start times come from the sidecar once, outside the timer, so each tick only looks
        // up the current index.
        var table = sc.MatchedStarts();
        // The last painted index lives in this closure. It starts null, so the first tick always
        // paints.
        int? last = null;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += (_, _) =>
        {
            // When the playing clip is no longer this entry (stopped, finished or switched), the
            // ticker stops itself and repaints the card with nothing lit.
            if (AudioPlayback.CurrentKey != entryId)
            {
                timer.Stop();
                // Clears the field only if it still points at this timer; a newer ticker may have
                // replaced it already, and that one must stay tracked.
                if (_karaokeTimer == timer) _karaokeTimer = null;
                BuildKaraokeRuns(block, sc, null);
                return;
            }
            var index = KaraokeAlign.CurrentIndex(AudioPlayback.PositionSeconds, table);
            // Repaints only when the playhead crosses into another word. Most 100 ms ticks land
            // inside the same word and return here.
            if (index == last) return;
            last = index;
            BuildKaraokeRuns(block, sc, index);
        };
        _karaokeTimer = timer;
        // Remembers how to un-light this card, so the next StartKaraokeTicker can clear it after
        // stopping this timer.
        _karaokeUnlit = () => BuildKaraokeRuns(block, sc, null);
        timer.Start();
    }

    /// <summary>
    /// Builds one entry card. compact cards (Home) show two lines of text and a meta line. Full
    /// cards (History) add karaoke text, an expand toggle, and Play, Report, Copy and Delete
    /// buttons.
    /// </summary>
    private Border HistoryCard(HistoryEntry entry, bool compact)
    {
        var stack = new StackPanel { Spacing = 6 };

        // Long transcripts (over 700 characters or more than 10 line breaks)
        // are clamped and get a toggle to show the whole dictation.
        bool isLong = entry.Text.Length > 700 || entry.Text.Count(ch => ch == '\n') > 10;
        // Expansion state comes from the window-level set, so it survives list refreshes triggered
        // by other cards.
        bool expanded = _historyExpanded.Contains(entry.Id);
        var text = new TextBlock
        {
            Text = entry.Text,
            FontSize = 13,
            Foreground = B(P.TextPrimary),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        // Compact cards always clamp to two lines. A long full card clamps to twelve lines until
        // expanded, and short or expanded cards are not clamped.
        if (compact)
        {
            text.MaxLines = 2;
        }
        else if (isLong && !expanded)
        {
            text.MaxLines = 12;
        }

        // Karaoke: show the sidecar's word list instead of the cleaned
        // transcript when it matches. Misheard words are underlined in red;
        // the word at the playhead lights up while the clip plays.
        KaraokeSidecar? sidecar = null;
        // Karaoke is tried only on full cards that have clips. The sidecar belongs to the first
        // clip stem.
        if (!compact && entry.ClipStems is { Count: > 0 })
        {
            sidecar = KaraokeSidecar.Load(DiagnosticAudioStore.SidecarPath(entry.ClipStems[0]));
            // A sidecar that fails Matches against the entry text, or that WorthShowing rejects,
            // is dropped, and the card falls back to the plain transcript.
            if (sidecar != null && (!sidecar.Matches(entry.Text) || !sidecar.WorthShowing()))
            {
                sidecar = null;  // unrelated or degenerate alignment — plain text
            }
        }
        if (sidecar != null)
        {
            // Text is cleared before the inlines are filled, so the block renders the word runs
            // instead of the plain string.
            text.Text = null;
            BuildKaraokeRuns(text, sidecar, null);
            // When a rebuild or refresh happens while this entry is playing, the ticker restarts
            // on the new block so highlighting continues on the fresh card.
            if (AudioPlayback.CurrentKey == entry.Id)
            {
                StartKaraokeTicker(entry.Id, text, sidecar);
            }
        }
        stack.Children.Add(text);

        // Only full cards for long entries get the toggle. Its label reflects the current expanded
        // state.
        if (!compact && isLong)
        {
            var toggle = new Button
            {
                Content = expanded ? "Collapse" : "Show the whole dictation",
                FontSize = 11,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = B(P.Accent),
                Padding = new Thickness(2, 0),
            };
            toggle.Click += (_, _) =>
            {
                // HashSet.Remove returns false when the id is absent, so one line flips the state:
                // remove if expanded, add if not.
                if (!_historyExpanded.Remove(entry.Id)) _historyExpanded.Add(entry.Id);
                RefreshHistoryList();
            };
            stack.Children.Add(toggle);
        }

        // Date · words · WPM · duration.
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Dates that parse are shown in local time, for example "5 Mar 2024, 14:07". A date that
        // fails to parse is shown as its raw stored string.
        string dateText = UsageStatsCalc.ParseDate(entry.Date)?.ToLocalTime().ToString("d MMM yyyy, HH:mm")
            ?? entry.Date;
        int words = UsageStatsCalc.EffectiveWordCount(entry);
        // Words per minute from the effective word count and duration in seconds: 150 words over
        // 45 s gives 150 / 0.75 = 200. A zero duration yields 0, and the WPM and duration parts
        // are then left out of the meta line.
        int wpm = entry.Duration > 0 ? (int)(words / (entry.Duration / 60.0)) : 0;
        meta.Children.Add(Caption(dateText + " · " + words + " words"
            + (wpm > 0 ? " · " + wpm + " WPM · " + entry.Duration.ToString("0.0") + "s" : "")));
        // The ✓ Reported tag persists locally after a problem report.
        if (ReportedItemsStore.Shared.Contains(entry.Id))
        {
            var reportedTag = Caption("✓ Reported");
            reportedTag.VerticalAlignment = VerticalAlignment.Center;
            meta.Children.Add(reportedTag);
        }
        // The Recovered flag is a nullable bool, so only an explicit true adds the tag; null and
        // false both leave it off.
        if (entry.Recovered == true)
        {
            var tag = Caption("Recovered — the recording ended unexpectedly");
            tag.VerticalAlignment = VerticalAlignment.Center;
            meta.Children.Add(tag);
        }
        stack.Children.Add(meta);

        if (!compact)
        {
            // Only clip files that still exist on disk count. Overwritten clips drop out, and if
            // none remain, neither Play nor Report is offered.
            var clipPaths = (entry.ClipStems ?? new List<string>())
                .Select(DiagnosticAudioStore.WavPath)
                .Where(File.Exists)
                .ToList();
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            if (clipPaths.Count > 0)
            {
                // The initial label reads Pause only when this entry is the current clip and is
                // not paused, so a rebuilt card matches live playback.
                var play = new Button
                {
                    Content = AudioPlayback.CurrentKey == entry.Id && !AudioPlayback.IsPaused
                        ? "Pause" : "Play",
                    FontSize = 11,
                };
                // Callback handed to AudioPlayback.Toggle; AudioPlayback calls it to reset this
                // button's label to Play.
                Action playChanged = () => play.Content = "Play";
                play.Click += (_, _) =>
                {
                    // Toggle takes the entry id as its key together with all surviving clip paths,
                    // and returns the new state. The label follows that returned state.
                    var state = AudioPlayback.Toggle(entry.Id, clipPaths, playChanged);
                    play.Content = state == AudioPlayback.State.Playing ? "Pause" : "Play";
                    // Starting playback also starts the ticker when this card has a usable
                    // sidecar. Pausing needs nothing here, because the ticker stops itself once
                    // the current key changes.
                    if (state == AudioPlayback.State.Playing && sidecar != null)
                    {
                        StartKaraokeTicker(entry.Id, text, sidecar);
                    }
                };
                buttons.Children.Add(play);
                // Report is offered only for entries with surviving audio that have not been
                // reported yet; once reported, the meta line shows the tag instead.
                if (!ReportedItemsStore.Shared.Contains(entry.Id))
                {
                    var report = new Button { Content = "Report a problem", FontSize = 11 };
                    report.Click += (_, _) => ReportEntry(entry);
                    buttons.Children.Add(report);
                }
            }
            var copy = new Button { Content = "Copy", FontSize = 11 };
            Action copyChanged = () => copy.Content = "Copy";
            // The clipboard may be unavailable, in which case nothing is copied, but the button
            // still flashes "Copied".
            copy.Click += async (_, _) =>
            {
                if (Clipboard is { } clipboard)
                {
                    await clipboard.SetTextAsync(entry.Text);
                }
                copy.Content = "Copied";
                // RunOnce puts the label back to "Copy" after 1.2 seconds.
                Avalonia.Threading.DispatcherTimer.RunOnce(copyChanged, TimeSpan.FromSeconds(1.2));
            };
            var delete = new Button { Content = "Delete", FontSize = 11 };
            delete.Click += (_, _) =>
            {
                // Stops playback first if this entry is playing, then deletes its clip files, then
                // its history record, and finally redraws the list without it.
                if (AudioPlayback.CurrentKey == entry.Id) AudioPlayback.Stop();
                foreach (var stem in entry.ClipStems ?? new List<string>())
                {
                    DiagnosticAudioStore.Delete(stem);
                }
                History.Delete(entry.Id);
                RefreshHistoryList();
            };
            buttons.Children.Add(copy);
            buttons.Children.Add(delete);
            stack.Children.Add(buttons);
        }

        // History cards use slightly tighter padding (14) than the default card padding (18).
        var card = Card(stack);
        card.Padding = new Thickness(14);
        return card;
    }

    /// <summary>Stage a report for this entry — its transcript prefills the
    /// feedback form, and sending attaches the entry's diagnostic audio clips.</summary>
    private void ReportEntry(HistoryEntry entry)
    {
        // Stages an error report in the static FeedbackDraft and switches to Settings, whose
        // feedback card reads the draft when Rebuild builds it. The draft therefore has to be
        // filled before the Rebuild.
        FeedbackDraft.Type = "error";
        FeedbackDraft.Description = FeedbackPrefill.ReportBody(entry.Text);
        FeedbackDraft.AttachedEntry = entry;
        _section = Section.Settings;
        Rebuild();
    }

    /// <summary>
    /// Builds the Dictionary page around one in-memory store parsed at build time. Every add, edit,
    /// toggle, delete and import changes that store, saves it, and redraws the list with the local
    /// Refresh.
    /// </summary>
    private Control BuildDictionaryPage()
    {
        var stack = new StackPanel { Spacing = 14 };
        // ReadDictionaryFile returns null for a missing or unreadable file, and it sets
        // _dictionaryUnreadable, which later decides whether Save may write.
        var store = StoredDictionary.Parse(ReadDictionaryFile());

        var headerRow = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var import = new Button { Content = "Import…", FontSize = 12 };
        var export = new Button { Content = "Export…", FontSize = 12 };
        actions.Children.Add(import);
        actions.Children.Add(export);
        DockPanel.SetDock(actions, Dock.Right);
        headerRow.Children.Add(actions);
        headerRow.Children.Add(new TextBlock
        {
            Text = "Dictionary",
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            Foreground = B(P.TextPrimary),
        });
        stack.Children.Add(headerRow);
        stack.Children.Add(Caption(
            "When CylaTix hears the word on the left, it writes the word on the right — " +
            "fix names and brands the engine keeps mishearing. Your entries always win over " +
            "imports and country packs."));

        // One status caption shared by Add, Import and Export for their results.
        var status = Caption("");
        stack.Children.Add(status);

        var addRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var spokenBox = new TextBox { Watermark = "When it hears… (e.g. fable flow)", Width = 240 };
        var replacementBox = new TextBox { Watermark = "Write… (e.g. CylaTix)", Width = 240 };
        var addButton = new Button { Content = "Add" };
        addRow.Children.Add(spokenBox);
        addRow.Children.Add(replacementBox);
        addRow.Children.Add(addButton);
        stack.Children.Add(addRow);

        var list = new StackPanel { Spacing = 8 };
        stack.Children.Add(list);

        // Every change funnels through this one helper, which serializes the whole store and
        // writes it.
        void Save()
        {
            // A failed or skipped write (the file did not load) is only logged, so the list on
            // screen can differ from the file.
            WriteDictionaryFile(store.Serialize());
        }

        // Clears and redraws every row from store.Items. The row handlers change the store, save,
        // and call Refresh again, so the list always tracks the store.
        void Refresh()
        {
            list.Children.Clear();
            if (store.Items.Count == 0)
            {
                list.Children.Add(Caption("No entries yet — add your first word above."));
                return;
            }
            // Iterates over a copy, so rows are drawn from a fixed snapshot of the items.
            foreach (var item in store.Items.ToList())
            {
                var row = new DockPanel { Margin = new Thickness(0, 2) };
                var enabled = new CheckBox
                {
                    IsChecked = item.Enabled,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Toggling saves straight away. The row's text colour (secondary when disabled)
                // only updates on the next Refresh.
                enabled.IsCheckedChanged += (_, _) => { item.Enabled = enabled.IsChecked == true; Save(); };
                var actionsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                var edit = new Button { Content = "Edit", FontSize = 11 };
                // Edit moves the pair into the input boxes and removes it from the store and the
                // file. It comes back only when Add is pressed.
                edit.Click += (_, _) =>
                {
                    spokenBox.Text = item.Spoken;
                    replacementBox.Text = item.Replacement;
                    store.Items.Remove(item);
                    Save();
                    Refresh();
                };
                var del = new Button { Content = "Delete", FontSize = 11 };
                del.Click += (_, _) => { store.Items.Remove(item); Save(); Refresh(); };
                actionsRow.Children.Add(edit);
                actionsRow.Children.Add(del);
                DockPanel.SetDock(actionsRow, Dock.Right);

                var text = new TextBlock
                {
                    Text = item.Spoken + "  →  " + item.Replacement,
                    FontSize = 13,
                    Foreground = B(item.Enabled ? P.TextPrimary : P.TextSecondary),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0),
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                };
                // Row content: checkbox and text on the left, Edit/Delete docked right.
                var left = new StackPanel { Orientation = Orientation.Horizontal };
                left.Children.Add(enabled);
                left.Children.Add(text);
                row.Children.Add(actionsRow);
                row.Children.Add(left);
                var entryCard = Card(row);
                entryCard.Padding = new Thickness(12, 8);
                list.Children.Add(entryCard);
            }
        }

        // Add trims both boxes and ignores the click if either is empty. A spoken form already
        // present, in any letter case, is updated and re-enabled instead of duplicated.
        addButton.Click += (_, _) =>
        {
            var spoken = spokenBox.Text?.Trim() ?? "";
            var replacement = replacementBox.Text?.Trim() ?? "";
            if (spoken.Length == 0 || replacement.Length == 0)
            {
                return;
            }
            var existing = store.Items.FirstOrDefault(i =>
                string.Equals(i.Spoken, spoken, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Replacement = replacement;
                existing.Enabled = true;
                status.Text = $"Updated \"{spoken}\".";
            }
            else
            {
                // New pairs go through store.Add, so the store sets up the new item itself.
                store.Add(spoken, replacement);
                status.Text = $"Added \"{spoken}\" → \"{replacement}\".";
            }
            // The boxes are cleared before saving and redrawing, ready for the next pair.
            spokenBox.Text = "";
            replacementBox.Text = "";
            Save();
            Refresh();
        };

        // async void because it runs from a click handler. All failures are caught below, so
        // nothing escapes.
        async void Import()
        {
            // With no storage provider, for example before the window is attached to a platform
            // surface, Import does nothing.
            if (StorageProvider is not { } provider) return;
            var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import a shared dictionary",
                AllowMultiple = false,
            });
            // A cancelled picker returns no files, and the store stays untouched.
            if (files.Count == 0) return;
            try
            {
                await using var stream = await files[0].OpenReadAsync();
                using var reader = new StreamReader(stream);
                // The file text is parsed, and Merge then combines it with the existing entries
                // and returns the summary shown in the status line.
                var incoming = DictionaryImporter.Parse(await reader.ReadToEndAsync());
                var existingEntries = store.ToEntries();
                var summary = DictionaryImporter.Merge(incoming,
                    existingEntries);

                // Rewrite the store in merged order, keeping each existing
                // entry's state.
                var byKey = store.Items.ToDictionary(
                    i => i.Spoken.ToLowerInvariant(), i => i);
                // The store is rebuilt in the order of existingEntries as it stands after Merge.
                // Items are matched by lower-cased spoken form, so an existing item keeps its
                // state (such as Enabled) through an import.
                store.Items.Clear();
                foreach (var kept in existingEntries)
                {
                    if (byKey.TryGetValue(kept.Spoken.ToLowerInvariant(), out var state))
                    {
                        store.Items.Add(state);
                    }
                    else
                    {
                        // A spoken form with no existing item is new from the import and becomes a
                        // fresh item with just its two words set.
                        store.Items.Add(new StoredDictionary.Item
                        {
                            Spoken = kept.Spoken,
                            Replacement = kept.Replacement,
                        });
                    }
                }
                Save();
                status.Text = "Imported: " + summary.Text;
                Refresh();
            }
            catch (Exception ex)
            {
                // Any read, parse or merge exception lands here. The log gets the message, and the
                // user sees the expected file format.
                DiagLog.Log($"dictionary import failed: {ex.Message}");
                status.Text = "Couldn't read that file — it needs one \"spoken → written\" pair per line.";
            }
        }

        // Writes the store's entries as text through a save picker, and reports the entry count on
        // success.
        async void Export()
        {
            if (StorageProvider is not { } provider) return;
            var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export your dictionary",
                SuggestedFileName = "CylaTix-Dictionary.txt",
            });
            // A cancelled save picker returns null, and nothing is written.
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
        }

        import.Click += (_, _) => Import();
        export.Click += (_, _) => Export();

        Refresh();
        return Page(stack);
    }

    /// <summary>
    /// The dictionary file lives in the app's data root; both read and write go through this path.
    /// </summary>
    private static string DictionaryPath => Path.Combine(AppPaths.Root, "dictionary.json");
    /// <summary>Set when the last page build could not read an existing dictionary file; its store
    /// then started empty, and saves leave that file as it is instead of writing over it.</summary>
    private static bool _dictionaryUnreadable;

    /// <summary>
    /// Reads the raw file text, or null when the file does not exist. The flag is set true only
    /// when the read itself throws.
    /// </summary>
    private static string? ReadDictionaryFile()
    {
        try
        {
            // Reset at each read, so a later successful page build allows saving again after an
            // earlier failure.
            _dictionaryUnreadable = false;
            return File.Exists(DictionaryPath) ? File.ReadAllText(DictionaryPath) : null;
        }
        catch
        {
            _dictionaryUnreadable = true;
            return null;
        }
    }

    /// <summary>
    /// Writes the serialized store unless the last read failed. A failed write is logged, not
    /// shown, so the screen can still list entries that never reached the file.
    /// </summary>
    private static void WriteDictionaryFile(string json)
    {
        try
        {
            if (_dictionaryUnreadable) { DiagLog.Log("dictionary save skipped: dictionary.json did not load, so it is left as it is"); return; }
            File.WriteAllText(DictionaryPath, json);
        }
        catch (Exception ex)
        {
            DiagLog.Log($"dictionary save failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the Accent page: a card listing learned confusion pairs, and a card for the setup
    /// paragraph. Both share the local Refresh, so a setup read can redraw the pairs.
    /// </summary>
    private Control BuildAccentPage()
    {
        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(SectionTitle("Accent"));
        stack.Children.Add(Caption("Learned on this PC. Nothing about your voice ever leaves it."));
        stack.Children.Add(Caption(
            "As you fix words by hand, CylaTix notices which sound-alike pairs your voice makes the " +
            "engine confuse — automatically. There is nothing to approve here: this page simply shows " +
            "what it has learned so far."));
        // This extra caption appears only while learning is switched off in Settings.
        if (!WinSettings.LearnCorrections)
        {
            stack.Children.Add(Caption(
                "“Notice my corrections” is turned off in Settings → Dictation, so nothing new is being " +
                "learned right now."));
        }

        var list = new StackPanel { Spacing = 8 };
        // Redraws the pair list from the voice-profile store in display order. It is passed to
        // each row and to the setup card, so edits, deletes and reads redraw in place.
        void Refresh()
        {
            list.Children.Clear();
            var pairs = VoiceProfileLedger.SortedForDisplay(VoiceProfileStoreWin.Pairs);
            if (pairs.Count == 0)
            {
                list.Children.Add(new TextBlock
                {
                    Text = "Nothing here yet",
                    FontSize = 13, FontWeight = FontWeight.Medium,
                    Foreground = B(P.TextPrimary),
                });
                list.Children.Add(Caption(
                    "When you fix a word the engine confused with a sound-alike — changing “pace” to " +
                    "“paste”, say — the pair appears here with its evidence."));
                return;
            }
            foreach (var pair in pairs)
            {
                list.Children.Add(AccentRow(pair, Refresh));
            }
        }
        Refresh();

        stack.Children.Add(Card(list));
        // The setup card receives Refresh, so checking a read also redraws the pairs, since a read
        // can add or change pairs.
        stack.Children.Add(Card(SetupParagraphCard(Refresh)));
        return Page(stack);
    }

    /// <summary>The setup paragraph on the Accent page — read it at your normal
    /// pace, press Check to see which words were missed, then read again. Each
    /// read is listed with its accuracy.</summary>
    private Control SetupParagraphCard(Action refreshPairs)
    {
        // Shows the enrollment paragraph, records a read when Check is pressed, and lists every
        // setup read with its accuracy while highlighting the words the latest read missed.
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(SectionTitle("Setup paragraph"));
        stack.Children.Add(Caption(
            "Read this out loud with the dictation key, at your normal pace, then press Check. " +
            "If you stumble, miss a word, or run two words together, keep going and finish; you " +
            "can start over any time, but you need not. After three reads you will see the " +
            "improvement in accuracy."));

        var paragraph = new TextBlock
        {
            FontSize = 13.5,
            LineHeight = 22,
            Foreground = B(P.TextPrimary),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        paragraph.Margin = new Thickness(0, 4);

        // Rebuilds the paragraph as runs, highlighting the words whose index is in missed. Text
        // between words (spaces, punctuation) becomes plain runs. For "Hi, there." with word
        // ranges (0,2) and (4,5), the runs are "Hi", ", ", "there" and ".".
        void ShowMissed(HashSet<int> missed)
        {
            paragraph.Inlines!.Clear();
            var text = AccentEnrollment.Text;
            int start = 0;
            int index = 0;
            foreach (var (wStart, wLength) in AccentEnrollment.WordRanges(text))
            {
                // Any gap between the end of the previous word and the start of this one is added
                // as a plain run, so punctuation and spacing survive exactly.
                if (start < wStart)
                {
                    paragraph.Inlines.Add(new Run(text.Substring(start, wStart - start)));
                }
                var run = new Run(text.Substring(wStart, wLength));
                if (missed.Contains(index))
                {
                    run.Background = B(P.Accent);
                    run.FontWeight = FontWeight.Bold;
                }
                paragraph.Inlines.Add(run);
                // The index counts words in WordRanges order, which is the numbering the missed
                // set uses.
                index++;
                start = wStart + wLength;
            }
            // Text after the last word, such as a final full stop, is appended so the paragraph
            // ends as written.
            if (start < text.Length)
            {
                paragraph.Inlines.Add(new Run(text.Substring(start)));
            }
        }

        // Declared before RefreshReads so its closure can reach them. They are assigned below
        // before RefreshReads first runs, which is why the null-forgiving operators hold.
        TextBlock? readsLine = null;
        StackPanel? readList = null;
        TextBlock? result = null;

        // Reloads the read history, keeps only setup reads, orders them by read number, and
        // updates the count line, the per-read list, the highlights and the result message.
        void RefreshReads()
        {
            // A record with no Kind counts as a setup read.
            var records = VoiceProfileStoreWin.ReadHistory()
                .Where(r => (r.Kind ?? "setup") == "setup")
                .OrderBy(r => r.Read)
                .ToList();
            readsLine!.Text = records.Count >= 3
                ? "Three reads done — your corrections continue the learning."
                : $"Reads so far: {records.Count}";
            readList!.Children.Clear();
            foreach (var record in records)
            {
                // Accuracy is a fraction turned into a whole percent: 0.874 becomes 87. A read
                // with zero errors shows "perfect" instead.
                int pct = (int)Math.Round(record.Accuracy * 100);
                string tail = record.Errors == 0
                    ? "perfect"
                    : $"{pct}% matched · {record.Errors} mistakes";
                if (record.Wpm > 0)
                {
                    tail += $" · {record.Wpm} WPM";
                }
                if (record.Confirmed > 0 || record.Withdrawn > 0)
                {
                    tail += $" · {record.Confirmed} confirmed · {record.Withdrawn} withdrawn";
                }
                readList.Children.Add(Caption($"Read {record.Read} — {tail}"));
            }
            // Highlights come from the newest read only. With no reads yet, the paragraph shows
            // nothing highlighted and the result line stays hidden.
            var latest = records.LastOrDefault();
            ShowMissed(latest == null ? new HashSet<int>() : latest.MissedKnown.ToHashSet());
            if (latest != null)
            {
                result!.Text = latest.Errors == 0
                    ? "Perfect — every word matched. One more read confirms it."
                    : $"The highlighted words are what the engine missed on read {latest.Read}. " +
                      "Enunciate and speak at your normal pace, then read it again.";
                result.IsVisible = true;
            }
        }

        // Draws the paragraph once without highlights, so it is visible even before any read
        // exists.
        ShowMissed(new HashSet<int>());
        stack.Children.Add(paragraph);

        var readRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var check = new Button { Content = "Check this read", FontSize = 12 };
        result = Caption("");
        result.IsVisible = false;
        readsLine = Caption("");
        readList = new StackPanel { Spacing = 3 };
        // RecordEnrollmentRead checks the newest dictation as a read and returns null when there
        // is none. In that case only a hint is shown, and nothing is refreshed.
        check.Click += (_, _) =>
        {
            if (VoiceProfileStoreWin.RecordEnrollmentRead() == null)
            {
                result.Text = "Dictate the paragraph first — the newest dictation is the read that gets checked.";
                result.IsVisible = true;
                return;
            }
            RefreshReads();
            refreshPairs();
        };
        readRow.Children.Add(check);
        readRow.Children.Add(readsLine);
        stack.Children.Add(readRow);
        stack.Children.Add(result);
        stack.Children.Add(readList);
        // The first fill runs after readsLine, readList and result are assigned, so the card opens
        // showing any earlier reads.
        RefreshReads();
        return stack;
    }

    /// <summary>One confusion pair with its learning-state label, its evidence
    /// and last-seen recency, Edit — fix the words (a refusal shows in place) —
    /// and Forget (confirmed first, then deletes the pair).</summary>
    private Control AccentRow(VoicePair pair, Action refresh)
    {
        // Builds one pair row: the words with a learning label, Edit and Forget buttons, evidence
        // captions, a hidden inline editor, and a hidden forget confirmation. Both actions finish
        // by calling the shared refresh.
        var wrapper = new StackPanel { Spacing = 6 };
        wrapper.Margin = new Thickness(0, 4);
        var row = new DockPanel();

        var pairText = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        pairText.Children.Add(new TextBlock
        {
            Text = "“" + pair.Heard + "”",
            FontSize = 15, FontWeight = FontWeight.Bold, Foreground = B(P.TextPrimary),
        });
        pairText.Children.Add(new TextBlock
        {
            Text = "→", FontSize = 11, FontWeight = FontWeight.SemiBold,
            Foreground = B(P.TextSecondary), VerticalAlignment = VerticalAlignment.Center,
        });
        pairText.Children.Add(new TextBlock
        {
            Text = "“" + pair.Corrected + "”",
            FontSize = 15, FontWeight = FontWeight.Bold, Foreground = B(P.Accent),
        });

        // Learning state for pairs seen during setup reads.
        if ((pair.EnrollmentSightings ?? 0) > 0)
        {
            // Label precedence: a withdrawn pair says "withdrawn"; otherwise one that
            // EnrollmentArms rejects says "seen once"; otherwise a positive confirmed count shows
            // "confirmed ×N"; otherwise it says "learned".
            string label = pair.EnrollmentWithdrawn == true
                ? "withdrawn"
                : !VoiceProfileLedger.EnrollmentArms(pair)
                    ? "seen once"
                    : (pair.EnrollmentConfirmed ?? 0) > 0
                        ? $"confirmed ×{pair.EnrollmentConfirmed}"
                        : "learned";
            pairText.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 10.5, FontWeight = FontWeight.SemiBold, Foreground = B(P.TextSecondary),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var edit = new Button { Content = "Edit", FontSize = 11 };
        var forget = new Button { Content = "Forget", FontSize = 11 };
        actions.Children.Add(edit);
        actions.Children.Add(forget);
        DockPanel.SetDock(actions, Dock.Right);

        row.Children.Add(actions);
        row.Children.Add(pairText);
        wrapper.Children.Add(row);

        // Evidence from the ledger: manual fixes, prevented corrections, last fix.
        string manualFixes = pair.EvidenceCount == 1
            ? "Fixed by hand once"
            : $"Fixed by hand {pair.EvidenceCount} times";

        // The evidence caption is singular for exactly one fix and plural otherwise, so 0 reads
        // "Fixed by hand 0 times".
        wrapper.Children.Add(Caption(manualFixes));
        // A null prevented count shows as 0.
        wrapper.Children.Add(Caption($"{pair.PreventedCount ?? 0} corrections prevented"));
        wrapper.Children.Add(Caption(LastManualFix(pair.LastSeen)));

        // Edit raises an inline editor pre-filled with both words; Save refreshes
        // the list on success or shows the refusal.
        var editArea = new StackPanel { Spacing = 6 };
        // The editor starts hidden, and Edit reveals it pre-filled from the pair.
        editArea.IsVisible = false;
        var editor = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var heardBox = new TextBox { Watermark = "heard", Width = 150, Text = pair.Heard };
        var wordBox = new TextBox { Watermark = "your word", Width = 150, Text = pair.Corrected };
        var save = new Button { Content = "Save", FontSize = 11 };
        var cancel = new Button { Content = "Cancel", FontSize = 11 };
        editor.Children.Add(heardBox);
        editor.Children.Add(wordBox);
        editor.Children.Add(save);
        editor.Children.Add(cancel);
        var refusal = Caption("");
        refusal.IsVisible = false;
        editArea.Children.Add(editor);
        editArea.Children.Add(refusal);
        wrapper.Children.Add(editArea);

        // Every Edit click refills both boxes from the stored pair and hides any earlier refusal,
        // so an abandoned edit never carries over.
        edit.Click += (_, _) =>
        {
            heardBox.Text = pair.Heard;
            wordBox.Text = pair.Corrected;
            refusal.IsVisible = false;
            editArea.IsVisible = true;
        };
        cancel.Click += (_, _) => { editArea.IsVisible = false; refusal.IsVisible = false; };
        // EditPair returns null on success, and the whole list is then redrawn. Any other return
        // value is a refusal message shown under the editor, with the editor left open.
        save.Click += (_, _) =>
        {
            string? refusalText = VoiceProfileStoreWin.EditPair(
                pair.Id, heardBox.Text ?? "", wordBox.Text ?? "");
            if (refusalText == null)
            {
                refresh();
            }
            else
            {
                refusal.Text = refusalText;
                refusal.IsVisible = true;
            }
        };

        // Destructive action off the common path: forgetting asks first.
        var confirm = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The confirmation row starts hidden. Forget only reveals it, and Keep hides it again.
        confirm.IsVisible = false;
        confirm.Children.Add(Caption(
            $"Forget “{pair.Heard}” → “{pair.Corrected}”? CylaTix stops applying this fix."));
        var confirmForget = new Button { Content = "Forget this pair", FontSize = 11 };
        var keep = new Button { Content = "Keep it", FontSize = 11 };
        confirm.Children.Add(confirmForget);
        confirm.Children.Add(keep);
        wrapper.Children.Add(confirm);

        forget.Click += (_, _) => confirm.IsVisible = true;
        keep.Click += (_, _) => confirm.IsVisible = false;
        // Deletes the pair by id and redraws the list, which removes this row.
        confirmForget.Click += (_, _) =>
        {
            VoiceProfileStoreWin.DeletePair(pair.Id);
            refresh();
        };

        return wrapper;
    }

    /// <summary>
    /// Turns an ISO timestamp into a relative phrase by comparing UTC calendar dates. Example: a
    /// fix late yesterday and a check early today are one date apart, which gives "yesterday". Text
    /// that fails to parse gives "unknown".
    /// </summary>
    private static string LastManualFix(string lastSeenIso)
    {
        // AssumeUniversal treats a timestamp with no zone as UTC, and AdjustToUniversal returns
        // the parsed value in UTC, so the date comparison below uses UTC on both sides.
        if (!DateTime.TryParse(lastSeenIso, null,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return "Last manual fix: unknown";
        }
        int days = (int)Math.Floor((DateTime.UtcNow.Date - parsed.ToUniversalTime().Date).TotalDays);
        // Zero or negative days, including timestamps dated in the future, read as today.
        if (days <= 0) return "Last manual fix: today";
        if (days == 1) return "Last manual fix: yesterday";
        return $"Last manual fix: {days} days ago";
    }

    /// <summary>
    /// Builds the Settings page as a column of cards. Most controls write straight to WinSettings
    /// when changed; the hotkey, locale and appearance controls also call back into the controller,
    /// the host or theming.
    /// </summary>
    private Control BuildSettingsPage()
    {
        var page = new StackPanel { Spacing = 18 };
        page.Children.Add(new TextBlock
        {
            Text = "Settings",
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            Foreground = B(P.TextPrimary),
        });

        // Language
        var languageBody = new StackPanel { Spacing = 10 };
        languageBody.Children.Add(SectionTitle("Language"));
        // Locale ids run parallel to the picker's display names, so a selected index maps to its
        // id.
        string[] localeIds = Languages.All.Select(l => l.LocaleId).ToArray();
        var languagePicker = new ComboBox
        {
            ItemsSource = Languages.All.Select(l => l.DisplayName).ToArray(),
            SelectedIndex = Math.Max(0, Array.IndexOf(localeIds, Languages.Normalize(WinSettings.LocaleID))),
            MinWidth = 260,
        };
        languagePicker.SelectionChanged += (_, _) =>
        {
            // Guards against no selection (-1) and out-of-range indexes before the lookup.
            if (languagePicker.SelectedIndex < 0 || languagePicker.SelectedIndex >= localeIds.Length) return;
            var id = localeIds[languagePicker.SelectedIndex];
            // The host is called only when the normalized id actually differs, so the initial
            // selection never triggers a switch.
            if (id != Languages.Normalize(WinSettings.LocaleID))
            {
                _switchLocale(id);
            }
        };
        languageBody.Children.Add(languagePicker);
        languageBody.Children.Add(Caption(
            "English and the 24 European languages run on the same on-device Parakeet engine. " +
            "Chinese uses SenseVoice and auto-detects Chinese and English mixed in one dictation. " +
            "Everything runs offline."));
        page.Children.Add(Card(languageBody));

        // Shortcut
        var shortcutBody = new StackPanel { Spacing = 10 };
        shortcutBody.Children.Add(SectionTitle("Shortcut"));
        // Only these three hotkeys are offered. Array order gives picker order, and the index maps
        // back to the choice.
        var hotkeys = new[]
        {
            HotkeyChoice.RightCtrl,
            HotkeyChoice.RightAlt,
            HotkeyChoice.F13,
        };
        var hotkeyPicker = new ComboBox
        {
            ItemsSource = hotkeys.Select(h => HotkeyOptions.DisplayName(h)).ToArray(),
            SelectedIndex = Array.IndexOf(hotkeys, WinSettings.Hotkey),
            MinWidth = 160,
        };
        // Changing the hotkey saves it, asks the controller to apply the new settings, and
        // rebuilds, so the captions that show the hotkey's name update.
        hotkeyPicker.SelectionChanged += (_, _) =>
        {
            if (hotkeyPicker.SelectedIndex < 0) return;
            WinSettings.Hotkey = hotkeys[hotkeyPicker.SelectedIndex];
            _controller.ApplySettings();
            Rebuild();
        };

        var triggers = new[]
        {
            DictationTrigger.Hold,
            DictationTrigger.Toggle,
        };
        var triggerPicker = new ComboBox
        {
            ItemsSource = new[] { "Hold to dictate (release to insert)", "Press to start, press again to stop" },
            SelectedIndex = Array.IndexOf(triggers, WinSettings.Trigger),
            MinWidth = 260,
        };
        // The trigger choice is only saved. Unlike the hotkey, this handler makes no ApplySettings
        // call.
        triggerPicker.SelectionChanged += (_, _) =>
        {
            if (triggerPicker.SelectedIndex < 0) return;
            WinSettings.Trigger = triggers[triggerPicker.SelectedIndex];
        };
        var shortcutRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10,
            Children = { hotkeyPicker, triggerPicker },
        };
        shortcutBody.Children.Add(shortcutRow);
        shortcutBody.Children.Add(Caption(
            $"{HotkeyOptions.DisplayName(WinSettings.Hotkey)} + Space starts hands-free dictation; press the chord again or Esc to stop."));
        page.Children.Add(Card(shortcutBody));

        // Dictation options.
        var dictationBody = new StackPanel { Spacing = 10 };
        dictationBody.Children.Add(SectionTitle("Dictation"));
        // Each dictation toggle writes its WinSettings flag directly, through the shared
        // ToggleRow.
        dictationBody.Children.Add(ToggleRow(
            "Remove filler words",
            "Removes ums and uhs. Nothing else — your words are never rewritten.",
            WinSettings.RemoveFillers,
            (on) => WinSettings.RemoveFillers = on));
        dictationBody.Children.Add(ToggleRow(
            "Remove stutters",
            "Broken word starts disappear: a stray letter (\"c… customer\"), a stuttered sound (\"k-k-capable\"), or a half word (\"ba bake\") — the full word stays. Deliberate letters and self-corrections are never touched.",
            WinSettings.RemoveStutters,
            (on) => WinSettings.RemoveStutters = on));
        dictationBody.Children.Add(ToggleRow(
            "Remove repeated words",
            "When a thought restarts (\"that was… that was okay\"), the repeat collapses to one. Deliberate repeats — \"If it works, it works\", \"very very\", \"had had\" — are always kept.",
            WinSettings.RemoveRepeats,
            (on) => WinSettings.RemoveRepeats = on));
        dictationBody.Children.Add(ToggleRow(
            "Mix languages as you speak (beta)",
            "Speak two languages in one dictation — pause briefly when you switch. While this is on, both speech engines stay loaded (uses more memory on 8 GB PCs). Your words come through in every language; deep formatting is strongest in English and Chinese today and grows per language.",
            WinSettings.MixLanguages,
            (on) => WinSettings.MixLanguages = on));

        // Index 0 holds the empty code for "None", lined up with the "None" label in the items
        // below, so every selected index maps to a pack code.
        var packs = new[] { "" }.Concat(CountryPacks.Available.Select(p => p.Code)).ToArray();
        var packPicker = new ComboBox
        {
            ItemsSource = new[] { "None" }.Concat(CountryPacks.Available.Select(p => p.Label)).ToArray(),
            SelectedIndex = Math.Max(0, Array.IndexOf(packs, WinSettings.CountryPack)),
            MinWidth = 200,
        };
        packPicker.SelectionChanged += (_, _) =>
        {
            if (packPicker.SelectedIndex < 0) return;
            WinSettings.CountryPack = packs[packPicker.SelectedIndex];
        };
        var packRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = "Country conventions:",
                    FontSize = 13,
                    FontWeight = FontWeight.Medium,
                    Foreground = B(P.TextPrimary),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                packPicker,
            },
        };
        dictationBody.Children.Add(packRow);
        dictationBody.Children.Add(Caption(
            "Writes local place names, brands and terms the way locals write them — Sukhumvit, PromptPay, Chanote. Your own Dictionary entries always win."));

        // Paragraph breaks on pauses: pause length slider (2–5 s, 0.25 steps,
        // default 3 s) with reset. Hidden entirely while the toggle is off.
        var pauseArea = new StackPanel { Spacing = 6 };
        // Snaps to 0.25-second steps between 2 and 5 seconds, which gives 13 positions (2, 2.25, …
        // 5).
        var slider = new Slider
        {
            Minimum = 2,
            Maximum = 5,
            Value = WinSettings.ParagraphPauseSeconds,
            TickFrequency = 0.25,
            IsSnapToTickEnabled = true,
            Width = 220,
        };
        var sliderValue = new TextBlock
        {
            Text = $"{WinSettings.ParagraphPauseSeconds:0.##}s",
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = B(P.TextPrimary),
            VerticalAlignment = VerticalAlignment.Center,
            Width = 44,
        };
        var resetPause = new Button
        {
            Content = "Reset to default",
            FontSize = 11,
        };
        // PropertyChanged fires for every slider property, so only Value changes are saved and
        // shown.
        slider.PropertyChanged += (_, e) =>
        {
            if (e.Property != Slider.ValueProperty) return;
            WinSettings.ParagraphPauseSeconds = slider.Value;
            sliderValue.Text = $"{WinSettings.ParagraphPauseSeconds:0.##}s";
        };
        // Reset only moves the slider; the Value handler above then saves 3 seconds and updates
        // the label.
        resetPause.Click += (_, _) => slider.Value = 3;
        var sliderRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = "Pause length:",
                    FontSize = 12.5,
                    Foreground = B(P.TextSecondary),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                slider, sliderValue, resetPause,
            },
        };
        pauseArea.Children.Add(sliderRow);
        var pauseColumn = new StackPanel { Spacing = 4 };
        pauseColumn.Children.Add(ToggleRow(
            "Paragraph breaks on pauses",
            "Pause after finishing a sentence and the transcript starts a new paragraph. Instant — no AI involved.",
            WinSettings.PauseParagraphs,
            (on) =>
            {
                WinSettings.PauseParagraphs = on;
                pauseArea.IsVisible = on;
            }));
        // The slider row's starting visibility matches the saved flag.
        pauseArea.IsVisible = WinSettings.PauseParagraphs;
        pauseColumn.Children.Add(pauseArea);
        dictationBody.Children.Add(pauseColumn);
        dictationBody.Children.Add(ToggleRow(
            "Notice my corrections",
            "When you retype a word right after a paste, CylaTix makes a private note of it to improve future versions. Nothing is ever added to your Dictionary automatically, and everything stays on this PC.",
            WinSettings.LearnCorrections,
            (on) => WinSettings.LearnCorrections = on));
        dictationBody.Children.Add(ToggleRow(
            "AI formatting",
            "Formats letters and spoken lists. The on-device model pass arrives in a later Windows update.",
            WinSettings.AiFormatting,
            (on) => WinSettings.AiFormatting = on));
        page.Children.Add(Card(dictationBody));

        // Appearance: named colorways, a dark mode inside them, and an opt-in
        // toggle to follow the system's light and dark mode.
        var appearanceBody = new StackPanel { Spacing = 10 };
        appearanceBody.Children.Add(SectionTitle("Appearance"));

        var colorways = Colorways.All;
        // When the saved colorway is not in Colorways.All, IndexOf gives -1, and the picker opens
        // with nothing selected.
        var colorwayPicker = new ComboBox
        {
            ItemsSource = colorways.Select(Colorways.Label).ToArray(),
            SelectedIndex = Array.IndexOf(colorways, WinSettings.ColorwaySetting),
            MinWidth = 200,
        };
        // Each appearance change saves its setting and then calls Theming.Refresh.
        colorwayPicker.SelectionChanged += (_, _) =>
        {
            if (colorwayPicker.SelectedIndex < 0) return;
            WinSettings.ColorwaySetting = colorways[colorwayPicker.SelectedIndex];
            Theming.Refresh();
        };
        appearanceBody.Children.Add(colorwayPicker);
        appearanceBody.Children.Add(ToggleRow(
            "Dark mode",
            "The darker tinted look for colorways. Default is always dark unless it follows a light system below.",
            WinSettings.ColorwayDarkMode,
            (on) =>
            {
                WinSettings.ColorwayDarkMode = on;
                Theming.Refresh();
            }));
        appearanceBody.Children.Add(ToggleRow(
            "Match the system's light & dark mode",
            "Follows whatever Windows is set to — including any schedule Windows runs. CylaTix never runs its own.",
            WinSettings.MatchSystemAppearance,
            (on) =>
            {
                WinSettings.MatchSystemAppearance = on;
                Theming.Refresh();
            }));
        page.Children.Add(Card(appearanceBody));

        var updateBody = new StackPanel { Spacing = 10 };
        updateBody.Children.Add(SectionTitle("Updates"));
        updateBody.Children.Add(ToggleRow(
            "Update automatically",
            "New versions download, verify and install themselves quietly — like your phone. Turn off to update by hand from cylatix.example.",
            WinSettings.AutoUpdate,
            (on) => WinSettings.AutoUpdate = on));
        var updateStatus = Caption("");
        var checkNow = new Button { Content = "Check for updates now" };
        // The button is disabled for the duration of the check, so clicks cannot overlap. The
        // status shows "Checking…" and then whatever message CheckNowAsync returns.
        checkNow.Click += async (_, _) =>
        {
            checkNow.IsEnabled = false;
            updateStatus.Text = "Checking…";
            updateStatus.Text = await UpdateChecker.CheckNowAsync();
            checkNow.IsEnabled = true;
        };
        updateBody.Children.Add(checkNow);
        updateBody.Children.Add(updateStatus);
        updateBody.Children.Add(Caption(
            "CylaTix also checks automatically once a day. The check sends nothing about you or this PC."));
        page.Children.Add(Card(updateBody));

        // The feedback card sits at the end of Settings, which is where ReportEntry sends the
        // user.
        page.Children.Add(Card(BuildFeedbackCard()));

        page.Children.Add(Caption(
            "CylaTix for Windows " + DictationController.Version + " — " +
            "everything you dictate is processed on this PC and never uploaded."));

        return Page(page);
    }

    /// <summary>Error reports, general enquiries and feature ideas, reachable
    /// without signing in.</summary>
    private Control BuildFeedbackCard()
    {
        // Builds the feedback form over the static FeedbackDraft. Type, text and attachment live
        // in the draft, so they outlive rebuilds and the trip from a History row.
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(SectionTitle("Report a problem or send feedback"));

        // Report types run parallel to the picker's labels. A draft type not in this array leaves
        // the picker with no selection.
        string[] types = { "error", "enquiry", "feature" };
        var typePicker = new ComboBox
        {
            ItemsSource = new[] { "A dictation came out wrong (error)", "A question (enquiry)", "A feature idea" },
            SelectedIndex = Array.IndexOf(types, FeedbackDraft.Type),
            MinWidth = 260,
        };
        typePicker.SelectionChanged += (_, _) =>
        {
            if (typePicker.SelectedIndex >= 0)
            {
                FeedbackDraft.Type = types[typePicker.SelectedIndex];
            }
        };
        stack.Children.Add(typePicker);

        var description = new TextBox
        {
            Text = FeedbackDraft.Description,
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MinHeight = 96,
            Watermark = "Describe the problem — dictate it if you can",
        };
        // Every edit is mirrored into the draft, so leaving Settings and coming back keeps the
        // text.
        description.TextChanged += (_, _) => FeedbackDraft.Description = description.Text ?? "";
        stack.Children.Add(description);

        // Attachment chip — set up by the Report action on a History row.
        if (FeedbackDraft.AttachedEntry != null)
        {
            var chipRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            chipRow.Children.Add(new TextBlock
            {
                Text = "〰 Attached: the reported dictation's audio and text",
                FontSize = 11.5, FontWeight = FontWeight.Medium, Foreground = B(P.Accent),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var remove = new Button { Content = "✕", FontSize = 11, Padding = new Thickness(6, 2) };
            remove.Background = Brushes.Transparent;
            remove.BorderThickness = new Thickness(0);
            remove.Foreground = B(P.Accent);
            // Dropping the attachment clears it from the draft and rebuilds, which removes the
            // chip and switches the note to its non-attachment wording.
            remove.Click += (_, _) =>
            {
                FeedbackDraft.AttachedEntry = null;
                Rebuild();
            };
            chipRow.Children.Add(remove);
            var chip = new Border
            {
                Background = B(P.Accent.WithOpacity(0.12)),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 5),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = chipRow,
            };
            stack.Children.Add(chip);
        }

        // The note tells what the report includes.
        stack.Children.Add(Caption(FeedbackDraft.AttachedEntry != null
            ? "Add any other notes below what CylaTix wrote. Sending includes this dictation's audio and text, plus the app's recent activity log — nothing else."
            : FeedbackDraft.Type == "error"
                ? "Error reports include the app's recent activity log. A dictation's audio is attached only when you press \"Report a problem\" on it in History."
                : "Includes the app's recent activity log — no audio."));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var send = new Button { Content = "Send report" };
        var status = Caption("");
        status.VerticalAlignment = VerticalAlignment.Center;
        // Sending needs at least 10 characters after trimming. The draft's type and attachment are
        // read once here on the UI thread, and the network work runs in the background.
        send.Click += (_, _) =>
        {
            string text = (FeedbackDraft.Description ?? "").Trim();
            if (_feedbackSending || text.Length < 10)
            {
                status.Text = "Say a little more about what happened first.";
                return;
            }
            // The button is disabled and relabelled, and the flag is set, before any work starts;
            // the UI-thread callback below restores all three.
            _feedbackSending = true;
            send.Content = "Sending…";
            send.IsEnabled = false;
            status.Text = "";
            string type = FeedbackDraft.Type;
            var attached = FeedbackDraft.AttachedEntry;
            // Mark before the network call rather than on success.
            if (attached != null)
            {
                // The entry is recorded as reported and the store saved before submission, so the
                // tag shows whatever the network result turns out to be.
                ReportedItemsStore.Shared.Mark(attached.Id);
                ReportedItemsStore.Save();
            }
            // Only error reports with an attached entry carry its diagnostic
            // audio clips plus an "entry" block with its transcript and raw
            // engine text.
            var historySample = new List<Dictionary<string, string>>();
            var audio = new List<(byte[] data, string label)>();
            // Audio and the entry block go only with an error-type report that has an attachment;
            // for any other type the two lists stay empty.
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
                        if (File.Exists(path))
                        {
                            // Each clip's label is "reported dictation: " plus at most the first
                            // 50 characters of the transcript. A 30-character transcript is used
                            // in full.
                            audio.Add((File.ReadAllBytes(path),
                                "reported dictation: " + attached.Text.Substring(
                                    0, Math.Min(50, attached.Text.Length))));
                        }
                    }
                    catch
                    {
                        // best effort — a single unreadable clip doesn't fail the report
                    }
                }
                // Reaching here with no audio means every clip file was missing or unreadable, and
                // the report then carries only the texts.
                if (audio.Count == 0)
                {
                    DiagLog.Log("feedback: the reported dictation's clip was already " +
                                "overwritten — sending its texts without audio");
                }
            }

            // The locale is read on the UI thread before the background task starts.
            string locale = Languages.Normalize(WinSettings.LocaleID);
            _ = Task.Run(async () =>
            {
                bool ok = await FeedbackClient.SubmitAsync(
                    text, attached?.Text ?? "", locale, DictationController.Version, type, audio, historySample);
                // In tester mode, a sent report also uploads the diagnostic bundle.
                if (ok && TesterMode.Active)
                {
                    DiagLog.Log("tester mode: feedback report sent — uploading the diagnostic bundle (as consented)");
                    await TesterMode.UploadBundleNowAsync();
                }
                // The result is posted back to the UI thread because these controls may only be
                // touched there. The sending flag is cleared on success and on failure alike.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    _feedbackSending = false;
                    send.Content = "Send report";
                    send.IsEnabled = true;
                    status.Text = ok ? "Report sent — thank you!" : "Couldn't send — are you online?";
                    if (ok)
                    {
                        // On success the draft is emptied and the attachment dropped. On failure
                        // the draft is kept, so the user can retry without retyping.
                        FeedbackDraft.Description = "";
                        FeedbackDraft.AttachedEntry = null;
                        // The rebuild empties the box from the draft and drops the attachment
                        // chip, as its ✕ does.
                        Rebuild();
                    }
                });
            });
        };
        row.Children.Add(send);
        row.Children.Add(status);
        stack.Children.Add(row);
        return stack;
    }

    // ---- Account ----

    private Control BuildAccountPage()
    {
        // Builds the account page. The signed-in branch shows the email, a device list loaded in
        // the background and sign-out. The signed-out branch runs a two-step email code sign-in
        // whose progress is kept in AccountFlow.
        var page = new StackPanel { Spacing = 16 };

        // Title with an accent gull.
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.Children.Add(new TextBlock
        {
            Text = "My",
            FontSize = 24, FontWeight = FontWeight.Bold, Foreground = B(P.TextPrimary),
        });
        heading.Children.Add(new TextBlock
        {
            Text = "〰", // gull — the CylaTix brand mark
            FontSize = 24, FontWeight = FontWeight.Bold, Foreground = B(P.Accent),
        });
        heading.Children.Add(new TextBlock
        {
            Text = "CylaTix account",
            FontSize = 24, FontWeight = FontWeight.Bold, Foreground = B(P.TextPrimary),
        });
        page.Children.Add(heading);

        // Read once per build. Sign-in and sign-out both rebuild the page, so the branch is chosen
        // again after each.
        string? signedIn = AccountClient.SignedInEmail;
        if (signedIn != null)
        {
            // ---- Signed in ----
            var who = new StackPanel { Spacing = 2 };
            who.Children.Add(new TextBlock
            {
                Text = signedIn,
                FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = B(P.TextPrimary),
            });
            who.Children.Add(Caption("Free account"));
            page.Children.Add(who);

            var devices = new StackPanel { Spacing = 8 };
            devices.Children.Add(SectionTitle("Devices you're signed in on"));
            var deviceList = new StackPanel { Spacing = 6 };
            deviceList.Children.Add(Caption("Loading…"));
            devices.Children.Add(deviceList);
            page.Children.Add(Card(devices));

            // The device list shows "Loading…" until the background fetch returns. An empty result
            // is treated as a failure and replaces the list with a connection hint.
            _ = Task.Run(async () =>
            {
                var myDevices = await AccountClient.FetchMyDevicesAsync();
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    deviceList.Children.Clear();
                    if (myDevices.Count == 0)
                    {
                        deviceList.Children.Add(Caption("Couldn't load the device list — check your connection."));
                        return;
                    }
                    foreach (var device in myDevices)
                    {
                        var row = new DockPanel { Margin = new Thickness(0, 2) };
                        // Other devices get a sign-out button docked to the right;
                        // the device info fills the rest of the row.
                        if (!device.IsThisDevice)
                        {
                            // Only other devices get a sign-out button. Clicking it disables it
                            // and shows progress, then the window rebuilds after the call, which
                            // fetches the list again.
                            var signOutDevice = new Button { Content = "Sign out", FontSize = 11 };
                            signOutDevice.Click += (_, _) =>
                            {
                                signOutDevice.IsEnabled = false;
                                signOutDevice.Content = "Signing out…";
                                _ = Task.Run(async () =>
                                {
                                    await AccountClient.UnclaimOtherDeviceAsync(device.Id);
                                    Avalonia.Threading.Dispatcher.UIThread.Post(Rebuild);
                                });
                            };
                            DockPanel.SetDock(signOutDevice, Dock.Right);
                            row.Children.Add(signOutDevice);
                        }
                        var info = new StackPanel { Spacing = 1 };
                        info.Children.Add(new TextBlock
                        {
                            Text = device.Model.Length > 0 ? device.Model : "Unknown device",
                            FontSize = 12.5, FontWeight = FontWeight.Medium, Foreground = B(P.TextPrimary),
                        });
                        // Shows at most the first 10 characters of the last-seen text; shorter
                        // values are shown whole.
                        string seen = device.LastSeen.Length >= 10
                            ? device.LastSeen.Substring(0, 10)
                            : device.LastSeen;
                        info.Children.Add(Caption(device.IsThisDevice
                            ? "This PC · v" + device.AppVersion
                            : "v" + device.AppVersion + " · last seen " + seen));
                        row.Children.Add(info);
                        deviceList.Children.Add(row);
                    }
                });
            });

            // Sign-out runs off the UI thread. The button stays disabled until
            // SignOutInBackgroundAsync rebuilds the page.
            var signOutButton = new Button { Content = "Sign out of this PC" };
            signOutButton.Click += (_, _) =>
            {
                signOutButton.IsEnabled = false;
                signOutButton.Content = "Signing out…";
                _ = Task.Run(SignOutInBackgroundAsync);
            };
            page.Children.Add(signOutButton);
            page.Children.Add(Caption(
                "Signing out unlinks this PC from your account. Your History, Dictionary and settings " +
                "stay on this PC."));
        }
        else
        {
            // ---- Signed out: email + emailed-code sign-in ----
            page.Children.Add(Caption(
                "Sign in with your email — we send a code, you type it in. No passwords."));

            // The email box is pre-filled from AccountFlow, and every edit is written back, so a
            // rebuild mid-sign-in keeps the address.
            var emailBox = new TextBox
            {
                Watermark = "Email address",
                Text = AccountFlow.Email,
                MaxWidth = 320,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            emailBox.TextChanged += (_, _) => AccountFlow.Email = emailBox.Text ?? "";

            // The code box and Sign in button stay hidden until a code has been sent.
            // AccountFlow.CodeSent restores that state after a rebuild.
            var sendCode = new Button { Content = AccountFlow.CodeSent ? "Resend code" : "Send code" };
            var codeBox = new TextBox
            {
                Watermark = "Code from your email",
                MaxWidth = 200,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsVisible = AccountFlow.CodeSent,
            };
            var signIn = new Button { Content = "Sign in", IsVisible = AccountFlow.CodeSent };
            var status = Caption(AccountFlow.Status ?? "");

            // An address without '@' is ignored. Otherwise the request runs in the background, and
            // any problem text from RequestCodeAsync is shown and kept in AccountFlow.Status.
            sendCode.Click += (_, _) =>
            {
                string address = (emailBox.Text ?? "").Trim();
                if (!address.Contains('@')) return;
                sendCode.IsEnabled = false;
                status.Text = "Sending the code…";
                _ = Task.Run(async () =>
                {
                    string? problem = await AccountClient.RequestCodeAsync(address);
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        sendCode.IsEnabled = true;
                        if (problem != null)
                        {
                            status.Text = problem;
                            AccountFlow.Status = problem;
                            return;
                        }
                        // On success the flow records that a code was sent, reveals the code box
                        // and Sign in button, and moves focus to the code box.
                        AccountFlow.CodeSent = true;
                        AccountFlow.Status = "Code sent — check your email (the code is in the subject line).";
                        status.Text = AccountFlow.Status;
                        sendCode.Content = "Resend code";
                        codeBox.IsVisible = true;
                        signIn.IsVisible = true;
                        codeBox.Focus();
                    });
                });
            };

            signIn.Click += (_, _) =>
            {
                string address = (emailBox.Text ?? "").Trim();
                string code = (codeBox.Text ?? "").Trim();
                // Codes shorter than 6 characters after trimming are ignored without a message.
                if (code.Length < 6) return;
                signIn.IsEnabled = false;
                status.Text = "Checking the code…";
                _ = Task.Run(async () =>
                {
                    string? problem = await AccountClient.VerifyAsync(address, code);
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        signIn.IsEnabled = true;
                        if (problem != null)
                        {
                            status.Text = problem;
                            AccountFlow.Status = problem;
                            return;
                        }
                        // On success the flow state is cleared, the host is told so it can reset
                        // its account menu, and a rebuild shows the signed-in page.
                        AccountFlow.Reset();
                        AccountChanged?.Invoke();
                        Rebuild();
                    });
                });
            };

            page.Children.Add(emailBox);
            page.Children.Add(sendCode);
            page.Children.Add(codeBox);
            page.Children.Add(signIn);
            page.Children.Add(status);
        }

        return Page(page);
    }

    /// <summary>
    /// Signs out, then returns to the UI thread to raise AccountChanged and rebuild the window into
    /// the signed-out account page.
    /// </summary>
    private async Task SignOutInBackgroundAsync()
    {
        await AccountClient.SignOutAsync();
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            AccountChanged?.Invoke();
            Rebuild();
        });
    }
}
