/*
 * Checks three settings of the App through its private members, which are reached by reflection.
 * The first is the info line built from the assembly's version and build-date metadata. The second
 * is the clipboard and chat-hint switches, which are stored and read back. The third is the
 * background-run switch of the start settings, which is written to a folder and then read by a new
 * instance.
 */
using System.Globalization;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using ElvaVik.Probe.Avalonia;
using ElvaVik.Probe.Kern;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;

namespace ElvaVik.Probe.Tests;

/// <summary>
/// Sprache is global state, so this collection keeps these tests from running alongside others that
/// set it.
/// </summary>
[Collection("Sprache")]
public sealed class EinstellungenApp
{
    private const BindingFlags Statisch = BindingFlags.NonPublic | BindingFlags.Static;

    [Fact]
    public void Infoseite_zeigt_Fassung_und_Baudatum_aus_den_Metadaten()
    {
        Sprache.Setze("de");
        var baudatum = typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ElvaVikBaudatum").Value!;
        // The metadata date is parsed with the invariant culture and shown in the current
        // culture's short date pattern "d".
        var tag = DateTime.Parse(baudatum, CultureInfo.InvariantCulture).ToString("d", CultureInfo.CurrentCulture);
        // The test build has no build tag, so nothing stands in brackets.
        Assert.Equal($"Fassung {AppFassung.Lies(typeof(App).Assembly)} · {tag}", App.Fassungszeile());
        Assert.Matches(@"^\d+\.\d+\.\d+$", AppFassung.Lies(typeof(App).Assembly));
    }

    [Fact]
    public void Schalter_fuer_Zwischenablage_und_Chathinweis_werden_gemerkt()
    {
        // Local application data follows XDG_DATA_HOME on Linux.
        var vorher = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A new temporary folder means both switches start from their defaults, which the loop
        // expects to be on. The user's own stored settings are not touched.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("elvavik-schalter").FullName);
        try
        {
            var setze = typeof(App).GetMethod("SetzeSchalter", Statisch)!;
            foreach (var (name, schalter) in new[] { ("ablage", "AblageAbgleichAn"), ("chathinweis", "ChatHinweisAn") })
            {
                bool An() => (bool)typeof(App).GetProperty(schalter, Statisch)!.GetValue(null)!;
                Assert.True(An());
                setze.Invoke(null, [name, false]);
                Assert.False(An());
                setze.Invoke(null, [name, true]);
                Assert.True(An());
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", vorher);
        }
    }

    [Fact]
    public async Task Startschalter_schreibt_und_zeigt_was_gilt()
    {
        var ordner = Directory.CreateTempSubdirectory("elvavik-startschalter").FullName;
        await Oberflaeche.Laufe(() =>
        {
            App.Desktop = true;
            var start = new DesktopStartEinstellungen(ordner, "", false, ["x"], true);
            var meldung = new TextBlock();
            var zeile = (Grid)typeof(App).GetMethod("StarteinstellungZeile", Statisch)!.Invoke(null,
                [meldung, "t", "i", (Func<bool>)(() => start.ImHintergrundWeiterlaufen), (Action<bool>)(an => start.ImHintergrundWeiterlaufen = an)])!;
            var schalter = zeile.Children.OfType<ToggleButton>().Single();
            Assert.True(schalter.IsChecked);
            schalter.IsChecked = false;
            // A second instance over the same folder reads what the toggle wrote. This shows the
            // change was stored and not only held in memory.
            Assert.False(new DesktopStartEinstellungen(ordner, "", false, ["x"], true).ImHintergrundWeiterlaufen);
            Assert.False(meldung.IsVisible);
        });
    }
}
