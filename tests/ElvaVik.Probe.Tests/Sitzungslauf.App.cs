using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using ElvaVik.Geraet;
using ElvaVik.Probe.Avalonia;
using ElvaVik.Probe.Kern;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;

namespace ElvaVik.Probe.Tests;

/// <summary>
/// The remote session's jobs (D1–D13) through the App as the work window joins them: a session tab per device,
/// against the broker and device stand-ins on loopback, in a headless window.
/// </summary>
public sealed class SitzungslaufApp(KontoVermittlung v) : IClassFixture<KontoVermittlung>
{
    const BindingFlags Alle = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    static T Feld<T>(object ziel, string name) => (T)ziel.GetType().GetField(name, Alle)!.GetValue(ziel)!;

    static object? Rufe(object ziel, string name, params object?[] werte) => ziel.GetType().GetMethod(name, Alle)!.Invoke(ziel, werte);

    /// <summary>Lets the UI thread run until <paramref name="erfuellt"/> holds or ten seconds pass.</summary>
    static async Task<bool> Bis(Func<bool> erfuellt)
    {
        for (var uhr = System.Diagnostics.Stopwatch.StartNew(); !erfuellt(); await Task.Delay(20))
            if (uhr.Elapsed > TimeSpan.FromSeconds(10)) return false;
        return true;
    }

    /// <summary>The work window of a new account, signed in, in a headless window.</summary>
    async Task<(App Besitzer, Window Fenster)> ArbeitsfensterAsync()
    {
        App.Desktop = true;
        App.Vermittlung = v.Adresse;
        App.LiveDekoder ??= bild => new DesktopDekoder(bild);
        var (katalog, konto) = await v.NeuesKontoAsync();
        var besitzer = new App();
        typeof(App).GetField("_katalog", Alle)!.SetValue(besitzer, katalog);
        typeof(App).GetField("_konto", Alle)!.SetValue(besitzer, konto);
        var fenster = new Window { Width = 900, Height = 700, Content = Rufe(besitzer, "DesktopArbeitsplatz") };
        fenster.Show();
        return (besitzer, fenster);
    }

    /// <summary>A device stand-in in the account, and its row as the device list shows it.</summary>
    static async Task<(Geraetedienst, Geraetezeile)> GeraetAsync(App besitzer, string name, StringWriter? ausgabe = null)
    {
        var geraet = await Geraetedienst.StarteAsync(App.Vermittlung, Directory.CreateTempSubdirectory("geraet").FullName, null, null, name,
            ausgabe ?? TextWriter.Null);
        await Feld<ElvaVik.DeviceDirectory.Client.DirectoryCatalog>(besitzer, "_katalog").ClaimAsync(geraet.Kennung, geraet.Identitaet.Kopplungscode);
        return (geraet, new Geraetezeile(name, "", geraet.Kennung, "", "", true, false, "", false, false, geraet.Kennung));
    }

    /// <summary>Opens the device's session tab as "Verbinden" does and waits for its first picture.</summary>
    static async Task<App> VerbindeAsync(App besitzer, Geraetezeile g)
    {
        Rufe(besitzer, "DesktopVerbinde", g);
        var app = Sitzungen(besitzer).Select(s => (App)s[0]!).Last();
        Assert.True(await Bis(() => Bild(app) is not null && Sitzung(app)?.IstOffen == true));
        return app;
    }

    static List<ITuple> Sitzungen(App besitzer) => Feld<System.Collections.IList>(besitzer, "_desktopSitzungen").Cast<ITuple>().ToList();

    static Fernsitzung? Sitzung(App app) => Feld<Fernsitzung?>(app, "_sitzung");

    static WriteableBitmap? Bild(App app) => Feld<WriteableBitmap?>(app, "_bitmap");

    static IEnumerable<T> Im<T>(App app) => Feld<Border>(app, "_rahmen").GetLogicalDescendants().OfType<T>();

    static string Taste(Geraetedienst geraet) => Feld<string>(geraet.Bild, "_taste");

    /// <summary>The point of the picture control at the remote screen's fractions, in window coordinates.</summary>
    static Point Stelle(App app, Window fenster, double x, double y)
    {
        var bild = Feld<Image>(app, "_bild");
        var mass = Math.Min(bild.Bounds.Width / 640, bild.Bounds.Height / 400);
        return bild.TranslatePoint(new Point((bild.Bounds.Width - 640 * mass) / 2 + x * 640 * mass,
            (bild.Bounds.Height - 400 * mass) / 2 + y * 400 * mass), fenster)!.Value;
    }

    /// <summary>The colour (R, G, B) of the App's current picture at the remote screen's pixel.</summary>
    static (byte, byte, byte) Farbe(App app, int x, int y)
    {
        using var puffer = Bild(app)!.Lock();
        var p = puffer.Address + y * puffer.RowBytes + x * 4;
        return (Marshal.ReadByte(p, 2), Marshal.ReadByte(p, 1), Marshal.ReadByte(p));
    }

    [Fact]
    public Task D1_Verbinden_zeigt_das_erste_Bild_und_den_Weg_im_Stand() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync();
        var (geraet, g) = await GeraetAsync(besitzer, "Büro");
        await using var _ = geraet;
        var app = await VerbindeAsync(besitzer, g);
        Assert.Equal(new PixelSize(640, 400), Bild(app)!.PixelSize);
        Assert.True(await Bis(() => Im<TextBlock>(app).Any(t => t.Text?.Contains(Sitzung(app)!.Netzweg) == true)));
        fenster.Close();
    });

    [Fact]
    public Task D4_Maus_zeigt_Klick_und_Rad_im_naechsten_Bild() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync();
        var (geraet, g) = await GeraetAsync(besitzer, "Büro");
        await using var _ = geraet;
        var app = await VerbindeAsync(besitzer, g);
        // A left click at a quarter of the width, three quarters of the height, and one notch down.
        var p = Stelle(app, fenster, 0.25, 0.75);
        fenster.MouseMove(p);
        fenster.MouseDown(p, MouseButton.Left);
        fenster.MouseUp(p, MouseButton.Left);
        fenster.MouseWheel(p, new Vector(0, -1));
        Assert.True(await Bis(() => Farbe(app, 168, 308) is ( > 200, < 60, < 60)));
        Assert.Equal(-1, Feld<int>(geraet.Bild, "_rad"));
        fenster.Close();
    });

    [Fact]
    public Task D5_Tastatur_tippt_Text_und_sendet_Tasten_mit_gehaltenem_Strg() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync();
        var (geraet, g) = await GeraetAsync(besitzer, "Büro");
        await using var _ = geraet;
        var app = await VerbindeAsync(besitzer, g);
        var p = Stelle(app, fenster, 0.5, 0.5);
        fenster.MouseDown(p, MouseButton.Left);
        fenster.MouseUp(p, MouseButton.Left);
        fenster.KeyTextInput("Hallo!");
        fenster.KeyPress(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
        fenster.KeyRelease(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
        fenster.KeyPress(Key.LeftCtrl, RawInputModifiers.Control, PhysicalKey.ControlLeft, null);
        fenster.KeyPress(Key.C, RawInputModifiers.Control, PhysicalKey.C, "c");
        fenster.KeyRelease(Key.C, RawInputModifiers.Control, PhysicalKey.C, "c");
        fenster.KeyRelease(Key.LeftCtrl, RawInputModifiers.None, PhysicalKey.ControlLeft, null);
        Assert.True(await Bis(() => geraet.Bild.Text == "Hallo" && Taste(geraet) == "Taste 17+67"));
        fenster.Close();
    });

    [Fact]
    public Task D10_Zwei_Sitzungen_in_Reitern_Schliessen_beendet_nur_die_eine() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync();
        var (buero, b) = await GeraetAsync(besitzer, "Büro");
        await using var _ = buero;
        var (mac, m) = await GeraetAsync(besitzer, "Mac");
        await using var __ = mac;
        var erste = await VerbindeAsync(besitzer, b);
        var zweite = await VerbindeAsync(besitzer, m);
        // A second connect to the same device selects its tab instead of opening another.
        Rufe(besitzer, "DesktopVerbinde", b);
        var reiter = Feld<TabControl>(besitzer, "_desktopReiter");
        Assert.Equal((3, 1), (reiter.Items.Count, reiter.SelectedIndex));
        // The tab shows the device's name and closes with its cross.
        var kopf = (Grid)((TabItem)reiter.Items[1]!).Header!;
        Assert.Equal("Büro", kopf.Children.OfType<TextBlock>().Single().Text);
        kopf.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await Bis(() => !buero.OffeneSitzungen.Any()));
        Assert.Equal(zweite, Assert.Single(Sitzungen(besitzer))[0]);
        Assert.True(mac.OffeneSitzungen.Any() && Sitzung(erste) is null);
        fenster.Close();
    });
}
