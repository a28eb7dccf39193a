using Avalonia.Headless;

namespace CylaTix.Tests;

/// <summary>The App under Avalonia's headless platform, for the tests that build its windows.</summary>
internal static class HeadlessUi
{
    private static HeadlessUnitTestSession Session = null!;

    /// <summary>Started, and Avalonia set up on its thread, as the test assembly loads: the headless
    /// UI thread must own the dispatcher before any test posts to it.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Start()
    {
        Session = HeadlessUnitTestSession.StartNew(typeof(CylaTix.App.App), AvaloniaTestIsolationLevel.PerAssembly);
        Session.Dispatch(Interlocked.MemoryBarrier, CancellationToken.None).GetAwaiter().GetResult();
    }

    public static T Run<T>(Func<T> work) => Session.Dispatch(work, CancellationToken.None).GetAwaiter().GetResult();

    public static void Run(Action work) => Session.Dispatch(work, CancellationToken.None).GetAwaiter().GetResult();
}
