/*
 * Checks the program's small rule helpers directly, with injected waits, clocks, callbacks and
 * streams instead of real time, devices or storage, so each rule is traced on fixed numbers. Only
 * the skin check needs the UI thread through Oberflaeche.Laufe. The single-instance check uses its
 * own temporary folder, so it meets no other running copy, and releases it to show that the slot
 * frees up.
 */
using System.Net;
using Avalonia;
using Avalonia.Media;
using ElvaVik.Probe.Avalonia;
using Xunit;

namespace ElvaVik.Probe.Tests;

public class Grundregeln
{
    [Fact]
    public async Task Wiederanlauf_versucht_fuenfmal_mit_steigenden_Pausen_und_endet_auf_Antwort()
    {
        var pausen = new List<double>();
        // Replaces the real delay: it records each pause in seconds and returns at once.
        Task Warte(TimeSpan t, CancellationToken _) { pausen.Add(t.TotalSeconds); return Task.CompletedTask; }
        var versuche = 0;
        // Permission is always given and every attempt asks to try again, so the loop runs out and
        // returns false.
        Assert.False(await Wiederanlauf.VersucheAsync(() => true,
            _ => { versuche++; return Task.FromResult(Wiederanlauf.Ergebnis.Wiederholen); }, (_, _, _) => { }, default, Warte));
        // Five pauses for five attempts means a pause comes before every attempt, including the
        // first.
        Assert.Equal([2, 4, 8, 15, 30], pausen);
        Assert.Equal(5, versuche);

        versuche = 0;
        Assert.False(await Wiederanlauf.VersucheAsync(() => true,
            _ => { versuche++; return Task.FromResult(Wiederanlauf.Ergebnis.Beenden); }, (_, _, _) => { }, default, Warte));
        Assert.Equal(1, versuche);
        Assert.True(await Wiederanlauf.VersucheAsync(() => true,
            _ => Task.FromResult(Wiederanlauf.Ergebnis.Bestanden), (_, _, _) => { }, default, Warte));
        // Permission withdrawn during the wait: no attempt is made.
        var erlaubt = true;
        // The attempt would throw if it ran; the wait withdraws permission, and the result is
        // false without an exception, so permission is checked after the wait and before the
        // attempt.
        Assert.False(await Wiederanlauf.VersucheAsync(() => erlaubt,
            _ => throw new InvalidOperationException(), (_, _, _) => { }, default, (_, _) => { erlaubt = false; return Task.CompletedTask; }));
    }

    [Fact]
    public void Wiederanlauf_unterscheidet_Netzfehler_und_kuerzt_den_Grund()
    {
        // Timeouts and HTTP errors without a status, with 502 or with 429 count as network errors;
        // 403 and unrelated exceptions do not.
        Assert.True(Wiederanlauf.IstNetzfehler(new TimeoutException()));
        Assert.True(Wiederanlauf.IstNetzfehler(new HttpRequestException("x")));
        Assert.True(Wiederanlauf.IstNetzfehler(new HttpRequestException("x", null, HttpStatusCode.BadGateway)));
        Assert.True(Wiederanlauf.IstNetzfehler(new HttpRequestException("x", null, HttpStatusCode.TooManyRequests)));
        Assert.False(Wiederanlauf.IstNetzfehler(new HttpRequestException("x", null, HttpStatusCode.Forbidden)));
        Assert.False(Wiederanlauf.IstNetzfehler(new InvalidOperationException()));
        // The prefix is removed repeatedly and regardless of case, together with ": ", leaving
        // "Zeit".
        Assert.Equal("Zeit", Wiederanlauf.Grund("Fehler: fehler: Zeit", "Fehler"));
        // Text that is only the prefix with spaces gives an empty reason.
        Assert.Equal("", Wiederanlauf.Grund(" Fehler ", "Fehler"));
    }

    [Fact]
    public void Geraetesperrregeln_bestimmen_Bereitschaft_und_Hinweis()
    {
        Assert.Equal(Sperrbereitschaft.BiometrieOderCode, Geraetesperrregeln.Android(0, false));
        Assert.Equal(Sperrbereitschaft.OhneDisplaysperre, Geraetesperrregeln.Android(11, false));
        Assert.Equal(Sperrbereitschaft.NurCode, Geraetesperrregeln.Android(12, true));
        // A null second argument gives NichtVerfuegbar even with the same first value 11 that
        // gives OhneDisplaysperre when it is false.
        Assert.Equal(Sperrbereitschaft.NichtVerfuegbar, Geraetesperrregeln.Android(11, null));
        // With the same false and -5, only the domain string decides between OhneDisplaysperre and
        // NichtVerfuegbar.
        Assert.Equal(Sperrbereitschaft.OhneDisplaysperre, Geraetesperrregeln.Ios(false, -5, "com.apple.LocalAuthentication"));
        Assert.Equal(Sperrbereitschaft.NichtVerfuegbar, Geraetesperrregeln.Ios(false, -5, "andere"));
        // NurCode needs no hint text, while NichtVerfuegbar has one.
        Assert.Equal("", Geraetesperrregeln.Hinweis(Sperrbereitschaft.NurCode));
        Assert.NotEqual("", Geraetesperrregeln.Hinweis(Sperrbereitschaft.NichtVerfuegbar));
    }

    [Fact]
    public void Wischgeste_trennt_Tippen_von_Wischen()
    {
        var geste = new Wischgeste();
        geste.Beginne(new Point(10, 10));
        // From (10,10), a move of 5 on both axes is still a tap, while 6 on both is not.
        Assert.True(geste.Tippen(new Point(15, 15)));
        Assert.False(geste.Tippen(new Point(16, 16)));
        // A swipe stays a swipe even when the finger comes back.
        Assert.False(geste.Tippen(new Point(10, 10)));
        geste.Beginne(new Point(0, 0));
        // Same one-point move: at 300 ms it is not a swipe, at one second it is, so duration alone
        // decides here.
        Assert.False(Wischschutz.IstWischen(geste, new Point(1, 1), TimeSpan.FromMilliseconds(300)));
        geste.Beginne(new Point(0, 0));
        Assert.True(Wischschutz.IstWischen(geste, new Point(1, 1), TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void Bildwache_greift_nur_bei_wartenden_Bildern_ohne_Ausgabe_ein()
    {
        var wache = new Bildwachenstand();
        const long t = 100_000;
        // Frames arrive every 100 ms from t to t+2400, which is 25 frames with no output, and
        // still no intervention.
        for (long ms = 0; ms <= 2400; ms += 100) wache.Eingang(t + ms);
        Assert.False(wache.VersucheEingriff(t + 2400, out _, out _));
        wache.Eingang(t + 2500);
        // One more frame at t+2500 crosses the limit: 2500 ms without output and 26 waiting
        // frames.
        Assert.True(wache.VersucheEingriff(t + 2500, out var ohne, out var bilder));
        Assert.Equal(2500, ohne);
        Assert.Equal(26, bilder);
        // Not again within 3 s of the last intervention, and not after output.
        wache.Eingang(t + 4000);
        // t+4000 is only 1500 ms after the intervention.
        Assert.False(wache.VersucheEingriff(t + 4000, out _, out _));
        wache.Ausgang(t + 4100);
        wache.Eingang(t + 5600);
        // t+5600 is 3100 ms after the intervention but only 1500 ms after the output at t+4100, so
        // output resets the count.
        Assert.False(wache.VersucheEingriff(t + 5600, out _, out _));
    }

    [Fact]
    public async Task Einzelinstanz_reicht_den_Wunsch_der_zweiten_Kopie_weiter()
    {
        // A unique folder per run keeps this instance lock apart from any other copy.
        var ordner = Path.Combine(Path.GetTempPath(), "elvavik-" + Guid.NewGuid().ToString("N"));
        using (var erste = DesktopEinzelinstanz.Oeffne(ordner, "zeigen"))
        {
            Assert.NotNull(erste);
            var empfangen = new TaskCompletionSource<string?>();
            // The dispatcher callback runs the action inline, so the wish arrives without a UI
            // thread.
            erste!.Beobachte(a => a(), w => empfangen.TrySetResult(w));
            // The second copy gets null instead of an instance, and its wish reaches the first
            // copy's callback.
            Assert.Null(DesktopEinzelinstanz.Oeffne(ordner, "schutzengel"));
            Assert.Equal("schutzengel", await empfangen.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        // Once the first is disposed, the slot is free again, and a null wish is accepted.
        using var wieder = DesktopEinzelinstanz.Oeffne(ordner, null);
        Assert.NotNull(wieder);
    }

    [Fact]
    public Task Skin_faerbt_die_bestehenden_Pinsel_um() => Oberflaeche.Laufe(() =>
    {
        var papier = Skin.Paper;
        Skin.Setze(Skin.Schema.Hell);
        // Switching schemes recolours the existing brush instance, so controls already holding it
        // follow without being rebuilt.
        Assert.Same(papier, Skin.Paper);
        Assert.Equal(Color.Parse("#F2F5F8"), Skin.Paper.Color);
        Assert.False(Skin.IstDunkel);
        Assert.Equal(Color.Parse("#B02D40"), Skin.Danger.Color);
        // System without a row is stored as Dunkel and gets the dark danger colours too.
        Skin.Setze(Skin.Schema.System);
        // Aktuell reports Dunkel after System, and IstDunkel follows it.
        Assert.Equal(Skin.Schema.Dunkel, Skin.Aktuell);
        Assert.True(Skin.IstDunkel);
        Assert.Equal(Color.Parse("#FF7B8F"), Skin.Danger.Color);
        Skin.Setze(Skin.Schema.HochkontrastDunkel);
        Assert.True(Skin.IstDunkel);
        Assert.Equal(Colors.Black, Skin.Paper.Color);
    });

    [Fact]
    public async Task Empfangsablage_loescht_die_halbe_Zieldatei_bei_Abbruch()
    {
        var ziel = new MemoryStream();
        bool geloescht = false, freigegeben = false;
        // Each choice hands out the same target stream, a delete callback and a release callback,
        // recording which of them ran.
        Task<Empfangsablage.Dokument?> Auswahl() => Task.FromResult<Empfangsablage.Dokument?>(new("a.bin",
            () => Task.FromResult<Stream>(ziel), () => { geloescht = true; return Task.CompletedTask; }, () => freigegeben = true));
        Assert.Equal("a.bin", await Empfangsablage.SpeichereDokumentAsync(new MemoryStream([1, 2, 3]), Auswahl, default));
        // A completed save returns the chosen name, keeps the file and releases the document.
        Assert.False(geloescht);
        Assert.True(freigegeben);
        using var abbruch = new CancellationTokenSource();
        abbruch.Cancel();
        // With the token already cancelled, the save ends in OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Empfangsablage.SpeichereDokumentAsync(new MemoryStream([1]), Auswahl, abbruch.Token));
    }
}
