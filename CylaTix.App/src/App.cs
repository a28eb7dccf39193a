using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using CylaTix.Core;

namespace CylaTix.App;

/// <summary>
/// The Windows app shell: a menu-bar-less tray utility whose whole life is the pill +
/// the dictation pipeline. Tray icon, Language menu, account and Quit; first-run sequencing
/// hooks the Parakeet download (WinSettings.HasOnboarded + the markers on disk).
/// </summary>
public sealed class App : Avalonia.Application
{
    private readonly List<(string Code, NativeMenuItem Item)> _countryItems = new();
    private DictationController? _controller;
    private PillWindow? _pill;
    private HubWindow? _hub;
    private bool _pipelineStarted;
    private NativeMenuItem? _englishItem;
    private NativeMenuItem? _chineseItem;
    private NativeMenuItem? _accountItem;

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());

        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            DiagLog.Log($"launch: CylaTix for Windows {DictationController.Version}");

            _pill = new PillWindow();
            _pill.Show();
            _pill.PositionBottomCenter();
            _pill.SetState(PillState.Idle);

            _controller = new DictationController(_pill);
            Theming.Refresh();
            Theming.StartSystemWatch();
            // A theme change while running repaints the pill. Refresh runs first so the pill
            // starts with the current theme.
            Theming.Changed += () => _pill?.Repaint();

            SetUpTray(desktop);

            // Pick up a recent sign-in from the browser handoff: quietly refresh this device's
            // entitlement snapshot so the cap UI needs no network on the next utterance.
            _ = System.Threading.Tasks.Task.Run(AccountClient.RefreshIfNeededAsync);

            // First-run sequencing: onboarding first, then the pipeline starts and the
            // Parakeet download begins. Returning users go straight to the pipeline; a model
            // still missing is fetched via its marker check.
            bool firstRun = !WinSettings.HasOnboarded && !WinSettings.FileExists;
            // A settings file without the onboarded flag means an earlier run already wrote
            // settings, so onboarding is skipped and the flag is set here. That makes
            // StartPipelineIfReady treat this user as returning and fetch a missing model.
            if (!firstRun && !WinSettings.HasOnboarded)
            {
                // Existing settings file: skip onboarding quietly.
                WinSettings.HasOnboarded = true;
            }

            if (firstRun)
            {
                var onboarding = new OnboardingWindow(
                    // The locale picked in onboarding becomes the controller's before it starts.
                    ensurePipelineStarted: () => { _controller?.ActivateLocale(WinSettings.LocaleID); StartPipelineIfReady(); },
                    completed: () =>
                    {
                        StartPipelineIfReady();
                        // A sign-in made during onboarding shows in the tray's account item too.
                        if (_accountItem != null) _accountItem.Header = AccountMenuLabel();
                        _pill?.Notice($"Ready — hold {HotkeyOptions.DisplayName(WinSettings.Hotkey)} and speak", 5);
                    });
                onboarding.Show();
                onboarding.Activate();
            }
            else
            {
                StartPipelineIfReady();
            }

            // The controller is disposed on app exit. Quit's Shutdown leads here too.
            desktop.Exit += (_, _) => _controller?.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void StartPipelineIfReady()
    {
        // Runs more than once: both onboarding callbacks call it, and the launch path calls it
        // too. _pipelineStarted keeps the controller from starting twice.
        if (_controller == null || _pipelineStarted) return;
        // If the model is missing and onboarding isn't done, nothing happens here. Onboarding
        // calls back later, and the download is passed firstRun: true so that FinishOnUi starts
        // the pipeline.
        if (ParakeetEngine.SpecFor(_controller.Language).IsPresent)
        {
            _pipelineStarted = true;
            _controller.Start();
        }
        else if (WinSettings.HasOnboarded)
        {
            // Returning user whose model isn't on disk: fetch it, then land the stored locale
            // (a locale sharing the English engine must not fall back to en-US).
            DownloadThenActivate(_controller.Language, firstRun: true, localeId: WinSettings.LocaleID);
        }
    }

    /// <summary>The hub's language switch (Languages page): matches the tray menu's behaviour —
    /// a downloaded model activates live, otherwise the same download flow as the tray switch.</summary>
    public void SwitchLocaleFromHub(string localeId)
    {
        if (_controller == null) return;
        // Every locale maps onto one of the two legacy engines: SenseVoice locales become Chinese
        // and all others English. Model presence and the tray radio checks follow that engine, not
        // the locale itself.
        var legacy = Languages.UsesSenseVoice(localeId) ? DictationLanguage.Chinese : DictationLanguage.English;
        if (_englishItem != null) _englishItem.IsChecked = legacy == DictationLanguage.English;
        if (_chineseItem != null) _chineseItem.IsChecked = legacy == DictationLanguage.Chinese;

        // The check is on the engine's model, so two locales that share an engine need only one
        // download.
        if (ParakeetEngine.SpecFor(legacy).IsPresent)
        {
            _controller.ActivateLocale(localeId);
            _pill?.Notice($"{Languages.DisplayName(localeId)} active", 2.5);
        }
        else
        {
            DownloadThenActivate(legacy, firstRun: false, localeId: localeId);
        }
    }

    private void OpenHub()
    {
        if (_controller == null) return;
        if (_hub == null)
        {
            _hub = new HubWindow(_controller, SwitchLocaleFromHub);
        }

        // Removing the handler before adding it keeps repeated opens of the same hub from stacking
        // duplicate account handlers.
        _hub.AccountChanged -= OnAccountChanged;
        _hub.AccountChanged += OnAccountChanged;
        _hub.Open();
    }

    // ── Tray (menu-bar-less utility: the icon IS the app) ─────────────────

    private void SetUpTray(IClassicDesktopStyleApplicationLifetime desktop)
    {
        WindowIcon? icon = null;
        try
        {
            using var stream = typeof(App).Assembly.GetManifestResourceStream("CylaTix.App.Assets.tray.ico");
            // A missing resource leaves icon null, and the tray is created without art.
            if (stream != null) icon = new WindowIcon(stream);
        }
        catch
        {
            // Unreadable tray art; the tray still works without an icon.
        }

        _englishItem = new NativeMenuItem("Language: English")
        {
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = _controller?.Language == DictationLanguage.English,
        };
        _chineseItem = new NativeMenuItem("语言：中文（简体）/ Chinese")
        {
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = _controller?.Language == DictationLanguage.Chinese,
        };
        _englishItem.Click += (_, _) => SwitchLanguage(DictationLanguage.English);
        _chineseItem.Click += (_, _) => SwitchLanguage(DictationLanguage.Chinese);

        // Country conventions submenu: the available packs + "None". Checks keep themselves
        // in sync via SwitchCountry.
        var countryMenu = new NativeMenu();
        string currentPack = WinSettings.CountryPack;
        var noneItem = new NativeMenuItem("None")
        {
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = currentPack.Length == 0,
        };
        noneItem.Click += (_, _) => SwitchCountry("");
        countryMenu.Items.Add(noneItem);
        // The empty code stands for "None" and matches both SwitchCountry("") and an empty
        // CountryPack setting. That keeps the radio sync loop uniform.
        _countryItems.Add(("", noneItem));
        foreach (var (code, englishName) in CountryPacks.Available)
        {
            var item = new NativeMenuItem(englishName)
            {
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = currentPack == code,
            };
            // Each click handler gets its own copy of the pack code to capture.
            string packCode = code;
            item.Click += (_, _) => SwitchCountry(packCode);
            countryMenu.Items.Add(item);
            _countryItems.Add((code, item));
        }
        var countryItem = new NativeMenuItem("Country conventions") { Menu = countryMenu };

        // Tester mode: a status line, not a setting — shown only while tester mode is active.
        var testerItem = new NativeMenuItem("Tester mode — data may be retrieved for diagnosis")
        {
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = true,
            IsEnabled = false,
        };
        var testerSeparator = new NativeMenuItemSeparator();

        // Auto-update toggle.
        var autoUpdateItem = new NativeMenuItem("Update automatically")
        {
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = WinSettings.AutoUpdate,
        };
        autoUpdateItem.Click += (_, _) =>
        {
            // The toggle flips the stored setting and then mirrors the menu check from it, so the
            // check always shows what was saved.
            WinSettings.AutoUpdate = !WinSettings.AutoUpdate;
            autoUpdateItem.IsChecked = WinSettings.AutoUpdate;
        };

        _accountItem = new NativeMenuItem(AccountMenuLabel());
        _accountItem.Click += (_, _) => AccountClicked();

        var hubItem = new NativeMenuItem("Open CylaTix");
        hubItem.Click += (_, _) => OpenHub();

        // The app's version, named like a build, as a header line.
        var versionItem = new NativeMenuItem($"CylaTix {DictationController.Version}") { IsEnabled = false };

        var quitItem = new NativeMenuItem("Quit CylaTix");
        quitItem.Click += (_, _) => { _hub?.CloseForExit(); desktop.Shutdown(); };

        var tray = new TrayIcon
        {
            ToolTipText = $"CylaTix {DictationController.Version} — hold {HotkeyOptions.DisplayName(WinSettings.Hotkey)} to dictate",
            Icon = icon,
            Menu = new NativeMenu
            {
                Items =
                {
                    versionItem,
                    hubItem,
                    new NativeMenuItemSeparator(),
                    _englishItem,
                    _chineseItem,
                    countryItem,
                    new NativeMenuItemSeparator(),
                    autoUpdateItem,
                    _accountItem,
                    new NativeMenuItemSeparator(),
                    quitItem,
                },
            },
        };
        // The country checks, the auto-update check and the tester line follow the stored
        // settings, whichever window or check-in changes them.
        void FollowSettings()
        {
            // Each setting read parses settings.json again: read each once.
            string pack = WinSettings.CountryPack;
            bool tester = WinSettings.TesterActive;
            foreach (var (packCode, item) in _countryItems) item.IsChecked = packCode == pack;
            autoUpdateItem.IsChecked = WinSettings.AutoUpdate;
            bool shown = tray.Menu.Items.Contains(testerItem);
            if (tester && !shown)
            {
                // At the top, above its own separator: tester mode reads as part of the
                // build-identification group.
                tray.Menu.Items.Insert(0, testerSeparator);
                tray.Menu.Items.Insert(0, testerItem);
            }
            else if (!tester && shown)
            {
                tray.Menu.Items.Remove(testerItem);
                tray.Menu.Items.Remove(testerSeparator);
            }
        }
        FollowSettings();
        WinSettings.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(FollowSettings);
        TrayIcon.SetIcons(this, [tray]);
    }

    private void SwitchCountry(string code)
    {
        WinSettings.CountryPack = code;
        foreach (var (packCode, item) in _countryItems)
        {
            item.IsChecked = packCode == code;
        }

        // First throws if the code isn't in CountryPacks.Available. Callers pass only "" or a code
        // taken from that list.
        _pill?.Notice(code.Length == 0
            ? "Country conventions off"
            : "Country conventions: " + CountryPacks.Available.First(p => p.Code == code).Label, 2.5);
    }

    // ── Account ──

    private static string AccountMenuLabel()
    {
        string? email = AccountClient.SignedInEmail;
        return email == null ? "Sign in…" : $"My account ({email})…";
    }

    /// <summary>The account item: the hub on its Account page (which owns sign-in and
    /// sign-out). Does nothing before the controller exists.</summary>
    private void AccountClicked()
    {
        if (_controller == null) return;
        if (_hub == null)
        {
            _hub = new HubWindow(_controller, SwitchLocaleFromHub);
        }

        // Removing the handler first here too means a hub opened from either menu item ends up
        // with exactly one OnAccountChanged subscription.
        _hub.AccountChanged -= OnAccountChanged;
        _hub.AccountChanged += OnAccountChanged;
        _hub.OpenAccount();
    }

    private void OnAccountChanged()
    {
        // The menu label is rebuilt from the current sign-in state, so it reads "Sign in…" once
        // signed out.
        if (_accountItem != null) _accountItem.Header = AccountMenuLabel();
        if (_pill == null) return;
        string? email = AccountClient.SignedInEmail;
        _pill.Notice(email != null ? $"Signed in as {email}" : "Signed out", 3);
    }

    private void SwitchLanguage(DictationLanguage language)
    {
        if (_controller == null) return;
        if (_englishItem != null) _englishItem.IsChecked = language == DictationLanguage.English;
        if (_chineseItem != null) _chineseItem.IsChecked = language == DictationLanguage.Chinese;

        if (ParakeetEngine.SpecFor(language).IsPresent)
        {
            _controller.ActivateLanguage(language);
            _pill?.Notice(language == DictationLanguage.Chinese ? "中文已启用 — Chinese active" : "English active", 2.5);
        }
        else
        {
            DownloadThenActivate(language, firstRun: false);
        }
    }

    /// <summary>Shows a download window for the language's model and flips the pipeline to the
    /// language only once it's on disk.</summary>
    private void DownloadThenActivate(DictationLanguage language, bool firstRun, string? localeId = null)
    {
        var spec = ParakeetEngine.SpecFor(language);

        var status = new TextBlock { Text = "Preparing the download…", Margin = new Thickness(24, 24, 24, 8), FontSize = 14, TextWrapping = TextWrapping.Wrap };
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 8, Margin = new Thickness(24, 0, 24, 12) };
        var retry = new Button
        {
            Content = "Try again",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(24, 0, 24, 16),
            IsVisible = false,
        };

        var window = new Window
        {
            Title = firstRun ? "CylaTix — first-run setup" : "CylaTix — adding a language",
            Width = 460,
            Height = 200,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = $"CylaTix needs its on-device {spec.DisplayName} (one time).\n" +
                               "Everything you dictate stays on this computer.",
                        Margin = new Thickness(24, 20, 24, 4),
                        TextWrapping = TextWrapping.Wrap,
                    },
                    status,
                    bar,
                    retry,
                },
            },
        };
        // Escape closes the window but doesn't stop the download task. When the task finishes,
        // FinishOnUi still runs and activates the language, and FailedOnUi still sets the pill
        // notice.
        window.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) window.Close(); };
        window.Show();

        // progress.Report may come from any thread, so the UI is touched only on the dispatcher.
        void SetUi(double fraction, string text) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            bar.Value = fraction;
            status.Text = text;
        });
        var progress = new System.Progress<(double Fraction, string Status)>(update => SetUi(update.Fraction, update.Status));

        // Retry reuses the same window, bar and progress reporter. Each click starts a new
        // background task, and the status resets to the preparing text.
        retry.Click += (_, _) => Start();
        Start();

        void Start()
        {
            retry.IsVisible = false;
            status.Text = "Preparing the download…";

            void FinishOnUi()
            {
                window.Close();
                // The launch path starts the pipeline here, and so does a language switch by a user
                // who has onboarded when the launch download failed and nothing started it; during
                // onboarding, onboarding starts it.
                if ((firstRun || WinSettings.HasOnboarded) && !_pipelineStarted)
                {
                    _pipelineStarted = true;
                    _controller?.Start();
                }

                // Hub language switch and launch path land their locale; the tray switch
                // activates the language.
                if (localeId != null)
                {
                    _controller?.ActivateLocale(localeId);
                }
                else
                {
                    _controller?.ActivateLanguage(language);
                }

                // The hotkey name is read when the download finishes, so a hotkey changed during
                // the download shows correctly.
                string hotkeyName = HotkeyOptions.DisplayName(WinSettings.Hotkey);
                _pill?.Notice(language == DictationLanguage.Chinese
                    ? "中文已就绪 — hold " + hotkeyName + " and speak"
                    : "Ready — hold " + hotkeyName + " and speak", 4);
            }

            void FailedOnUi()
            {
                // The text promises that a retry resumes from where the download stopped. It
                // relies on ModelDownloader keeping partial progress between calls.
                status.Text = "The download couldn't finish — your progress is saved, so trying again continues where it stopped.";
                retry.IsVisible = true;
                _pill?.Notice("Model download couldn't finish — open the download window to try again", 6);
            }

            // The download runs off the UI thread so the window stays responsive. Every exception
            // is caught inside the task, so the discarded task never faults unobserved.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await ModelDownloader.DownloadAsync(spec, progress);
                    // Completion and failure both go back through the dispatcher, because they
                    // touch windows and controls.
                    Avalonia.Threading.Dispatcher.UIThread.Post(FinishOnUi);
                }
                catch (System.Exception ex)
                {
                    DiagLog.Log("model: download FAILED after all sources and retries — " + ex.Message);
                    Avalonia.Threading.Dispatcher.UIThread.Post(FailedOnUi);
                }
            });
        }
    }
}
