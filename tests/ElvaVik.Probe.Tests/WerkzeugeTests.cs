/*
 * Exercises the session tools directly on Fernsitzung, without the App: screens, clipboard,
 * sending and fetching files, chat, session actions and device tools. It also covers the own tools
 * file and its path rules. Each test gets a consenting device and an open session from the
 * KontoVermittlung fixture and disposes both with await using. Events become awaitable values
 * through Erste, and progress callbacks go through Melder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ElvaVik.Geraet;
using ElvaVik.Probe.Kern;
using Xunit;

namespace ElvaVik.Probe.Tests;

/// <summary>The session tools against the broker and device stand-ins on loopback (E1–E8), and the own tools file.</summary>
public sealed class WerkzeugeTests(KontoVermittlung v) : IClassFixture<KontoVermittlung>
{
    /// <summary>
    /// Every event awaited through Erste must arrive within these 10 seconds, and the restart loop
    /// also gives up after this time.
    /// </summary>
    static readonly TimeSpan Frist = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Calls back at once on the reporting thread, unlike Progress&lt;T&gt;, which posts through
    /// the captured synchronization context; this lets a callback cancel a send while it is still
    /// reporting.
    /// </summary>
    sealed class Melder(Action<double> melden) : IProgress<double>
    {
        public void Report(double anteil) => melden(anteil);
    }

    /// <summary>A device stand-in and an open session to it, from an account it is in or (with consent) from outside.</summary>
    async Task<(Geraetedienst, Fernsitzung)> VerbindeAsync(bool imKonto = true, TextWriter? druck = null)
    {
        var (katalog, _, geraet) = await v.KontoMitGeraetAsync(imKonto: imKonto, druck: druck);
        geraet.Zustimmung = _ => Task.FromResult(true);
        return (geraet, await v.OeffneAsync((await katalog.HoleTokenAsync())!, geraet));
    }

    static Task<T> Erste<T>(Action<Action<T>> anmelden)
    {
        // Continuations run asynchronously, so the test does not resume on the thread that raised
        // the event; TrySetResult keeps the first value and ignores any later ones.
        var erste = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        anmelden(wert => erste.TrySetResult(wert));
        // The wait fails with a TimeoutException once Frist has passed.
        return erste.Task.WaitAsync(Frist);
    }

    [Fact]
    public async Task Bildschirme_werden_gemeldet_und_gewechselt()
    {
        var (geraet, sitzung) = await VerbindeAsync();
        await using var _ = geraet;
        await using var __ = sitzung;
        // The handler is attached before the request, so the reply cannot slip past it.
        var gemeldet = Erste<(IReadOnlyList<Fernsitzung.Bildschirm> Liste, int Gewaehlt)>(f => sitzung.Bildschirme += f);
        sitzung.BildschirmeAnfordern();
        Assert.Equal([0, 1, 99], (await gemeldet).Liste.Select(b => b.Index));
        Assert.Equal(0, (await gemeldet).Gewaehlt);
        var erster = geraet.Bild;
        gemeldet = Erste<(IReadOnlyList<Fernsitzung.Bildschirm> Liste, int Gewaehlt)>(f => sitzung.Bildschirme += f);
        sitzung.BildschirmWaehlen(1);
        Assert.Equal(1, (await gemeldet).Gewaehlt);
        Assert.NotSame(erster, geraet.Bild);
        sitzung.BildschirmWaehlen(99);
        var (liste, gewaehlt) = await sitzung.HoleBildschirmeAsync();
        // After 99 is chosen, the session reports it as selected, that entry's width is 1280 and
        // the first screen is the main one.
        Assert.Equal((99, 1280, true), (gewaehlt, liste.Single(b => b.Index == 99).Breite, liste[0].Haupt));
    }

    [Fact]
    public async Task Zwischenablage_geht_in_beide_Richtungen()
    {
        var (geraet, sitzung) = await VerbindeAsync();
        await using var _ = geraet;
        await using var __ = sitzung;
        var gemeldet = Erste<(string, string)>(f => sitzung.Steuermeldung += (art, text) => f((art, text)));
        sitzung.AblageSetzen("von hier");
        sitzung.AblageHolen();
        Assert.Equal(("clip-text", "von hier"), await gemeldet);
        gemeldet = Erste<(string, string)>(f => sitzung.Steuermeldung += (art, text) => f((art, text)));
        await geraet.KopiereAsync("von dort");
        Assert.Equal(("clip-text", "von dort"), await gemeldet);
    }

    [Fact]
    public async Task Senden_bricht_ab_setzt_fort_und_legt_gleiche_Namen_daneben()
    {
        var (geraet, sitzung) = await VerbindeAsync();
        await using var _ = geraet;
        await using var __ = sitzung;
        var daten = RandomNumberGenerator.GetBytes(100_000);
        using var abbruch = new CancellationTokenSource();
        // The user cancels once the first piece is through.
        Assert.Equal((false, "Abgebrochen."),
            await sitzung.Dateien.SendeAsync("bericht.pdf", new MemoryStream(daten), daten.Length, new Melder(_ => abbruch.Cancel()), abbruch.Token));
        // An interrupted transfer does not show in the exchange folder listing.
        Assert.Empty(await sitzung.Dateien.ListeAsync());
        var anteile = new List<double>();
        Assert.Equal((true, ""), await sitzung.Dateien.SendeAsync("bericht.pdf", new MemoryStream(daten), daten.Length, new Melder(anteile.Add), default));
        // The resend starts at 16384, the part that arrived before the cancel, and its last report
        // is the full share of 1.0.
        Assert.Equal((16384, 1.0), (sitzung.Dateien.Fortgesetzt, anteile[^1]));
        Assert.Equal(daten, File.ReadAllBytes(Path.Combine(geraet.Austauschordner, "bericht.pdf")));
        // The sender's folder is dropped and the name is taken: the new file lies beside the first.
        Assert.Equal((true, "abgelegt als bericht (2).pdf"),
            await sitzung.Dateien.SendeAsync(@"C:\Temp\bericht.pdf", new MemoryStream(daten[..10]), 10, new Melder(_ => { }), default));
        // A file under a new name starts from byte 0, so nothing is resumed.
        Assert.Equal(0, sitzung.Dateien.Fortgesetzt);
        Assert.Equal(daten[..10], File.ReadAllBytes(Path.Combine(geraet.Austauschordner, "bericht (2).pdf")));
    }

    [Fact]
    public async Task Holen_liest_nur_aus_dem_Austauschordner_und_laesst_sich_abbrechen()
    {
        var (geraet, sitzung) = await VerbindeAsync();
        await using var _ = geraet;
        await using var __ = sitzung;
        var daten = RandomNumberGenerator.GetBytes(40_000);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(geraet.Austauschordner).FullName, "foto.jpg"), daten);
        // geheim.txt lies outside the exchange folder, so the listing shows only foto.jpg.
        File.WriteAllText(Path.Combine(geraet.Ordner, "geheim.txt"), "x");
        Assert.Equal([new Dateiweg.Eintrag("foto.jpg", 40_000)], await sitzung.Dateien.ListeAsync());
        var weg = sitzung.PrimaerpfadFuer(Verbindung.Dateien);
        var ziel = new MemoryStream();
        Assert.Equal((true, ""), await weg.ErhalteAsync("foto.jpg", ziel, new Melder(_ => { }), default));
        Assert.Equal(daten, ziel.ToArray());
        // A name that climbs out of the exchange folder is refused.
        Assert.Equal((false, "Die Datei liegt nicht im Austauschordner."),
            await weg.ErhalteAsync("../geheim.txt", new MemoryStream(), new Melder(_ => { }), default));
        Assert.Equal((false, "Abgebrochen."), await weg.ErhalteAsync("foto.jpg", new MemoryStream(), new Melder(_ => { }), new(true)));
    }

    [Fact]
    public async Task Chat_geht_in_beide_Richtungen_mit_dem_Stand_am_Geraet()
    {
        var druck = new StringWriter();
        var (geraet, sitzung) = await VerbindeAsync(druck: druck);
        await using var _ = geraet;
        await using var __ = sitzung;
        // Only lines that carry a device state count, so the awaited line is the sent one once the
        // device has shown it.
        var angezeigt = Erste<Fernsitzung.Chatzeile>(f => sitzung.Chat += z => { if (z.Stand is not null) f(z); });
        Assert.True(sitzung.SendeChat("Hallo"));
        Assert.Equal(new(true, "Hallo", "angezeigt"), await angezeigt);
        lock (druck) Assert.Contains("Chat: Hallo", druck.ToString());
        var empfangen = Erste<Fernsitzung.Chatzeile>(f => sitzung.Chat += f);
        await geraet.SchreibeAsync("Servus");
        // A line from the device arrives with false and no state.
        Assert.Equal(new(false, "Servus", null), await empfangen);
        Assert.Equal(["Hallo", "Servus"], sitzung.Chatverlauf.Select(z => z.Text));
    }

    [Fact]
    public async Task Sitzungsaktionen_antworten_und_der_Neustart_kommt_zurueck()
    {
        var (geraet, sitzung) = await VerbindeAsync();
        await using var _ = geraet;
        await using var __ = sitzung;
        geraet.Neustartdauer = TimeSpan.FromMilliseconds(300);
        Assert.Contains(await sitzung.HoleSitzungsaktionenAsync(), a => a is { Id: "neustarten", Trennt: true });
        var sperre = Erste<bool>(f => sitzung.SperreGemeldet += f);
        Assert.Equal(new(true, "Das Gerät ist gesperrt."), await sitzung.FuehreSitzungsaktionAsync("sperren"));
        Assert.True(await sperre);
        Assert.False((await sitzung.FuehreSitzungsaktionAsync("zaubern")).Gelungen);

        var ende = Erste<string>(f => sitzung.Beendet += f);
        Assert.True((await sitzung.FuehreSitzungsaktionAsync("neustarten")).Gelungen);
        Assert.Equal("Das Gerät startet neu.", await ende);
        // A restart ends the session with the device's text but still allows it to be taken up
        // again.
        Assert.True(sitzung.WiederaufnahmeErlaubt);
        // The device is back after its restart and takes a new session.
        var token = (await (await v.NeuesKontoAsync()).Katalog.HoleTokenAsync())!;
        // Retries every 200 ms while the device is away; a HttpRequestException is swallowed only
        // until Frist runs out, after which it fails the test.
        for (var bis = DateTime.UtcNow + Frist; ; await Task.Delay(200))
            try
            {
                await using var wieder = await v.OeffneAsync(token, geraet);
                break;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < bis) { }
    }

    [Fact]
    public async Task Werkzeuge_laufen_auf_dem_Geraet_und_Pfadwerkzeuge_nur_im_Konto()
    {
        var (geraet, sitzung) = await VerbindeAsync();
        await using var _ = geraet;
        await using var __ = sitzung;
        Assert.Contains(await sitzung.HoleWerkzeugeAsync(), w => w is { Id: "ip-intern", Kategorie: "Netzwerk", MitAusgabe: true });
        Assert.True(sitzung.EigeneWerkzeugeErlaubt);
        var ip = await sitzung.FuehreWerkzeugAsync("ip-intern");
        Assert.True(ip is { Angenommen: true, Gelungen: true });
        Assert.Contains("127.0.0.1", ip.Ausgabe);
        File.WriteAllText(Path.Combine(geraet.Ordner, "notiz.txt"), "abc");
        // EigeneWerkzeuge.Aktion turns an own tool into an action that runs on the given path, and
        // the three bytes of notiz.txt show as 3 B.
        var inhalt = await sitzung.FuehreWerkzeugAsync(EigeneWerkzeuge.Aktion(new("Ordner", geraet.Ordner, true, "linux")), geraet.Ordner);
        Assert.Contains("notiz.txt · 3 B", inhalt.Ausgabe);
        Assert.False((await sitzung.FuehreWerkzeugAsync("zaubern")).Angenommen);
        // Opening a program on a Windows device is refused.
        var ergebnis = Erste<(string, bool)>(f => sitzung.AktionErgebnis += (name, ok) => f((name, ok)));
        geraet.Betriebssystem = "windows";
        sitzung.Aktion("terminal");
        Assert.Equal(("terminal", false), await ergebnis);

        var (fremdes, fremd) = await VerbindeAsync(imKonto: false);
        await using var ___ = fremdes;
        await using var ____ = fremd;
        // Outside the account no tool that takes a path is offered, own tools are off, and a path
        // tool is refused even when called by its id.
        Assert.DoesNotContain(await fremd.HoleWerkzeugeAsync(), w => w.MitPfad);
        Assert.False(fremd.EigeneWerkzeugeErlaubt);
        Assert.False((await fremd.FuehreWerkzeugAsync("ordner-inhalt", fremdes.Ordner)).Angenommen);
    }

    [Fact]
    public void Eigene_Werkzeuge_werden_gespeichert_gelesen_und_nur_ueber_den_alten_Stand_geaendert()
    {
        // The konto folder does not exist yet; reading a missing file gives an empty list, and
        // appending creates the file.
        var datei = Path.Combine(Directory.CreateTempSubdirectory("eigene").FullName, "konto", "eigenewerkzeuge.json");
        EigenesWerkzeug a = new("Dokumente", @"C:\Users\Public\Documents", false, "windows"), b = new("Home", "/home", true, "linux");
        Assert.Empty(EigeneWerkzeuge.Lesen(datei));
        Assert.True(EigeneWerkzeuge.Anhaengen(datei, a));
        Assert.True(EigeneWerkzeuge.Anhaengen(datei, b));
        Assert.Equal([a, b], EigeneWerkzeuge.Lesen(datei));
        // Ersetzen changes slot 1 only while it still holds b; once it holds Heim, the same call
        // with b fails.
        Assert.True(EigeneWerkzeuge.Ersetzen(datei, 1, b, b with { Name = "Heim" }));
        // Written over a state that has changed meanwhile, nothing is changed.
        Assert.False(EigeneWerkzeuge.Ersetzen(datei, 1, b, a));
        // Speichern compares the stored list with the expected one, [a, b], which no longer
        // matches [a, Heim], and throws instead of writing.
        Assert.Throws<IOException>(() => EigeneWerkzeuge.Speichern(datei, [a, b], [b]));
        EigeneWerkzeuge.Speichern(datei, EigeneWerkzeuge.Laden(datei), [b, a]);
        Assert.Equal([b, a], EigeneWerkzeuge.LesenAsync(datei).Result);
        Assert.True(EigeneWerkzeuge.Anhaengen(datei, a));
        // After [b, a] and one more append there are 3 entries; the loop adds 77 more to reach 80,
        // and the next append is refused.
        for (var i = 3; i < 80; i++) EigeneWerkzeuge.Anhaengen(datei, a);
        Assert.False(EigeneWerkzeuge.Anhaengen(datei, a));
        File.WriteAllText(datei, "{kaputt");
        // For broken JSON, Laden gives an empty list while Lesen throws.
        Assert.Empty(EigeneWerkzeuge.Laden(datei));
        Assert.ThrowsAny<JsonException>(() => EigeneWerkzeuge.Lesen(datei));
        Assert.NotEqual(EigeneWerkzeuge.KontoDatei("http://127.0.0.1:5080", "a@example.invalid"),
            EigeneWerkzeuge.KontoDatei("http://127.0.0.1:5080", "b@example.invalid"));
    }

    [Theory]
    [InlineData("windows", @"C:\Users\Public", true)]
    [InlineData("windows", @"\\server\freigabe\ordner", true)]
    [InlineData("windows", "/home", false)]
    [InlineData("windows", @"C:\a|b", false)]
    [InlineData("linux", "/home/alex", true)]
    [InlineData("macos", "Users/alex", false)]
    [InlineData("ios", "/home", false)]
    public void Pfade_passen_zum_Zielsystem(string system, string pfad, bool gueltig)
    {
        // Windows wants a drive or UNC path without |, linux an absolute path, a relative path
        // fails for macos, and ios is refused even with an absolute path.
        Assert.Equal(gueltig, EigeneWerkzeuge.PfadGueltig(pfad, system));
        Assert.Equal(gueltig, EigeneWerkzeuge.Gueltig(new("Name", pfad, false, system)));
        Assert.False(EigeneWerkzeuge.Gueltig(new(" ", pfad, false, system)));
    }
}
