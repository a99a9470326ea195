using Avalonia;
using System.Runtime.CompilerServices;
using Avalonia.Headless;

[assembly: Xunit.TestFramework("ElvaVik.Probe.Tests.Oberflaechenstart", "ElvaVik.Probe.Tests")]

namespace ElvaVik.Probe.Tests;

/// <summary>Starts the headless session before any test runs, so that the program's shared brushes are made on its UI thread.</summary>
public sealed class Oberflaechenstart : Xunit.Sdk.XunitTestFramework
{
    public Oberflaechenstart(Xunit.Abstractions.IMessageSink sink) : base(sink) => Oberflaeche.Laufe(() => { }).Wait();
}

/// <summary>One headless Avalonia session and application for all App-level tests, as the program has one; their bodies run on its UI thread.</summary>
internal static class Oberflaeche
{
    private static readonly HeadlessUnitTestSession Sitzung = HeadlessUnitTestSession.StartNew(typeof(Oberflaeche), AvaloniaTestIsolationLevel.PerAssembly);

    // The program's font (the session windows ask for it by name) and a theme, whose windows hold the layer flyouts open in.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Application>().UseSkia().UseHeadless(new() { UseHeadlessDrawing = false }).WithInterFont()
        .AfterSetup(b =>
        {
            b.Instance!.Styles.Add(new global::Avalonia.Themes.Fluent.FluentTheme());
            // The program's shared brushes belong to the UI thread, as in the program.
            RuntimeHelpers.RunClassConstructor(typeof(ElvaVik.Probe.Avalonia.App).TypeHandle);
        });

    public static Task Laufe(Action tun) => Sitzung.Dispatch(tun, CancellationToken.None);

    // Through the Func<Task<T>> form, so the session waits for the body's awaits too.
    public static Task Laufe(Func<Task> tun) => Sitzung.Dispatch(async () => { await tun(); return true; }, CancellationToken.None);
}
