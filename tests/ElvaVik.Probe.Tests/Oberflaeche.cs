using Avalonia;
using Avalonia.Headless;

namespace ElvaVik.Probe.Tests;

/// <summary>One headless Avalonia session for all App-level tests; their bodies run on its UI thread.</summary>
internal static class Oberflaeche
{
    private static readonly HeadlessUnitTestSession Sitzung = HeadlessUnitTestSession.StartNew(typeof(Application));

    public static Task Laufe(Action tun) => Sitzung.Dispatch(tun, CancellationToken.None);

    // Through the Func<Task<T>> form, so the session waits for the body's awaits too.
    public static Task Laufe(Func<Task> tun) => Sitzung.Dispatch(async () => { await tun(); return true; }, CancellationToken.None);
}
