/*
 * Checks that the App's windows, tray and settings pass values to each other, by driving real
 * controls headlessly. Each test builds its UI inside HeadlessUi.Run, acts by writing settings or
 * raising clicks, and returns what it reads back for asserting outside the run. The constructor
 * gives every test its own fresh temporary XDG_CONFIG_HOME.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CylaTix.App;
using CylaTix.Core;
using Xunit;

namespace CylaTix.Tests;

/// <summary>Hand-offs between the App's parts that the compiler cannot see.</summary>
[Collection("AppState")]
public sealed class WiringTests
{
    public WiringTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cylatix-wiring-").FullName);
    }

    private static IEnumerable<T> All<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>();

    /// <summary>
    /// Matches only buttons whose Content is exactly this string; First throws if there is none.
    /// </summary>
    private static void Click(ILogical root, string label) =>
        All<Button>(root).First(b => b.Content as string == label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [Fact]
    public void Pill_a_notice_posted_before_the_paste_sets_idle_stays_up()
    {
        var (state, notice) = HeadlessUi.Run(() =>
        {
            var pill = new PillWindow();
            var control = (PillControl)pill.Content!;
            pill.SetState(PillState.Processing);
            // The notice is posted while processing, before the switch to idle, which must not
            // clear it.
            pill.Notice("Tip: no need to say \"comma\"", 5);
            pill.SetState(PillState.Idle);
            // Drains queued dispatcher work so any deferred state or notice update has run before
            // the control is read.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            pill.Close();
            return (control.State, control.NoticeText);
        });
        Assert.Equal((PillState.Idle, "Tip: no need to say \"comma\""), (state, notice));
    }

    [Fact]
    public void Tray_follows_settings_changed_in_the_hub_and_by_tester_mode()
    {
        // The headless App has no desktop lifetime, so its launch never builds the tray: build it as the launch does.
        var app = (CylaTix.App.App)Avalonia.Application.Current!;
        var menu = HeadlessUi.Run(() =>
        {
            // SetUpTray is private, so it is invoked by reflection with a new desktop lifetime.
            typeof(CylaTix.App.App).GetMethod("SetUpTray", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(app, [new Avalonia.Controls.ApplicationLifetimes.ClassicDesktopStyleApplicationLifetime()]);
            return TrayIcon.GetIcons(app)![0].Menu!;
        });
        (bool?, bool, string?) Shown() => HeadlessUi.Run(() =>
        {
            // Lets tray updates queued by the settings writes run before the menu is read.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            var items = menu.Items.OfType<NativeMenuItem>().ToList();
            string thailand = CountryPacks.Available.First(p => p.Code == "TH").Label;
            // Yields Thailand's check mark, the auto-update check mark and the tester-mode header,
            // which is null when no such item exists.
            return (items.Single(i => i.Header == "Country conventions").Menu!.Items.OfType<NativeMenuItem>().Single(i => i.Header == thailand).IsChecked,
                items.Single(i => i.Header == "Update automatically").IsChecked,
                items.FirstOrDefault(i => i.Header?.StartsWith("Tester mode") == true)?.Header);
        });

        WinSettings.CountryPack = "TH";    // as the hub's Settings page writes them
        WinSettings.AutoUpdate = false;
        WinSettings.TesterActive = true;   // as tester mode's consent does
        Assert.Equal((true, false, "Tester mode — data may be retrieved for diagnosis"), Shown());
        WinSettings.TesterActive = false;  // the admin removed the flag
        // With tester mode off, no item starts with "Tester mode", so the header is null.
        Assert.Null(Shown().Item3);
    }

    [Fact]
    public void Onboarding_hands_the_picked_language_to_the_pipeline_start()
    {
        File.WriteAllText(Path.Combine(AppPaths.Root, "registration-required.txt"), "false");
        // Creates the English engine's directory and marker so the engine step finds it on disk.
        var spec = ParakeetEngine.SpecFor(DictationLanguage.English);
        Directory.CreateDirectory(spec.Dir);
        File.WriteAllText(spec.MarkerPath, "");
        string? startedWith = null;

        HeadlessUi.Run(() =>
        {
            // The first callback records the locale setting at the moment onboarding starts the
            // pipeline.
            var window = new OnboardingWindow(() => startedWith = WinSettings.LocaleID, () => { });
            window.Show();
            Click(window, "Let's go");
            var picker = All<ComboBox>(window).Single();
            // FindIndex yields -1 if de-DE is missing, which leaves nothing selected.
            picker.SelectedIndex = Array.FindIndex(Languages.All, l => l.LocaleId == "de-DE");
            Click(window, "Continue");   // to the engine, which is on disk
            Click(window, "Continue");   // to the microphone check
            Click(window, "Continue");   // no microphone here: the step is passed as one that heard it
            window.Close();
        });
        Assert.Equal("de-DE", startedWith);
    }
}
