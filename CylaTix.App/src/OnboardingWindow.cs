/*
 * Runs the first-run setup as a seven-page wizard, where the integer _step picks the page and
 * Rebuild throws away and rebuilds all window content on every move. Advance and Back change _step
 * and rebuild; Advance also skips the account page when it isn't needed. Sign-in requests and the
 * model download run on background tasks, and their results are posted back to the UI thread. The
 * download flags and the _show* delegates connect a running download to whichever engine page was
 * built most recently. The microphone capture is stopped by Back, Continue and window close, and
 * finishing the last page records onboarding and calls the completion callback.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CylaTix.Core;

namespace CylaTix.App;

/// <summary>
/// First-run flow: welcome → account → language → engine download → microphone check →
/// first dictation test → done.
/// </summary>
public sealed class OnboardingWindow : Window
{
    /// <summary>
    /// Page index from 0 to LastStep; Rebuild's switch maps 0–5 to their pages and any other value
    /// to the done page.
    /// </summary>
    private int _step;
    private readonly Action _ensurePipelineStarted;
    private readonly Action _completed;

    /// <summary>
    /// Set when a download call begins, so rebuilding the engine page while it runs doesn't start a
    /// second one; a language change or a failed download clears it.
    /// </summary>
    private bool _downloadStarted;
    /// <summary>
    /// Read when the engine page is built, to decide whether its Continue button starts enabled.
    /// </summary>
    private bool _downloadDone;
    /// <summary>
    /// The engine page built last, which a running download reports to: Back/Continue replace
    /// the page that started it.
    /// </summary>
    private Action<double, string> _showProgress = (_, _) => { };
    /// <summary>
    /// No-ops until the first engine page that needs a download replaces them with its own local
    /// functions.
    /// </summary>
    private Action _showDone = () => { }, _showRetry = () => { };
    /// <summary>
    /// Nothing in this class resets this flag, so after one successful check, returning to the mic
    /// page enables Continue at once.
    /// </summary>
    private bool _micHeard;
    /// <summary>
    /// Live capture for the mic page only; StopMicCheck releases it and nulls the field.
    /// </summary>
    private AudioCapture? _micCheck;
    /// <summary>
    /// Keeps the code box, Sign in button and "Resend" label visible when the account page is
    /// rebuilt.
    /// </summary>
    private bool _codeSent;

    /// <summary>
    /// Index of the done page; the indicator draws LastStep + 1 dots.
    /// </summary>
    private const int LastStep = 6;
    /// <summary>
    /// Chosen locale, kept across rebuilds and written to WinSettings.LocaleID only when the test
    /// page is built.
    /// </summary>
    private string _localeId = "en-US";
    /// <summary>
    /// Kept so the email field is refilled after a rebuild.
    /// </summary>
    private string _accountEmail = "";

    public OnboardingWindow(Action ensurePipelineStarted, Action completed)
    {
        _ensurePipelineStarted = ensurePipelineStarted;
        _completed = completed;
        Title = "Welcome to CylaTix";
        Width = 560;
        Height = 520;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.Parse("#141416"));
        Rebuild();
        // Releases the microphone if the window is closed while the mic page is open.
        Closing += (_, _) => StopMicCheck();
    }

    private void Rebuild()
    {
        var root = new StackPanel { Margin = new Thickness(32, 24), Spacing = 14 };

        // Step indicator dots.
        var dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Dots up to the current page are pink and the current one is wide: with _step 2, dots 0–2
        // are pink, dot 2 is 18 wide, and dots 3–6 are grey at 7.
        for (var i = 0; i <= LastStep; i++)
            dots.Children.Add(new Border
            {
                Width = i == _step ? 18 : 7,
                Height = 7,
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(i <= _step ? Color.Parse("#F5C2C2") : Color.Parse("#3A3A3E"))
            });
        root.Children.Add(dots);

        root.Children.Add(_step switch
        {
            0 => WelcomeStep(),
            1 => AccountStep(),
            2 => LanguageStep(),
            3 => EngineStep(),
            4 => MicStep(),
            5 => TestStep(),
            _ => DoneStep()
        });

        // The pages can be taller than the window on a small screen or at
        // large UI scaling — without a scroller the last lines (the Back /
        // Continue buttons included) simply fall off the bottom on Windows.
        Content = new ScrollViewer { Content = root };
    }

    // MARK: - Chrome

    private static TextBlock Heading(string text)
        => new() { Text = text, FontSize = 22, FontWeight = FontWeight.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };

    private static TextBlock Body(string text)
        => new() { Text = text, FontSize = 13, Foreground = new SolidColorBrush(Color.Parse("#B8B8BE")), TextWrapping = TextWrapping.Wrap };

    private Control Nav(bool canContinue, string continueLabel = "Continue", bool showBack = true)
    {
        // The forward button is docked right and added first, so the Back button or placeholder
        // added after it becomes the DockPanel's filling last child.
        var row = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        var forward = new Button { Content = continueLabel, IsEnabled = canContinue, FontWeight = FontWeight.SemiBold, Padding = new Thickness(18, 8) };
        forward.Click += (_, _) => Advance();
        DockPanel.SetDock(forward, Dock.Right);
        row.Children.Add(forward);
        // Back never appears on page 0, so _step can't go below zero.
        if (showBack && _step > 0)
        {
            var back = new Button { Content = "Back", Padding = new Thickness(14, 8) };
            back.Click += (_, _) =>
            {
                StopMicCheck();
                // Back steps down by one without the skip that Advance applies, so from the
                // language page it returns to the account page.
                _step--;
                Rebuild();
            };
            row.Children.Add(back);
        }
        else row.Children.Add(new Border());
        return row;
    }

    private void Advance()
    {
        StopMicCheck();
        // On the done page Continue finishes instead of moving on: it records onboarding, runs the
        // callback and closes the window.
        if (_step >= LastStep) { WinSettings.HasOnboarded = true; _completed(); Close(); return; }
        _step++;
        // && binds tighter than ||, so this reads (page 1 and signed in) or (page 1 and
        // registration not required); either case moves 0 → 2.
        if (_step == 1 && AccountClient.SignedInEmail != null || _step == 1 && !DictationController.RegistrationRequired)
            _step = 2; // already signed in (or nothing to sign in) — straight on to language.
        Rebuild();
    }

    // MARK: - Steps

    private Control WelcomeStep()
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Heading("Welcome to CylaTix"));
        panel.Children.Add(Body(
            "Hold a key, speak, release — polished text appears wherever your cursor is, in any app.\n\nEverything runs on this PC. Nothing you say ever leaves it."));
        panel.Children.Add(Body(
            "This quick setup takes about two minutes: sign in, pick your language, let the speech engine set itself up, and try your first dictation."));
        panel.Children.Add(Nav(true, "Let's go", showBack: false));
        return panel;
    }

    private Control AccountStep()
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Heading("Create your free account"));
        panel.Children.Add(Body("Type your email and we'll send a sign-in code — no password to remember. The code is in the email's subject line."));
        var email = new TextBox { Watermark = "Email address", Text = _accountEmail, FontSize = 14 };
        // The labels and visibility come from _codeSent, so a rebuilt page shows the state that
        // was reached before.
        var send = new Button { Content = _codeSent ? "Resend code" : "Send code" };
        var code = new TextBox { Watermark = "Code from your email", FontSize = 14, IsVisible = _codeSent };
        var verify = new Button { Content = "Sign in", IsVisible = _codeSent };
        var status = Body("");
        send.Click += (_, _) =>
        {
            _accountEmail = email.Text?.Trim() ?? "";
            // The only check before sending is that the text contains an '@'.
            if (!_accountEmail.Contains('@')) { status.Text = "That doesn't look like an email address yet."; return; }
            status.Text = "Sending the code…";
            // The request runs off the UI thread; a null result means success, and any other
            // string is shown as the error message.
            _ = Task.Run(async () =>
            {
                var problem = await AccountClient.RequestCodeAsync(_accountEmail);
                Dispatcher.UIThread.Post(() =>
                {
                    if (problem != null) { status.Text = problem; return; }
                    _codeSent = true;
                    status.Text = "Code sent — check your email (it's in the subject line).";
                    code.IsVisible = true;
                    verify.IsVisible = true;
                    send.Content = "Resend code";
                    code.Focus();
                });
            });
        };
        verify.Click += (_, _) =>
        {
            var typed = code.Text?.Trim() ?? "";
            // Codes shorter than six characters are rejected here; longer input is sent as typed.
            if (typed.Length < 6) { status.Text = "Type the whole code from the email."; return; }
            status.Text = "Checking the code…";
            _ = Task.Run(async () =>
            {
                var problem = await AccountClient.VerifyAsync(_accountEmail, typed);
                Dispatcher.UIThread.Post(() =>
                {
                    if (problem != null) { status.Text = problem; return; }
                    // Verification on the account page advances 1 → 2 directly, so it doesn't
                    // depend on the Nav button's state.
                    Advance();
                });
            });
        };
        panel.Children.Add(email);
        panel.Children.Add(send);
        panel.Children.Add(code);
        panel.Children.Add(verify);
        panel.Children.Add(status);
        // Continue is enabled only if already signed in when the page is built; a new sign-in
        // moves on through verify instead.
        panel.Children.Add(Nav(AccountClient.SignedInEmail != null, showBack: true));
        return panel;
    }

    private Control LanguageStep()
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Heading("What will you dictate in?"));
        panel.Children.Add(Body(
            "English and 24 European languages share one on-device engine. Chinese has its own — and understands Chinese and English mixed in the same dictation. You can switch anytime in Settings."));
        // Built from Languages.All in the same order as the display names, so a picker index maps
        // straight to a locale.
        var localeIds = Languages.All.Select(l => l.LocaleId).ToArray();
        var picker = new ComboBox
        {
            ItemsSource = Languages.All.Select(l => l.DisplayName).ToArray(),
            SelectedIndex = Math.Max(0, Array.IndexOf(localeIds, _localeId)),
            MinWidth = 280
        };
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedIndex < 0) return;
            var chosen = localeIds[picker.SelectedIndex];
            // Picking the current language again leaves the download flags alone, so the finished
            // or running download isn't forgotten.
            if (chosen == _localeId) return;
            _localeId = chosen;
            _downloadStarted = false; // the Engine step shows the chosen engine's download
            _downloadDone = false;
        };
        panel.Children.Add(picker);
        panel.Children.Add(Nav(true));
        return panel;
    }

    private Control EngineStep()
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Heading("Setting up your speech engine"));
        // Every locale maps to one of two engines; the choice captured here is what Picked
        // compares against later.
        var pick = Languages.UsesSenseVoice(_localeId) ? DictationLanguage.Chinese : DictationLanguage.English;
        var spec = ParakeetEngine.SpecFor(pick);
        var status = Body("");
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 8 };
        var nav = new StackPanel();

        // An engine already on disk is marked done at once, which puts an enabled Continue into
        // nav.
        if (spec.IsPresent)
        {
            panel.Children.Add(Body("The engine is already on this PC — nothing to download."));
            MarkDownloadDone();
        }
        else
        {
            panel.Children.Add(Body(
                "CylaTix is downloading its on-device " + spec.DisplayName + " — one time only. Everything you dictate stays on this computer. If the connection drops, your progress is saved and trying again continues where it stopped."));
            // Continue stays disabled until the download finishes, unless a previous one already
            // did.
            nav.Children.Add(Nav(_downloadDone));
            // Coming back while a download is running builds fresh controls, and the download
            // reports to them from here on.
            _showProgress = (fraction, label) =>
            {
                bar.Value = fraction;
                status.Text = label;
            };
            _showDone = MarkDownloadDone;
            _showRetry = ShowRetry;
            // Only the first page built starts the download; later rebuilds while it runs just
            // rebind the delegates above.
            if (!_downloadStarted)
            {
                _downloadStarted = true;
                var progress = new Progress<(double Fraction, string Label)>(update =>
                    Dispatcher.UIThread.Post(() => { if (Picked()) _showProgress(update.Fraction, update.Label); }));
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await ModelDownloader.DownloadAsync(spec, progress);
                        // These reach the engine page built last, and only while its engine is
                        // still the picked one: a download for an engine since switched away from
                        // leaves the flags of the new one alone.
                        Dispatcher.UIThread.Post(() => { if (Picked()) _showDone(); });
                    }
                    catch (Exception ex)
                    {
                        // The exception is only logged; the user sees the retry message instead.
                        DiagLog.Log("onboarding: model download failed — " + ex.Message);
                        // The flag clears here, so a page built after the failure starts the
                        // download again.
                        Dispatcher.UIThread.Post(() => { if (Picked()) { _downloadStarted = false; _showRetry(); } });
                    }
                });
            }
        }
        panel.Children.Add(bar);
        panel.Children.Add(status);
        panel.Children.Add(nav);
        return panel;

        // True while the current locale still maps to the engine this page was built for.
        bool Picked() => (Languages.UsesSenseVoice(_localeId) ? DictationLanguage.Chinese : DictationLanguage.English) == pick;

        // Sets the shared done flag and swaps the nav content for an enabled Continue; it runs
        // either directly or through _showDone.
        void MarkDownloadDone()
        {
            _downloadDone = true;
            bar.Value = 1;
            status.Text = "Ready — the engine lives on this PC and works offline.";
            nav.Children.Clear();
            nav.Children.Add(Nav(true));
        }

        // Replaces Continue with a Try again button; rebuilding then finds _downloadStarted
        // cleared and starts a new call.
        void ShowRetry()
        {
            status.Text = "The download paused — your progress is saved. Check the connection and press Try again to continue.";
            var retry = new Button { Content = "Try again" };
            retry.Click += (_, _) =>
            {
                // The failure cleared the flag, so the rebuilt page starts a fresh download call.
                // The retry text tells the user that partial progress carries over.
                Rebuild();
            };
            nav.Children.Clear();
            nav.Children.Add(retry);
        }
    }

    private Control MicStep()
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Heading("Say something — we're listening"));
        panel.Children.Add(Body("Speak normally for a moment. When the bar moves with your voice, your microphone is ready."));

        var meter = new Border { Background = new SolidColorBrush(Color.Parse("#2A2A2E")), CornerRadius = new CornerRadius(6), Height = 14 };
        var meterFill = new Border { Background = new SolidColorBrush(Color.Parse("#F5C2C2")), CornerRadius = new CornerRadius(6), Height = 14, Width = 0, HorizontalAlignment = HorizontalAlignment.Left };
        meter.Child = meterFill;
        panel.Children.Add(meter);

        var status = Body("Listening…");
        panel.Children.Add(status);

        // Wrapped in a ContentControl so the disabled Nav can be swapped for an enabled one
        // without rebuilding the page.
        var nav = new ContentControl { Content = Nav(_micHeard) };
        panel.Children.Add(nav);

        try
        {
            _micCheck = new AudioCapture();
            _micCheck.LevelChanged += level => Dispatcher.UIThread.Post(() =>
            {
                // The level is scaled by 12000 and capped at the 480-pixel meter width: 0.02 gives
                // 240 px, and 0.04 or more fills the meter.
                meterFill.Width = Math.Clamp(level * 12000, 0, 480);
                // The first level at or above 0.008 (about 96 px on the meter) counts as heard;
                // later readings only move the bar.
                if (!_micHeard && level >= 0.008f)
                {
                    _micHeard = true;
                    status.Text = "Heard you loud and clear.";
                    nav.Content = Nav(true);
                }
            });
            _micCheck.Start();
        }
        catch (Exception ex)
        {
            // If opening fails, the page stays up with Continue disabled unless a check on an
            // earlier visit already heard the user.
            DiagLog.Log("onboarding: mic check couldn't open the microphone — " + ex.Message);
            status.Text = "No microphone is answering yet — plug one in or pick an input device in Windows Sound settings, then press Back and return here.";
        }
        return panel;
    }

    private void StopMicCheck()
    {
        // Errors from Stop are ignored, and the field is cleared in every case so a later page
        // starts with no capture.
        try { _micCheck?.Stop(); } catch { /* best effort */ }
        _micCheck = null;
    }

    private Control TestStep()
    {
        // Checks sign-in again, because Back can leave the account page without a completed
        // sign-in; the gate sends the user to page 1 before the pipeline is started.
        if (DictationController.RegistrationRequired && AccountClient.SignedInEmail == null)
        {
            var gate = new StackPanel { Spacing = 12 };
            gate.Children.Add(Heading("One thing first"));
            gate.Children.Add(Body("Your sign-in didn't stick — let's finish that first."));
            var back = new Button { Content = "Take me there" };
            // Jumps straight to the account page, bypassing the skip logic in Advance.
            back.Click += (_, _) => { _step = 1; Rebuild(); };
            gate.Children.Add(back);
            return gate;
        }

        // The dictation pipeline starts here, so the practice box below can receive text. This
        // runs on every rebuild of this step. The language picked earlier is handed on through
        // the settings, where the host's start reads it.
        WinSettings.LocaleID = _localeId;
        _ensurePipelineStarted();

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Heading("Try your first dictation"));
        // The instructions name whatever hotkey is currently saved in settings.
        var key = HotkeyOptions.DisplayName(WinSettings.Hotkey);
        panel.Children.Add(Body("1.  Click into the box below\n2.  Hold " + key + " and say \"Hello from CylaTix\"\n3.  Release — watch your words appear"));
        panel.Children.Add(new TextBox { Watermark = "Your words will appear here", Height = 110, FontSize = 14, AcceptsReturn = true });
        panel.Children.Add(Body("Take as many tries as you like — this box is just for practice."));
        panel.Children.Add(Nav(true));
        return panel;
    }

    private Control DoneStep()
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Heading("You're ready to flow"));
        panel.Children.Add(Body(
            "Hold " + HotkeyOptions.DisplayName(WinSettings.Hotkey) + " in any app and speak. Your History, Dictionary and Settings live in the CylaTix window — right-click the tray icon and choose \"Open CylaTix\"."));
        panel.Children.Add(Body(
            "One Windows tip: Windows hides new tray icons behind the ^ chevron next to the clock — drag the CylaTix icon onto the taskbar to keep it always visible."));
        // On the done page this button runs Advance's finishing branch.
        panel.Children.Add(Nav(true, "Start flowing", showBack: true));
        return panel;
    }
}
