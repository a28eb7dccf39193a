/*
 * Drives the app's windows under Avalonia's headless platform: the pill's states and timed
 * notices, the hub's pages against the JSON files under AppPaths.Root, and onboarding with its
 * engine download. Every control access goes through Ui, which hands work to HeadlessUi.Run. Wait
 * and Until pump the dispatcher between assertions so timers and posted jobs get to run. Controls
 * are found by walking the logical tree, and buttons are pressed by raising Click directly.
 * HeldModelHost holds each model's download until the test answers it, so a test can order a
 * download's end against page navigation.
 */
using System.Collections.Concurrent;
using System.Net;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CylaTix.App;
using CylaTix.Core;
using Xunit;

namespace CylaTix.Tests;

/// <summary>The App's windows under Avalonia's headless platform, on files seeded in a temporary
/// AppPaths root.</summary>
[Collection("AppState")]
public sealed class AppUiTests
{
    public AppUiTests()
    {
        // Each test gets an empty config folder, so the history, dictionary, settings and
        // voice-profile files start absent.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cylatix-ui-").FullName);
    }

    /// <summary>
    /// Assertions read control state through these helpers too, because controls may only be
    /// touched on the UI thread.
    /// </summary>
    private static T Ui<T>(Func<T> work) => HeadlessUi.Run(work);

    private static void Ui(Action work) => HeadlessUi.Run(work);

    /// <summary>Runs the UI loop for a while, so dispatcher timers come due and fire.</summary>
    private static void Wait(double seconds) => Ui(() =>
    {
        // PushFrame runs a nested loop until the one-shot timer clears Continue, so any other
        // timers that come due in the meantime fire as well.
        var frame = new DispatcherFrame();
        DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromSeconds(seconds));
        Dispatcher.UIThread.PushFrame(frame);
    });

    /// <summary>
    /// Walks the logical tree, so content set on windows and panels is found.
    /// </summary>
    internal static IEnumerable<T> All<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>();

    /// <summary>
    /// Joining with "|" gives one string that tests search with Contains. The Accent check relies
    /// on adjacent text blocks showing up as "a|→|b".
    /// </summary>
    internal static string Texts(ILogical root) => string.Join("|", All<TextBlock>(root).Select(t => t.Text));

    /// <summary>
    /// Invokes the button's Click handlers without any pointer input.
    /// </summary>
    internal static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    internal static Button ButtonNamed(ILogical root, string label) =>
        All<Button>(root).First(b => (b.Content as string ?? (b.Content as TextBlock)?.Text) == label);

    [Fact]
    public void Pill_NoticeEndsProcessingAndExpires_NewStateClearsNotice()
    {
        var (pill, control) = Ui(() => { var w = new PillWindow(); return (w, (PillControl)w.Content!); });

        // Two notices, with 0.2 s and 1.2 s timers. The first notice already ends Processing,
        // moving the pill to Idle.
        Ui(() => { pill.SetState(PillState.Processing); pill.Notice("Didn't catch that", 0.2); pill.Notice("Try again", 1.2); });
        Assert.Equal((PillState.Idle, "Try again"), Ui(() => (control.State, control.NoticeText)));
        Wait(0.5);   // the first notice's timer has run; it must not clear the newer notice
        Assert.Equal("Try again", Ui(() => control.NoticeText));
        // With 1.5 s gone in total, the newer notice's timer has now fired too.
        Wait(1.0);
        Assert.Null(Ui(() => control.NoticeText));

        // Setting a new state clears a notice that still had five seconds to run.
        Ui(() => { pill.Notice("Ready", 5); pill.SetState(PillState.Recording); });
        Assert.Equal((PillState.Recording, (string?)null), Ui(() => (control.State, control.NoticeText)));

        // A recovery card also ends Processing.
        Ui(() => { pill.SetState(PillState.Processing); pill.ShowCard("hello", RecoveryCardClass.ProvableFailure, false); });
        Assert.Equal((PillState.Idle, "hello"), Ui(() => (control.State, control.CardText)));
        Ui(() => pill.Close());
    }

    [Fact]
    public void Hub_PagesReadAndWriteTheirFiles()
    {
        // Two entries with 3 + 2 words give the tiles their values of 5 and 2. The later entry is
        // the latest dictation shown on Home.
        History.Append("one two three", "One two three.", 1.5, "en-US");
        History.Append("four five", "Four five.", 1.0, "en-US");
        // Seeds one learned pair for the Accent page to list.
        File.WriteAllText(Path.Combine(AppPaths.Root, "voice-profile.json"), PersonalCorpusStore.SavePairs(
            [new VoicePair { Heard = "pace", Corrected = "paste", EvidenceCount = 2 }]));
        string dictionaryFile = Path.Combine(AppPaths.Root, "dictionary.json");
        // Reads the file on each call, so the assertions see what the page wrote to disk rather
        // than its in-memory state.
        List<(string, string)> Dictionary() => StoredDictionary.Parse(File.ReadAllText(dictionaryFile)).Items
            .Select(i => (i.Spoken, i.Replacement)).ToList();

        Ui(() =>
        {
            var pill = new PillWindow();
            using var controller = new DictationController(pill);
            var hub = new HubWindow(controller, _ => { });
            hub.Open();

            // Home: the stat tiles from history.json, and the latest dictation.
            string Tile(string label) => All<StackPanel>(hub)
                .Where(s => s.Children.Count == 2 && s.Children.All(c => c is TextBlock))
                .Select(s => (Label: ((TextBlock)s.Children[1]).Text, Value: ((TextBlock)s.Children[0]).Text))
                .First(t => t.Label == label).Value!;
            Assert.Equal("5", Tile("Words dictated"));
            Assert.Equal("2", Tile("Dictations"));
            Assert.Contains("Four five.", Texts(hub));

            // Dictionary: add, edit (the entry moves back into the boxes), delete.
            Click(ButtonNamed(hub, "Dictionary"));
            // The first two text boxes are the spoken and replacement fields. The same two boxes
            // are reused after Edit, which refills them.
            var boxes = All<TextBox>(hub).ToList();
            boxes[0].Text = "fable flow";
            boxes[1].Text = "CylaTix";
            Click(ButtonNamed(hub, "Add"));
            Assert.Equal(new[] { ("fable flow", "CylaTix") }, Dictionary());
            // Edit takes the entry out of the file and puts it back in the boxes, so Add
            // afterwards saves the changed replacement as a single entry.
            Click(ButtonNamed(hub, "Edit"));
            Assert.Empty(Dictionary());
            Assert.Equal("fable flow", boxes[0].Text);
            boxes[1].Text = "CylaTix app";
            Click(ButtonNamed(hub, "Add"));
            Assert.Equal(new[] { ("fable flow", "CylaTix app") }, Dictionary());
            Click(ButtonNamed(hub, "Delete"));
            Assert.Empty(Dictionary());

            // Settings: a toggle is written to settings.json.
            Click(ButtonNamed(hub, "Settings"));
            // Flips whatever the current value is, so the write shows up whatever the default is.
            bool before = WinSettings.RemoveFillers;
            var row = All<DockPanel>(hub).First(d => Texts(d).StartsWith("Remove filler words"));
            All<ToggleSwitch>(row).Single().IsChecked = !before;
            // settings.json stores booleans as quoted strings.
            Assert.Contains($"\"removeFillers\": \"{(!before ? "true" : "false")}\"",
                File.ReadAllText(Path.Combine(AppPaths.Root, "settings.json")));

            // Accent: the learned pair from voice-profile.json.
            Click(ButtonNamed(hub, "Accent"));
            Assert.Contains("“pace”|→|“paste”", Texts(hub));

            hub.CloseForExit();
            pill.Close();
        });
    }

    [Fact]
    public void Onboarding_WelcomeLeadsToSignIn_OrPastItWhenNoneIsRequired()
    {
        string StepAfterWelcome()
        {
            // A new window is built on each call, so the second run reads the registration file
            // written in between.
            var window = new OnboardingWindow(() => { }, () => { });
            window.Show();
            Assert.Contains("Welcome to CylaTix", Texts(window));
            Click(ButtonNamed(window, "Let's go"));
            // The step's title is picked out as the 22-point text block.
            string title = All<TextBlock>(window).First(t => t.FontSize == 22).Text!;
            window.Close();
            return title;
        }

        Assert.Equal("Create your free account", Ui(StepAfterWelcome));
        // A "false" here skips the sign-in step.
        File.WriteAllText(Path.Combine(AppPaths.Root, "registration-required.txt"), "false");
        Assert.NotEqual("Create your free account", Ui(StepAfterWelcome));
    }

    /// <summary>A loopback model host (CYLATIX_SERVER_URL) that holds each model's files until the
    /// test answers that model: 200 with a small body, or 404.</summary>
    private sealed class HeldModelHost : IDisposable
    {
        private readonly HttpListener _listener;
        /// <summary>
        /// Holds one completion source per model name. A request handler awaits it, so every
        /// request for that model blocks until the test answers.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<int>> _answers = new();

        public HeldModelHost() => _listener = LoopbackHost.Start(async context =>
        {
            // In a path like /models/name/file, segment 2 is "name/", so trimming the slash gives
            // the model name.
            context.Response.StatusCode = await For(context.Request.Url!.Segments[2].TrimEnd('/')).Task;
            if (context.Response.StatusCode == 200) await context.Response.OutputStream.WriteAsync(new byte[16]);
            context.Response.Close();
        });

        /// <summary>
        /// GetOrAdd lets either the request or Answer arrive first and still share one source.
        /// </summary>
        private TaskCompletionSource<int> For(string model) => _answers.GetOrAdd(model, _ => new());

        /// <summary>
        /// SetResult can complete a source only once, so a second answer for the same model needs
        /// Hold first.
        /// </summary>
        public void Answer(DictationLanguage model, int status) => For(ParakeetEngine.SpecFor(model).Name).SetResult(status);

        /// <summary>
        /// Removes the answered source, so the next request for that model waits again.
        /// </summary>
        public void Hold(DictationLanguage model) => _answers.TryRemove(ParakeetEngine.SpecFor(model).Name, out _);

        public void Dispose()
        {
            _listener.Close();
            // Clears the address after the listener closes, so later tests don't reach this host.
            Environment.SetEnvironmentVariable("CYLATIX_SERVER_URL", null);
        }
    }

    /// <summary>Runs the UI's posted work until <paramref name="shown"/> holds, for up to 15 s.</summary>
    private static bool Until(Func<bool> shown)
    {
        // 150 tries at 100 ms apart make about 15 s. Each try runs posted jobs and then checks the
        // condition on the UI thread, while the sleep happens off it so the download can progress.
        for (int i = 0; i < 150; i++, Thread.Sleep(100))
            if (Ui(() => { Dispatcher.UIThread.RunJobs(); return shown(); })) return true;
        return false;
    }

    private static OnboardingWindow OnboardingAtTheEnginePage()
    {
        // With sign-in skipped, "Let's go" and then "Continue" reach the engine page, which starts
        // the download.
        File.WriteAllText(Path.Combine(AppPaths.Root, "registration-required.txt"), "false");
        return Ui(() =>
        {
            var window = new OnboardingWindow(() => { }, () => { });
            window.Show();
            Click(ButtonNamed(window, "Let's go"));
            Click(ButtonNamed(window, "Continue"));   // English, whose engine is not on disk
            return window;
        });
    }

    /// <summary>
    /// Leaves and re-enters the engine page, so the page has to pick up the download's outcome when
    /// it is shown again.
    /// </summary>
    private static void BackAndContinue(OnboardingWindow window) => Ui(() =>
    {
        Click(ButtonNamed(window, "Back"));
        Click(ButtonNamed(window, "Continue"));
    });

    [Fact]
    public void Onboarding_engine_download_reports_its_failure_and_end_to_the_page_on_show()
    {
        using var host = new HeldModelHost();
        var window = OnboardingAtTheEnginePage();
        BackAndContinue(window);   // while the download runs
        // Every file of the English model answers 404, so the re-entered page must offer "Try
        // again".
        host.Answer(DictationLanguage.English, 404);
        Assert.True(Until(() => All<Button>(window).Any(b => b.Content as string == "Try again")));

        // Resets the English answer so the retried requests wait again, and then the 200 lets the
        // download finish and enable Continue.
        host.Hold(DictationLanguage.English);
        Ui(() => Click(ButtonNamed(window, "Try again")));
        BackAndContinue(window);
        host.Answer(DictationLanguage.English, 200);
        Assert.True(Until(() => ButtonNamed(window, "Continue").IsEnabled));
        Ui(() => window.Close());
    }

    [Fact]
    public void Onboarding_download_of_an_engine_switched_away_from_does_not_finish_the_new_one()
    {
        using var host = new HeldModelHost();
        var window = OnboardingAtTheEnginePage();
        Ui(() =>
        {
            Click(ButtonNamed(window, "Back"));
            // Switches the language to zh-CN, whose page then starts the Chinese download.
            All<ComboBox>(window).Single().SelectedIndex = Array.FindIndex(Languages.All, l => l.LocaleId == "zh-CN");
            Click(ButtonNamed(window, "Continue"));   // the Chinese engine's page and download
        });
        // The earlier English download completes on disk, but the Chinese page must keep Continue
        // disabled after it is re-entered.
        host.Answer(DictationLanguage.English, 200);
        Assert.True(Until(() => ParakeetEngine.SpecFor(DictationLanguage.English).IsPresent));
        Ui(() => Dispatcher.UIThread.RunJobs());
        BackAndContinue(window);
        Assert.False(Ui(() => ButtonNamed(window, "Continue").IsEnabled));

        host.Answer(DictationLanguage.Chinese, 200);
        Assert.True(Until(() => ButtonNamed(window, "Continue").IsEnabled));
        Ui(() => window.Close());
    }
}
