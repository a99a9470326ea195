using Avalonia;
using Avalonia.Headless;

namespace ElvaVik.Probe.Tests;

/// <summary>One headless Avalonia session for all App-level tests; their bodies run on its UI thread.</summary>
internal static class Oberflaeche
{
    private static readonly HeadlessUnitTestSession Sitzung = HeadlessUnitTestSession.StartNew(typeof(Application));

    public static Task Laufe(Action tun) => Sitzung.Dispatch(tun, CancellationToken.None);

    // Dispatch(tun) would take tun as a Func<TResult> and end once the body's task exists; this form runs it to its end.
    public static Task Laufe(Func<Task> tun) => Sitzung.Dispatch(async () => { await tun(); return true; }, CancellationToken.None);
}
