/*
 * Exercises the App's remote-session tabs in a headless Avalonia window, against the broker and
 * device services on loopback. Each UI test runs inside Oberflaeche.Laufe, opens the work window,
 * claims a device into the owner's account and opens its tab the way the "Verbinden" action does.
 * The helpers reach the App's private fields and methods by name to read its session, bitmap,
 * picture control and tab list. Input goes through the headless window's mouse, touch and keyboard
 * calls. Results are checked on the device side (its text, last key, wheel) or in the App's
 * current picture, with polling waits instead of fixed delays.
 */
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
using static ElvaVik.Probe.Tests.Bedienung;

namespace ElvaVik.Probe.Tests;

/// <summary>
/// The remote session's jobs (D1–D13) through the App as the work window joins them: a session tab per device,
/// against the broker and device stand-ins on loopback, in a headless window.
/// </summary>
[Collection("Sprache")]
public sealed class SitzungslaufApp(KontoVermittlung v) : IClassFixture<KontoVermittlung>
{
    /// <summary>
    /// Includes NonPublic and Static so that private nested types and members are found as well.
    /// </summary>
    const BindingFlags Alle = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>A device stand-in in the account, and its row as the device list shows it.</summary>
    async Task<(Geraetedienst, Geraetezeile)> GeraetAsync(App besitzer, string name, StringWriter? ausgabe = null)
    {
        var geraet = await v.StarteGeraetAsync(name, ausgabe);
        // Claiming with the device's pairing code puts the device into the owner's account before
        // its row is built.
        await Feld<ElvaVik.DeviceDirectory.Client.DirectoryCatalog>(besitzer, "_katalog").ClaimAsync(geraet.Kennung, geraet.Identitaet.Kopplungscode);
        return (geraet, Zeile(geraet, name));
    }

    /// <summary>Opens the device's session tab as "Verbinden" does and waits for its first picture.</summary>
    static async Task<App> VerbindeAsync(App besitzer, Geraetezeile g)
    {
        // Calls the App's private DesktopVerbinde with the row, as the button would.
        Rufe(besitzer, "DesktopVerbinde", g);
        // Each entry of _desktopSitzungen is a tuple whose first item is the tab's App, and the
        // newest tab is the last entry.
        var app = Sitzungen(besitzer).Select(s => (App)s[0]!).Last();
        // Waits until the tab has both a bitmap and an open session.
        await Bis(() => Bild(app) is not null && Sitzung(app)?.IstOffen == true);
        // The tab settles its layout after the first picture; points on the picture are taken after that.
        (Rect Vorher, int Gleich) lage = default;
        // lage holds the last bounds and how many polls in a row they stayed equal; any change
        // resets the count to 0. For example, readings A, B, B, B, B, B, B give counts 0, 0, 1, 2,
        // 3, 4, 5, and the wait ends at the fifth equal reading.
        await Bis(() => (lage = (Feld<Image>(app, "_bild").Bounds, Feld<Image>(app, "_bild").Bounds == lage.Vorher ? lage.Gleich + 1 : 0)).Gleich >= 5);
        return app;
    }

    /// <summary>
    /// The entries are cast to ITuple so the tests can read them without naming the tuple type.
    /// </summary>
    static List<ITuple> Sitzungen(App besitzer) => Feld<System.Collections.IList>(besitzer, "_desktopSitzungen").Cast<ITuple>().ToList();

    static Fernsitzung? Sitzung(App app) => Feld<Fernsitzung?>(app, "_sitzung");

    static WriteableBitmap? Bild(App app) => Feld<WriteableBitmap?>(app, "_bitmap");

    /// <summary>
    /// Searches only within the tab's _rahmen, so controls of other tabs are never matched.
    /// </summary>
    static IEnumerable<T> Im<T>(App app) => Feld<Border>(app, "_rahmen").GetLogicalDescendants().OfType<T>();

    static string Taste(Geraetedienst geraet) => Feld<string>(geraet.Bild, "_taste");

    /// <summary>
    /// Matches by translated label, and Single fails if no button or several buttons in the tab
    /// carry it.
    /// </summary>
    static Button Knopf(App app, string text) => Im<Button>(app).Single(k => Equals(k.Content, Sprache.T(text)));


    /// <summary>The protection band and the lock band above the picture.</summary>
    static (Border Schutz, Border Sperre) Baender(App app)
    {
        // Depends on the layout: the picture sits three levels below a DockPanel whose first two
        // children are the protection band and the lock band.
        var bild = (DockPanel)Feld<Image>(app, "_bild").Parent!.Parent!.Parent!;
        return ((Border)bild.Children[0], (Border)bild.Children[1]);
    }

    /// <summary>Collects the buttons that appear from now on, also in the App's flyouts.</summary>
    static List<Button> Knoepfe(out IDisposable ende)
    {
        var knoepfe = new List<Button>();
        // A class handler on LoadedEvent sees every Button loaded anywhere, flyouts included.
        // Disposing ende removes the handler.
        ende = Control.LoadedEvent.AddClassHandler<Button>((knopf, _) => knoepfe.Add(knopf));
        return knoepfe;
    }

    /// <summary>The point of the picture control at the remote screen's fractions, in window coordinates.</summary>
    static Point Stelle(App app, Window fenster, double x, double y)
    {
        var bild = Feld<Image>(app, "_bild");
        // mass is the uniform scale that fits 640 × 400 into the control, and the leftover space
        // is split into equal margins. For an 800 × 400 control, mass = min(1.25, 1) = 1 and the
        // left margin is 80, so x = 0.25 lands at 80 + 160 = 240 before the point is translated to
        // window coordinates.
        var mass = Math.Min(bild.Bounds.Width / 640, bild.Bounds.Height / 400);
        return bild.TranslatePoint(new Point((bild.Bounds.Width - 640 * mass) / 2 + x * 640 * mass,
            (bild.Bounds.Height - 400 * mass) / 2 + y * 400 * mass), fenster)!.Value;
    }

    /// <summary>The colour (R, G, B) of the App's current picture at the remote screen's pixel.</summary>
    static (byte, byte, byte) Farbe(App app, int x, int y)
    {
        // The framebuffer is locked only while reading and released when puffer is disposed.
        using var puffer = Bild(app)!.Lock();
        var p = puffer.Address + y * puffer.RowBytes + x * 4;
        // Pixels are BGRA: offset 2 is red, 1 green and 0 blue, returned as (R, G, B).
        return (Marshal.ReadByte(p, 2), Marshal.ReadByte(p, 1), Marshal.ReadByte(p));
    }

    [Fact]
    public Task D1_Verbinden_zeigt_das_erste_Bild_und_den_Weg_im_Stand() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync(v);
        var (geraet, g) = await GeraetAsync(besitzer, "Büro");
        await using var _ = geraet;
        var app = await VerbindeAsync(besitzer, g);
        Assert.Equal(new PixelSize(640, 400), Bild(app)!.PixelSize);
        // The status text must contain the translated name of the session's network route.
        await Bis(() => Im<TextBlock>(app).Any(t => t.Text?.Contains(Sprache.T(Sitzung(app)!.Netzweg)) == true));
        fenster.Close();
    });

    [Fact]
    public Task D4_Maus_und_Beruehrung_zeigen_sich_im_naechsten_Bild_Zoom_und_zurueck() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync(v);
        var (geraet, g) = await GeraetAsync(besitzer, "Büro");
        await using var _ = geraet;
        var app = await VerbindeAsync(besitzer, g);
        // A left click at a quarter of the width, three quarters of the height, and one notch down.
        var p = Stelle(app, fenster, 0.25, 0.75);
        fenster.MouseMove(p);
        fenster.MouseDown(p, MouseButton.Left);
        fenster.MouseUp(p, MouseButton.Left);
        // One notch down, which the device records as -1 in _rad.
        fenster.MouseWheel(p, new Vector(0, -1));
        // The pixel (168, 308) is near the click point (160, 300). The failure message carries the
        // pointer position, colour, point and bounds so a miss can be traced.
        Assert.True(await Erreicht(() => Farbe(app, 168, 308) is ( > 200, < 60, < 60), 10), $"{geraet.Bild.Zeigerstelle} {Farbe(app, 168, 308)} {p} {Feld<Image>(app, "_bild").Bounds}");
        Assert.Equal(-1, Feld<int>(geraet.Bild, "_rad"));
        // Touch: a tap clicks where it lands; two fingers moving apart zoom in, and the view menu's reset zooms out.
        var (t, a, b, c) = (Stelle(app, fenster, 0.75, 0.75), Stelle(app, fenster, 0.4, 0.5), Stelle(app, fenster, 0.6, 0.5), Stelle(app, fenster, 0.8, 0.5));
        fenster.TouchEnd(fenster.TouchBegin(t), t);
        await Bis(() => Farbe(app, 488, 308) is ( > 200, < 60, < 60));
        var (links, rechts) = (fenster.TouchBegin(a), fenster.TouchBegin(b));
        fenster.TouchMove(rechts, c);
        var bild = Feld<Image>(app, "_bild");
        Assert.Equal(2, bild.RenderTransform!.Value.M11, 2);
        fenster.TouchEnd(links, a);
        fenster.TouchEnd(rechts, c);
        // ZoomZuruecksetzen is an Action-typed member, read and invoked the way the view menu's
        // reset runs it.
        Feld<Action>(app, "ZoomZuruecksetzen")();
        Assert.Equal(1, bild.RenderTransform!.Value.M11);
        fenster.Close();
    });

    [Fact]
    public Task D5_Tastatur_tippt_Text_und_sendet_Tasten_mit_gehaltenem_Strg_auch_aus_der_Sondertastenzeile() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync(v);
        var (geraet, g) = await GeraetAsync(besitzer, "Büro");
        await using var _ = geraet;
        var app = await VerbindeAsync(besitzer, g);
        var p = Stelle(app, fenster, 0.5, 0.5);
        fenster.MouseDown(p, MouseButton.Left);
        fenster.MouseUp(p, MouseButton.Left);
        fenster.KeyTextInput("Hallo!");
        // Backspace removes the "!", leaving "Hallo" on the device.
        fenster.KeyPress(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
        fenster.KeyRelease(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
        // Ctrl is held around the C press and released last, so the device receives one
        // combination, compared below with its key report.
        fenster.KeyPress(Key.LeftCtrl, RawInputModifiers.Control, PhysicalKey.ControlLeft, null);
        fenster.KeyPress(Key.C, RawInputModifiers.Control, PhysicalKey.C, "c");
        fenster.KeyRelease(Key.C, RawInputModifiers.Control, PhysicalKey.C, "c");
        fenster.KeyRelease(Key.LeftCtrl, RawInputModifiers.None, PhysicalKey.ControlLeft, null);
        await Bis(() => geraet.Bild.Text == "Hallo" && Taste(geraet) == "Taste 17+67");
        // The special-keys row's Ctrl holds once, for the next key typed in the on-screen keyboard's field.
        Klick(Knopf(app, "Strg"));
        // Setting the on-screen keyboard field to "v" sends that key with the held Ctrl. The
        // device text stays "Hallo", so the v is not typed as text.
        Feld<TextBox>(app, "_tastaturfeld").Text = "v";
        await Bis(() => Taste(geraet) == "Taste 17+86" && geraet.Bild.Text == "Hallo");
        fenster.Close();
    });

    [Fact]
    public Task D10_Zwei_Sitzungen_in_Reitern_Schliessen_beendet_nur_die_eine() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync(v);
        var (buero, b) = await GeraetAsync(besitzer, "Büro");
        await using var _ = buero;
        var (mac, m) = await GeraetAsync(besitzer, "Mac");
        await using var __ = mac;
        var erste = await VerbindeAsync(besitzer, b);
        var zweite = await VerbindeAsync(besitzer, m);
        // A second connect to the same device selects its tab instead of opening another.
        Rufe(besitzer, "DesktopVerbinde", b);
        var reiter = Feld<TabControl>(besitzer, "_desktopReiter");
        // The repeat connect must leave three items and select index 1, the Büro tab opened first.
        Assert.Equal((3, 1), (reiter.Items.Count, reiter.SelectedIndex));
        // The tab shows the device's name and closes with its cross.
        var kopf = (Grid)((TabItem)reiter.Items[1]!).Header!;
        Assert.Equal("Büro", kopf.Children.OfType<TextBlock>().Single().Text);
        Klick(kopf.Children.OfType<Button>().Single());
        // Closing ends only Büro's session on the device and removes its entry, leaving the Mac
        // tab as the single entry.
        await Bis(() => !buero.OffeneSitzungen.Any() && Sitzungen(besitzer).Count == 1);
        Assert.Equal(zweite, Sitzungen(besitzer)[0][0]);
        // The closed tab's App has dropped its session, while the Mac device keeps its own.
        Assert.True(mac.OffeneSitzungen.Any() && Sitzung(erste) is null);
        fenster.Close();
    });

    [Fact]
    public Task D2_Sitzungs_PIN_wird_erfragt_und_nach_falscher_noch_einmal() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync(v);
        var (geraet, g) = await GeraetAsync(besitzer, "Büro");
        await using var _ = geraet;
        geraet.Pin = "4711";
        // Buttons loaded from now on are collected, including those of the PIN prompt.
        var knoepfe = Knoepfe(out var ende);
        using (ende)
        {
            Rufe(besitzer, "DesktopVerbinde", g);
            foreach (var pin in new[] { "1234", "4711" })
            {
                Button? ja = null;
                // Waits for a visible "Verbinden" button. Clearing the list afterwards makes the
                // next round wait for the prompt shown again after the wrong PIN.
                await Bis(() => (ja = knoepfe.LastOrDefault(k => Equals(k.Content, Sprache.T("Verbinden")) && k.IsEffectivelyVisible)) is not null);
                knoepfe.Clear();
                ((StackPanel)ja!.Parent!).Children.OfType<TextBox>().Single().Text = pin;
                Klick(ja);
            }
        }
        // Despite the second prompt, exactly one tab results.
        var app = (App)Sitzungen(besitzer).Single()[0]!;
        await Bis(() => Sitzung(app)?.IstOffen == true);
        fenster.Close();
    });

    [Fact]
    public async Task D3_Dekoder_zeigt_die_Bilder_und_laesst_bei_vollem_Puffer_die_aeltesten_fallen()
    {
        // Runs without a window: the H.264 encoder and DesktopDekoder are used directly.
        var pfad = (await ElvaVik.Codec.OpenH264.OpenH264Beschaffung.StelleSicherAsync()).Pfad!;
        using var kodierer = new H264Kodierer(pfad, 64, 48);
        // Grey levels 20, 21, … as keyframes; the picture's callback holds the decoder after the first one.
        byte[] Paket(int i) => kodierer.Kodiere(Enumerable.Repeat((byte)(20 + i), 64 * 48 * 4).ToArray(), i * 100, true);
        var grau = new List<int>();
        var weiter = new ManualResetEventSlim();
        using var dekoder = new DesktopDekoder((bgra, breite, hoehe) =>
        {
            // Every frame has one grey level, so a single byte of the centre pixel (32, 24) gives
            // its level.
            lock (grau) grau.Add(bgra[(24 * breite + 32) * 4]);
            // Blocks the decoder's callback until weiter is set, so packets sent meanwhile pile up
            // in its queue.
            weiter.Wait();
        });
        dekoder.Dekodiere(Paket(0), 0);
        await Bis(() => { lock (grau) return grau.Count == 1; });
        // 200 more while it is held: the queue keeps the newest 120.
        for (int i = 1; i <= 200; i++) dekoder.Dekodiere(Paket(i), i * 100_000);
        weiter.Set();
        // The 1 held picture plus the 120 queued ones make 121, so packets 1 to 80 are dropped.
        await Bis(() => { lock (grau) return grau.Count == 121; });
        // Lossy coding can shift levels by a few steps, hence the ±3 ranges. grau[1] is packet 81
        // at level 101, and the last entry is packet 200 at level 220.
        Assert.InRange(grau[0], 17, 23);
        Assert.InRange(grau[1], 20 + 81 - 3, 20 + 81 + 3);
        Assert.InRange(grau[^1], 220 - 3, 220 + 3);
    }

    [Fact]
    public Task D6_Tastenkombinationen_nach_Zielsystem_und_Strg_Alt_Entf() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync(v);
        var ausgabe = new StringWriter();
        var (geraet, g) = await GeraetAsync(besitzer, "Mac", ausgabe);
        await using var _ = geraet;
        geraet.Betriebssystem = "macos";
        var app = await VerbindeAsync(besitzer, g);
        await Bis(() => Sitzung(app)!.Zielsystem == "macos");
        // The toolbar's keys menu for a mac: the system helpers first, ⌘ goes as Ctrl.
        var menues = Activator.CreateInstance(typeof(App).GetNestedType("Werkzeugmenues", Alle)!)!;
        var gemeldet = new List<string>();
        Setze(menues, "app", app);
        Setze(menues, "melde", new Action<string>(gemeldet.Add));
        var punkte = ((MenuFlyout)Rufe(menues, "TastenMenue")!).Items.OfType<MenuItem>().ToList();
        // Raising ClickEvent runs the item's handler the way a click would.
        punkte.Single(p => Equals(p.Header, Sprache.T("Terminal öffnen"))).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        punkte.Single(p => Equals(p.Header, Sprache.T("⌘ C (Kopieren)"))).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The terminal helper shows up in the device's output as "Geöffnet: terminal", and the ⌘ C
        // item arrives as the same key report as Ctrl+C in D5.
        await Bis(() => Taste(geraet) == "Taste 17+67" && ausgabe.ToString().Contains("Geöffnet: terminal"));
        // Called with null for both handler arguments.
        Rufe(menues, "StrgAltEntfGeklickt", null, null);
        await Bis(() => Taste(geraet) == "Strg+Alt+Entf");
        // For this target, the last report is the translated "Aktivitätsanzeige öffnen" followed
        // by an ellipsis.
        Assert.Equal(Sprache.T("Aktivitätsanzeige öffnen") + " …", gemeldet[^1]);
        fenster.Close();
    });

    [Fact]
    public Task D7_Zeigerecho_und_Zeigerform_des_Geraets_kommen_an() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync(v);
        var (geraet, g) = await GeraetAsync(besitzer, "Büro");
        await using var _ = geraet;
        var app = await VerbindeAsync(besitzer, g);
        // Moved without this App's mouse: the device's report places the drawn pointer, over its text field as a text cursor.
        Sitzung(app)!.Zeiger(0.5, 0.3);
        await Bis(() => Feld<(double, double)?>(app, "_zeigerstelle") is ( > 0.49 and < 0.51, > 0.29 and < 0.31)
            && Feld<Point>(app, "_zeigerformHot") == new Point(6.4, 6.4));
        fenster.Close();
    });

    [Fact]
    public Task D8_Endfeld_verbindet_neu_oder_kehrt_zur_Liste_zurueck() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync(v);
        var (geraet, g) = await GeraetAsync(besitzer, "Büro");
        await using var _ = geraet;
        var app = await VerbindeAsync(besitzer, g);
        // Kept so the wait below can tell a new session object from the old one.
        var alt = Sitzung(app);
        await geraet.BeendeSitzungenAsync("Wartung am Gerät.");
        // The end reason must appear, visible, in the tab.
        await Bis(() => Im<TextBlock>(app).Any(t => t.Text == "Wartung am Gerät." && t.IsEffectivelyVisible));
        Klick(Knopf(app, "Neu verbinden"));
        await Bis(() => Sitzung(app) != alt && Sitzung(app)?.IstOffen == true);
        await geraet.BeendeSitzungenAsync("Wartung am Gerät.");
        // After the second end, the tab offers a way back to the list; clicking it removes the
        // tab.
        await Bis(() => Knopf(app, "Zur Geräteliste").IsEffectivelyVisible);
        Klick(Knopf(app, "Zur Geräteliste"));
        await Bis(() => Sitzungen(besitzer).Count == 0);
        fenster.Close();
    });

    [Fact]
    public Task D9_Nach_einem_Netzabbruch_verbindet_die_Sitzung_von_selbst_neu() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync(v);
        var (geraet, g) = await GeraetAsync(besitzer, "Büro");
        await using var _ = geraet;
        var app = await VerbindeAsync(besitzer, g);
        var alt = Sitzung(app);
        await geraet.UnterbrecheAsync(TimeSpan.FromMilliseconds(500));
        // No button is clicked, so the new open session object must appear by itself.
        await Bis(() => Sitzung(app) != alt && Sitzung(app)?.IstOffen == true);
        fenster.Close();
    });

    [Fact]
    public Task D11_Verbindungsdetails_zeigen_Weg_Aufloesung_und_Format_und_schliessen_sich_die_Lasche_den_Weg() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync(v);
        var (geraet, g) = await GeraetAsync(besitzer, "Büro");
        await using var _ = geraet;
        var app = await VerbindeAsync(besitzer, g);
        Rufe(app, "DesktopVerbindungsdetails");
        // The details window is kept in _desktopVerbindungsfenster.
        var details = Feld<Window>(app, "_desktopVerbindungsfenster");
        var texte = details.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        // The route text comes from the App's own DesktopText for the relay key, so the check
        // follows the current language.
        var weg = (string)Rufe(app, "DesktopText", "T.Netzweg.Kurz.Relay")!;
        Assert.Contains(weg, texte);
        Assert.Contains("640 × 400", texte);
        Assert.Contains("H.264", texte);
        Klick(details.GetLogicalDescendants().OfType<Button>().First(k => Equals(k.Content, "×")));
        // The × button closes the window and clears the field.
        await Bis(() => Feld<Window?>(app, "_desktopVerbindungsfenster") is null);
        // The phone's pull-down tab names the route once it is pulled open.
        var lasche = (Button)Rufe(app, "LaufbandKnopf")!;
        // Pulls the tab open; the route text must then be visible inside it.
        Feld<Action<bool>>(app, "LascheOffen")(true);
        Assert.Contains(lasche.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith(weg) == true && t.IsVisible);
        fenster.Close();
    });

    /// <summary>
    /// Swallows every packet, so pictures arrive but none ever appears, and it counts the resets.
    /// </summary>
    sealed class StummerDekoder : ILiveDekoder
    {
        public int Neustarts;
        public void Dekodiere(byte[] paket, long zeitUs) { }
        public void Zuruecksetzen() => Neustarts++;
        public void Dispose() { }
    }

    [Fact]
    public Task D12_Bildwache_setzt_den_Dekoder_zurueck_wenn_Bilder_kommen_aber_keins_erscheint() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync(v);
        var (geraet, g) = await GeraetAsync(besitzer, "Büro");
        await using var _ = geraet;
        var dekoder = new StummerDekoder();
        var vorher = App.LiveDekoder;
        // App.LiveDekoder is a static factory used by every tab. It is restored in finally so
        // later tests decode normally.
        App.LiveDekoder = _ => dekoder;
        try
        {
            Rufe(besitzer, "DesktopVerbinde", g);
            var app = (App)Sitzungen(besitzer).Single()[0]!;
            // The picture watch must reset the decoder once while the session stays in place.
            await Bis(() => dekoder.Neustarts == 1);
            Assert.NotNull(Sitzung(app));
        }
        finally { App.LiveDekoder = vorher; }
        fenster.Close();
    });

    [Fact]
    public Task D13_Schutz_und_Sperre_des_Geraets_und_eine_Beitrittsfrage() => Oberflaeche.Laufe(async () =>
    {
        var (besitzer, fenster) = await ArbeitsfensterAsync(v);
        var (geraet, g) = await GeraetAsync(besitzer, "Büro");
        await using var _ = geraet;
        var app = await VerbindeAsync(besitzer, g);
        var (schutz, sperre) = Baender(app);
        var bild = Feld<Image>(app, "_bild");
        await geraet.MeldeSchutzAsync("bankfenster");
        // Protection shows its band and hides the picture by setting its opacity to 0.
        await Bis(() => schutz.IsVisible && bild.Opacity == 0);
        // "frei" lifts protection, after which the lock report shows the lock band while the
        // picture is visible again.
        await geraet.MeldeSchutzAsync("frei");
        await geraet.MeldeSperreAsync(true);
        await Bis(() => !schutz.IsVisible && bild.Opacity == 1 && sperre.IsVisible);
        // Someone from outside the account asks to join; the person in the session lets them in.
        var (katalog, konto) = await v.NeuesKontoAsync();
        geraet.Zustimmung = _ => Task.FromResult(true);
        var knoepfe = Knoepfe(out var ende);
        using (ende)
        {
            // Not awaited yet, because opening waits for the answer given in the running tab.
            var dazu = Fernsitzung.OeffneAsync(v.Adresse, (await katalog.HoleTokenAsync())!, g.HostId, g.Kennung, konto, _ => { },
                () => Task.FromResult<string?>(null), false, _ => { }, CancellationToken.None);
            Button? zulassen = null;
            await Bis(() => (zulassen = knoepfe.FirstOrDefault(k => Equals(k.Content, Sprache.T("Zulassen")))) is not null);
            // The prompt's text names the account asking to join.
            Assert.Contains(((StackPanel)zulassen!.Parent!).Children.OfType<TextBlock>(), t => t.Text == Sprache.T("{0} möchte der Sitzung beitreten.", konto));
            Klick(zulassen);
            // After Zulassen, the second session must open.
            await using var zweite = await dazu;
            Assert.True(zweite.IstOffen);
        }
        fenster.Close();
    });
}
