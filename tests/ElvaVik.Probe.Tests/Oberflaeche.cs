using Avalonia;
using Avalonia.Headless;

namespace ElvaVik.Probe.Tests;

/// <summary>One headless Avalonia session for all App-level tests; their bodies run on its UI thread.</summary>
internal static class Oberflaeche
{
    private static readonly HeadlessUnitTestSession Sitzung = HeadlessUnitTestSession.StartNew(typeof(Oberflaeche));

    // The program's font (the session windows ask for it by name) on the headless platform.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Application>().UseHeadless(new()).WithInterFont();

    public static Task Laufe(Action tun) => Sitzung.Dispatch(tun, CancellationToken.None);

    // Through Func<Task<T>>, so that the body's own task is awaited (a Func<Task> would only be started).
    public static Task Laufe(Func<Task> tun) => Sitzung.Dispatch(async () => { await tun(); return true; }, CancellationToken.None);
}
