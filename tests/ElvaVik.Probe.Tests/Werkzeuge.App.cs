/*
 * Drives the session tools end to end through the App, inside Oberflaeche.Laufe. Each test gets a
 * consenting device and an account from the KontoVermittlung fixture and opens a session. It puts
 * the session into a fresh App through its private fields, builds the toolbar in a shown window
 * and wires the tools. Then it works menus, buttons and windows as a user would. Private members
 * are reached by reflection with Alle. The entries of a button's menu come from the App's
 * Untermenues table through Punkte. Ende closes the window, then disposes the session and the
 * device.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using ElvaVik.Geraet;
using ElvaVik.Probe.Avalonia;
using ElvaVik.Probe.Kern;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;
using static ElvaVik.Probe.Tests.Bedienung;

namespace ElvaVik.Probe.Tests;

/// <summary>
/// The session tools (E1–E10) through the App as the session joins them: its toolbar with the menus and rings the
/// program shows, on a session to the device stand-in, against the broker stand-in on loopback.
/// </summary>
[Collection("Sprache")]
public sealed class WerkzeugeApp(KontoVermittlung v) : IClassFixture<KontoVermittlung>
{
    const BindingFlags Alle = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// Every wait in these tests polls its condition through Erreicht with the same argument, so
    /// changing it here changes them all.
    /// </summary>
    static Task<bool> Bis(Func<bool> erfuellt) => Erreicht(erfuellt, 20);

    sealed record Lauf(Geraetedienst Geraet, StringWriter Druck, Fernsitzung Sitzung, App App, Panel Leiste, Window Fenster, List<string> Meldungen,
        string Konto);

    /// <summary>A device stand-in, a session to it, and an App holding that session with its tools wired and its
    /// toolbar shown, as a session tab has them.</summary>
    async Task<Lauf> VerbindeAsync(bool imKonto = true)
    {
        App.Desktop = true;
        App.Vermittlung = v.Adresse;
        var druck = new StringWriter();
        var (katalog, konto, geraet) = await v.KontoMitGeraetAsync(imKonto: imKonto, druck: druck);
        // The device always consents, so a session from outside the account opens without a
        // prompt.
        geraet.Zustimmung = _ => Task.FromResult(true);
        var sitzung = await v.OeffneAsync((await katalog.HoleTokenAsync())!, geraet, konto, imKonto);
        var app = new App();
        Setze(app, "_sitzung", sitzung);
        Setze(app, "_konto", konto);
        var meldungen = new List<string>();
        Action<string> melde = meldungen.Add;
        // Werkzeugleiste gets the keyboard button and the same melde sink that
        // WerkzeugeAnschliessen gets later, so every message the App reports ends up in Meldungen.
        var leiste = (Panel)Rufe(app, "Werkzeugleiste", Rufe(app, "Tastaturknopf"), melde)!;
        // The theme gives the window the layer the tools' flyouts open in.
        var fenster = new Window { Width = 1400, Styles = { new FluentTheme() }, Content = new StackPanel { Children = { leiste, Feld<Border>(app, "_rahmen") } } };
        fenster.Show();
        Rufe(app, "WerkzeugeAnschliessen", sitzung, melde);
        return new(geraet, druck, sitzung, app, leiste, fenster, meldungen, konto);
    }

    static async Task Ende(Lauf l)
    {
        // Closes the window first, then disposes the session before the device it talks to.
        l.Fenster.Close();
        await l.Sitzung.DisposeAsync();
        await l.Geraet.DisposeAsync();
    }

    /// <summary>
    /// Single fails the test when a name is missing from the toolbar or appears twice on it.
    /// </summary>
    static Button Knopf(Lauf l, string name) => l.Leiste.Children.OfType<Button>().Single(k => k.Name == name);

    /// <summary>The entries a toolbar button offers in its overflow entry and on the tool wheel.</summary>
    static Task<IReadOnlyList<App.Unterpunkt>> Punkte(Button knopf)
    {
        // Untermenues is the App's static table from each control to a factory for its entries;
        // the factory runs on every call, so each call sees the current state, such as a new check
        // mark.
        var tabelle = (ConditionalWeakTable<Control, Func<Task<IReadOnlyList<App.Unterpunkt>>>>)typeof(App).GetField("Untermenues", Alle)!.GetValue(null)!;
        return tabelle.TryGetValue(knopf, out var holen) ? holen() : throw new InvalidOperationException(knopf.Name);
    }

    /// <summary>
    /// Matches by containment rather than equality, because a chosen entry's title carries a
    /// leading check mark; the text goes through Sprache.T so the match works in the current
    /// language.
    /// </summary>
    static App.Unterpunkt Punkt(IReadOnlyList<App.Unterpunkt> punkte, string text) => punkte.Single(p => p.Titel.Contains(Sprache.T(text)));


    static List<Window> Ausgaben(Lauf l) => Feld<List<Window>>(l.App, "_ausgabefenster");

    static string Text(Window ausgabe) => ausgabe.GetLogicalDescendants().OfType<SelectableTextBlock>().Single().Text!;

    static bool Gedruckt(Lauf l, string zeile)
    {
        // The captured device output is read under a lock on the writer, since the device can
        // write to it while the test polls.
        lock (l.Druck) return l.Druck.ToString().Contains(zeile);
    }

    [Fact]
    public Task E1_Bildschirmmenue_waehlt_den_zweiten_und_alle_Bildschirme() => Oberflaeche.Laufe(async () =>
    {
        var l = await VerbindeAsync();
        var knopf = Knopf(l, "BildschirmKnoepfe");
        // The screen list arrives asynchronously; the first item of the _bildschirme tuple must
        // become a list of three screens before a choice is made.
        Assert.True(await Bis(() => Feld<ITuple>(l.App, "_bildschirme")[0] is IReadOnlyList<Fernsitzung.Bildschirm> { Count: 3 }));
        var erster = l.Geraet.Bild;
        Punkt(await Punkte(knopf), Sprache.T("Bildschirm {0}", 2)).Tun();
        // Switching screens gives the device a new picture object, so reference inequality shows
        // that the switch reached it.
        Assert.True(await Bis(() => !ReferenceEquals(erster, l.Geraet.Bild)));
        var punkte = await Punkte(knopf);
        Assert.StartsWith("✓ ", Punkt(punkte, Sprache.T("Bildschirm {0}", 2)).Titel);
        Punkt(punkte, "Alle Bildschirme in einem Bild").Tun();
        // Choosing all screens in one picture makes the session report 99 as the selected index.
        Assert.Equal(99, (await l.Sitzung.HoleBildschirmeAsync()).Item2);
        await Ende(l);
    });

    [Fact]
    public Task E2_Zwischenablage_kommt_an_gleicht_sich_selbst_ab_und_wird_geholt() => Oberflaeche.Laufe(async () =>
    {
        var l = await VerbindeAsync();
        var ablage = l.Fenster.Clipboard!;
        // "von dort" and "von hier" both have 8 characters, so each arrival produces this same
        // message.
        var uebernommen = Sprache.T("Zwischenablage übernommen ({0} Zeichen)", 8);
        await l.Geraet.KopiereAsync("von dort");
        Assert.True(await Bis(() => l.Meldungen.Contains(uebernommen)));
        Assert.Equal("von dort", await ablage.TryGetTextAsync());
        // After the poller's first look, which only takes what is there, text copied here goes over by itself.
        await Task.Delay(600);
        await ablage.SetTextAsync("von hier");
        Assert.True(await Bis(() => l.Geraet.Ablage == "von hier"));
        // Holen pulls the device clipboard on demand; it now holds "von hier", so the same
        // 8-character message appears a second time and the local clipboard keeps that text.
        Punkt(await Punkte(Knopf(l, "VollbildExtras")), "Holen").Tun();
        Assert.True(await Bis(() => l.Meldungen.Count(m => m == uebernommen) == 2));
        Assert.Equal("von hier", await ablage.TryGetTextAsync());
        await Ende(l);
    });

    [Fact]
    public Task E3_Senden_zeigt_den_Fortschritt_bricht_ab_und_setzt_fort() => Oberflaeche.Laufe(async () =>
    {
        var l = await VerbindeAsync();
        var pfad = Path.Combine(Directory.CreateTempSubdirectory("senden").FullName, "gross.bin");
        File.WriteAllBytes(pfad, RandomNumberGenerator.GetBytes(30_000_000));
        // The file as the picker or a drop hands it over.
        IStorageFile Datei() => (IStorageFile)Activator.CreateInstance(
            typeof(IStorageFile).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!, new FileInfo(pfad))!;
        Action<string> melde = l.Meldungen.Add;
        // The private send method is called directly and not awaited yet, so the test can watch
        // _uebBalken and press _uebKnopf while the send runs.
        var senden = (Task)Rufe(l.App, "SendeEineDateiAsync", Datei(), l.Sitzung, melde)!;
        Assert.True(await Bis(() => Feld<ProgressBar>(l.App, "_uebBalken").Value > 0));
        Klick(Feld<Button>(l.App, "_uebKnopf"));
        await senden;
        Assert.Equal(Sprache.T("Nicht gesendet: {0}", Sprache.T("Abgebrochen.")), l.Meldungen[^1]);
        // The second send of the same file resumes. The expected text is the success message
        // followed by the resume note with its last character cut off, so a prefix match accepts
        // any resume offset.
        await (Task)Rufe(l.App, "SendeEineDateiAsync", Datei(), l.Sitzung, melde)!;
        Assert.StartsWith("✓ " + Sprache.T("Gesendet: {0}", "gross.bin") + Sprache.T(" (fortgesetzt ab {0})", "")[..^1], l.Meldungen[^1]);
        // The device's copy must match byte for byte, which shows that the resumed part joined the
        // first part correctly.
        Assert.Equal(File.ReadAllBytes(pfad), File.ReadAllBytes(Path.Combine(l.Geraet.Austauschordner, "gross.bin")));
        await Ende(l);
    });

    [Fact]
    public Task E4_Holen_legt_bei_gleichem_Namen_daneben_ab_und_oeffnet_den_Ordner_drueben() => Oberflaeche.Laufe(async () =>
    {
        var l = await VerbindeAsync();
        var ordner = Directory.CreateTempSubdirectory("empfangen").FullName;
        var vorher = App.Ablageordner;
        App.Ablageordner = ordner;
        try
        {
            // A local file of the same name already exists, which forces the fetched file to be
            // stored beside it.
            File.WriteAllText(Path.Combine(ordner, "bericht.pdf"), "schon da");
            var daten = RandomNumberGenerator.GetBytes(40_000);
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(l.Geraet.Austauschordner).FullName, "bericht.pdf"), daten);
            var dateien = await Punkte(Knopf(l, "FileTransferButton"));
            Assert.Single((await Punkt(dateien, "Datei holen").Kinder!()).Punkte).Tun();
            Assert.True(await Bis(() => l.Meldungen.LastOrDefault()?.StartsWith('✓') == true));
            // The name clash gives bericht (2).pdf, and the existing file stays as it was.
            Assert.EndsWith(Path.Combine(ordner, "bericht (2).pdf"), l.Meldungen[^1]);
            Assert.Equal(daten, File.ReadAllBytes(Path.Combine(ordner, "bericht (2).pdf")));
            Assert.Equal(["bericht (2).pdf", "bericht.pdf"], Directory.GetFiles(ordner).Select(Path.GetFileName).Order());
            // The last entry of the file menu opens the exchange folder on the device, and the
            // device reports this in its printed output.
            dateien[^1].Tun();
            Assert.True(await Bis(() => Gedruckt(l, "Austauschordner geöffnet")));
        }
        finally
        {
            App.Ablageordner = vorher;
        }
        await Ende(l);
    });

    [Fact]
    public Task E5_Chat_meldet_eine_neue_Nachricht_und_sendet_aus_seinem_Fenster() => Oberflaeche.Laufe(async () =>
    {
        var l = await VerbindeAsync();
        await l.Geraet.SchreibeAsync("Servus");
        Assert.True(await Bis(() => l.Meldungen.Contains(Sprache.T("Neue Nachricht: {0}", "Servus"))));
        Klick(Knopf(l, "ChatButton"));
        var chat = Feld<Window>(l.App, "_chatFenster");
        chat.GetLogicalDescendants().OfType<TextBox>().Single().Text = "Hallo";
        // The send button is the only button in the chat window whose content is plain text.
        Klick(chat.GetLogicalDescendants().OfType<Button>().Single(k => k.Content is string));
        Assert.True(await Bis(() => Gedruckt(l, "Chat: Hallo")));
        Assert.True(await Bis(() => chat.GetLogicalDescendants().OfType<TextBlock>().Count(t => t.Text is "Servus" or "Hallo") == 2));
        chat.Close();
        await Ende(l);
    });

    [Fact]
    public Task E6_Sitzungsaktion_fragt_erst_und_meldet_die_Antwort() => Oberflaeche.Laufe(async () =>
    {
        var l = await VerbindeAsync();
        // Sperren opens a confirmation submenu instead of acting at once; its first entry cancels
        // and the second confirms.
        var frage = await Punkt(await Punkte(Knopf(l, "SystemExtras")), "Sperren").Kinder!();
        Assert.Equal(Sprache.T("Sperren") + "?", frage.Titel);
        Assert.Equal(Sprache.T("Abbrechen"), frage.Punkte[0].Titel);
        frage.Punkte[1].Tun();
        Assert.True(await Bis(() => l.Meldungen.Contains("Das Gerät ist gesperrt.")));
        Assert.True(l.Geraet.Bild.Gesperrt);
        await Ende(l);
    });

    [Fact]
    public Task E7_Werkzeuge_zeigen_ihre_Ausgabe_kopiert_in_hoechstens_acht_Fenstern() => Oberflaeche.Laufe(async () =>
    {
        var l = await VerbindeAsync();
        (await Punkte(Knopf(l, "WerkzeugMenues"))).Single(p => p.Beschreibung == "Systeminformationen").Tun();
        // The system information tool ran once; its output window must show the processor count of
        // the machine running the test.
        Assert.True(await Bis(() => Ausgaben(l).Count == 1));
        var erstes = Ausgaben(l)[0];
        Assert.Contains(Environment.ProcessorCount + " Prozessoren", Text(erstes));
        var ip = Knopf(l, "InfoMenue");
        // Eight more runs of the IP tool follow, each started only once the button is enabled
        // again after the previous run.
        for (var i = 0; i < 8; i++)
        {
            Klick(ip);
            Assert.True(await Bis(() => ip.IsEnabled));
        }
        // There are nine outputs in all, yet only eight windows remain and the first is gone: the
        // oldest window gives way to the newest.
        Assert.Equal(8, Ausgaben(l).Count);
        Assert.DoesNotContain(erstes, Ausgaben(l));
        Assert.Contains("127.0.0.1", Text(Ausgaben(l)[^1]));
        Assert.Equal(Text(Ausgaben(l)[^1]), await l.Fenster.Clipboard!.TryGetTextAsync());
        foreach (var f in Ausgaben(l).ToArray()) f.Close();
        await Ende(l);
    });

    [Fact]
    public Task E8_Eigene_Werkzeuge_auflisten_anlegen_verschieben_entfernen() => Oberflaeche.Laufe(async () =>
    {
        var l = await VerbindeAsync();
        // This is the own tools file for this broker and account; it is deleted in finally so that
        // later tests start without own tools.
        var datei = EigeneWerkzeuge.KontoDatei(v.Adresse, l.Konto);
        try
        {
            File.WriteAllText(Path.Combine(l.Geraet.Ordner, "notiz.txt"), "abc");
            // Two own tools are set up, one on the device's folder and one on /tmp; the three
            // bytes of notiz.txt are what the listing shows as 3 B.
            EigenesWerkzeug ordner = new("Ordner", l.Geraet.Ordner, true, "linux"), tausch = new("Tausch", "/tmp", false, "linux");
            EigeneWerkzeuge.Anhaengen(datei, ordner);
            var eigene = Knopf(l, "CustomMenue");
            var punkte = await Punkte(eigene);
            Assert.Equal(["Ordner", Sprache.T("Werkzeug anlegen")], punkte.Select(p => p.Titel));
            var seite = await punkte[0].Kinder!();
            Punkt(seite.Punkte, "Inhalt auflisten").Tun();
            Assert.True(await Bis(() => Ausgaben(l).Any(f => f.Title == "Ordner" && Text(f).Contains("notiz.txt · 3 B"))));
            // The form of a new tool.
            var felder = new List<Control>();
            // Every control that loads while the handler is attached is recorded, which is how the
            // form's text boxes and buttons are found; disposing the handler stops the recording.
            using (Control.LoadedEvent.AddClassHandler<Control>((feld, _) => felder.Add(feld)))
            {
                punkte[1].Tun();
                Assert.True(await Bis(() => felder.OfType<TextBox>().Count() == 2));
            }
            felder.OfType<TextBox>().First().Text = tausch.Name;
            felder.OfType<TextBox>().Last().Text = tausch.Path;
            Klick(felder.OfType<Button>().Single(k => Equals(k.Content, Sprache.T("Speichern"))));
            Assert.Equal([ordner, tausch], EigeneWerkzeuge.Lesen(datei));
            Punkt((await (await Punkte(eigene))[1].Kinder!()).Punkte, "Nach oben").Tun();
            Assert.Equal([tausch, ordner], EigeneWerkzeuge.Lesen(datei));
            var entfernen = await Punkt((await (await Punkte(eigene))[0].Kinder!()).Punkte, "Entfernen").Kinder!();
            // In this confirmation the first entry removes the tool, which leaves only ordner in
            // the file.
            entfernen.Punkte[0].Tun();
            Assert.Equal([ordner], EigeneWerkzeuge.Lesen(datei));
            // At most 80: then there is nothing more to add.
            while (EigeneWerkzeuge.Anhaengen(datei, tausch)) { }
            // With the file full, the add entry at the end of the menu is shown as inactive.
            Assert.False((await Punkte(eigene))[^1].Aktiv);
        }
        finally
        {
            File.Delete(datei);
            foreach (var f in Ausgaben(l).ToArray()) f.Close();
            await Ende(l);
        }
    });

    [Fact]
    public Task E8_Ausserhalb_des_Kontos_sagen_die_eigenen_Werkzeuge_warum_es_keine_gibt() => Oberflaeche.Laufe(async () =>
    {
        var l = await VerbindeAsync(imKonto: false);
        // Outside the account the own tools menu has no entries at all; instead, one output window
        // says why.
        Assert.Empty(await Punkte(Knopf(l, "CustomMenue")));
        var grund = Sprache.T((string)typeof(App).GetField("EigeneNurKonto", Alle)!.GetValue(null)!);
        Assert.Equal(grund, Text(Assert.Single(Ausgaben(l))));
        Ausgaben(l)[0].Close();
        await Ende(l);
    });

    [Fact]
    public Task E9_Werkzeugrad_zeigt_nach_dem_Schliessen_wieder_seine_Kacheln() => Oberflaeche.Laufe(async () =>
    {
        var leiste = new WrapPanel();
        foreach (var titel in new[] { "Tasten", "Dateien", "Chat" })
            leiste.Children.Add(new Button { Content = new StackPanel { Children = { new TextBlock { Text = titel } } } });
        // Laufband takes the toolbar and hands back its show, hide and open-check delegates
        // through three out parameters, which Invoke writes into this array.
        object?[] werte = [leiste, null, null, null];
        var huelle = (Border)typeof(App).GetMethod("Laufband", Alle)!.Invoke(new App(), werte)!;
        var (zeigen, verstecken, offen) = ((Action)werte[1]!, (Action)werte[2]!, (Func<bool>)werte[3]!);
        var fenster = new Window { Width = 420, Height = 800, Content = new Panel { Children = { huelle } } };
        fenster.Show();
        var flaeche = (Canvas)((StackPanel)huelle.Child!).Children[0];
        zeigen();
        // The tiles fade in, so at least one must become visible with an opacity above 0.9.
        Assert.True(await Bis(() => flaeche.Children.Any(k => k.IsVisible && k.Opacity > 0.9)));
        verstecken();
        Assert.True(await Bis(() => !huelle.IsVisible));
        zeigen();
        // Showing again is immediate for the hull and the canvas, but the tiles must also fade
        // back in, and that is what this test guards.
        Assert.True(offen() && huelle.IsVisible && flaeche.IsVisible);
        Assert.True(await Bis(() => flaeche.Children.Any(k => k.IsVisible && k.Opacity > 0.9)));
        fenster.Close();
    });

    [Fact]
    public Task E10_Vollbild_wechselt_und_das_Bildschirmfoto_wird_gespeichert() => Oberflaeche.Laufe(async () =>
    {
        var l = await VerbindeAsync();
        var voll = Knopf(l, "FullscreenButton");
        Klick(voll);
        Assert.Equal(WindowState.FullScreen, l.Fenster.WindowState);
        Klick(voll);
        Assert.Equal(WindowState.Normal, l.Fenster.WindowState);
        // A 64 by 40 bitmap gives the screenshot something to save.
        Feld<Image>(l.App, "_bild").Source = new WriteableBitmap(new PixelSize(64, 40), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        Klick(Knopf(l, "FotoButton"));
        // The path is whatever follows the message prefix; the prefix length comes from formatting
        // the message with an empty argument.
        var pfad = l.Meldungen[^1][(Sprache.T("Bildschirmfoto gespeichert: {0}", "").Length)..];
        Assert.True(File.Exists(pfad));
        File.Delete(pfad);
        await Ende(l);
    });
}
