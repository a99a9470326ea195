/*
 * Drives remote sessions end to end against the test broker and a device service on loopback, with
 * no window involved. Each test gets a fresh account with one running device from the class
 * fixture and opens sessions through it. It then either feeds input and decodes the received H.264
 * pictures, watches session events, or lets the device end, interrupt or gate the session. Events
 * are caught with Erwarte, which subscribes before the triggering call so a quick report is not
 * missed, and every wait is bounded by Frist.
 */
using System.Threading.Channels;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Codec.OpenH264;
using ElvaVik.Geraet;
using ElvaVik.Probe.Avalonia;
using ElvaVik.Probe.Kern;
using Xunit;

namespace ElvaVik.Probe.Tests;

/// <summary>The remote session against the broker and device stand-ins on loopback (D1–D3, D7–D9, D13).</summary>
public sealed class SitzungTests(KontoVermittlung v) : IClassFixture<KontoVermittlung>
{
    /// <summary>
    /// Upper bound for every wait in these tests, so a missing event or picture fails with a
    /// timeout instead of hanging the run.
    /// </summary>
    static readonly TimeSpan Frist = TimeSpan.FromSeconds(30);

    /// <summary>A running device stand-in, in the new account's devices or outside them, and that account's token.</summary>
    async Task<(Geraetedienst Geraet, string Token)> GeraetAsync(bool imKonto = true)
    {
        // The middle item is discarded; only the catalog, for the account's token, and the running
        // device are needed.
        var (katalog, _, geraet) = await v.KontoMitGeraetAsync(imKonto: imKonto);
        return (geraet, (await katalog.HoleTokenAsync())!);
    }

    static async Task<T> Erwarte<T>(Action<Action<T>> anmelden)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
        // thread that raises the session event.
        var gemeldet = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult ignores every report after the first, so a handler that stays attached
        // after the wait has no further effect.
        anmelden(wert => gemeldet.TrySetResult(wert));
        // Throws a TimeoutException once Frist passes without a report.
        return await gemeldet.Task.WaitAsync(Frist);
    }

    [Fact]
    public async Task Sitzung_zeigt_das_erste_Bild_und_Eingaben_erscheinen_in_einem_spaeteren_Bild()
    {
        var (geraet, token) = await GeraetAsync();
        await using var _ = geraet;
        await using var sitzung = await v.OeffneAsync(token, geraet);
        Assert.True(sitzung.IstOffen);
        // Unbounded, so the Bild handler never blocks or drops a packet while the test is still
        // decoding earlier ones.
        var bilder = Channel.CreateUnbounded<EncodedFrame>();
        sitzung.Bild += bild => bilder.Writer.TryWrite(bild);
        await using var dekoder = new OpenH264VideoDecoder((await OpenH264Beschaffung.StelleSicherAsync()).Pfad!);
        await dekoder.InitializeAsync(new());

        // Reads packets in arrival order and decodes each one until a decoded picture passes the
        // check. When the deadline passes, ReadAllAsync throws OperationCanceledException out of
        // the loop rather than returning false.
        async Task<bool> ZeigtAsync(Func<DecodedFrame, bool> passt)
        {
            using var frist = new CancellationTokenSource(Frist);
            await foreach (var paket in bilder.Reader.ReadAllAsync(frist.Token))
            {
                using var bild = await dekoder.DecodeAsync(paket);
                // A null result means this packet gave no picture yet, so the loop moves on to the
                // next packet.
                if (bild is not null && passt(bild)) return true;
            }
            return false;
        }

        // The first picture must arrive at the device screen's size, 640 by 400.
        Assert.True(await ZeigtAsync(bild => (bild.Width, bild.Height) == (640, 400)));
        // A left click at a quarter of the width, three quarters of the height leaves a red mark there.
        sitzung.Klick(0.25, 0.75, true);
        sitzung.Klick(0.25, 0.75, false);
        sitzung.Tippe("Hallo");
        Assert.True(await ZeigtAsync(bild =>
        {
            // The click lands at 0.25 × 640 = 160 and 0.75 × 400 = 300, and the probed pixel is
            // (168, 308). In BGRA order, o + 2 is red, o + 1 green and o blue, so the check asks
            // for strong red with little green and blue.
            int o = 308 * bild.Stride + 168 * 4;
            return bild.Bgra32[o + 2] > 200 && bild.Bgra32[o + 1] < 60 && bild.Bgra32[o] < 60;
        }));
        Assert.Equal("Hallo", geraet.Bild.Text);
        // After a clean run, the receive statistics must count packets and delivered pictures with
        // no missing packets.
        Assert.True(sitzung.Empfangsmesswerte is { Pakete: > 0, GelieferteBilder: > 0, FehlendePakete: 0 });
    }

    [Fact]
    public async Task Zeigerecho_Zeigerform_System_Schutz_Sperre_und_Beitrittsfrage_kommen_an()
    {
        var (geraet, token) = await GeraetAsync();
        await using var _ = geraet;
        geraet.Betriebssystem = "macos";
        await using var sitzung = await v.OeffneAsync(token, geraet);
        Assert.Equal("macos", sitzung.Zielsystem);

        // Both handlers are attached before ZielzeigerAnfordern, so even an immediate reply is
        // caught.
        var stelle = Erwarte<(double, double)>(f => sitzung.ZielzeigerGemeldet += (x, y) => f((x, y)));
        var form = Erwarte<string>(f => sitzung.ZielzeigerformGemeldet += f);
        sitzung.ZielzeigerAnfordern();
        Assert.Equal((0.5, 0.5), await stelle);
        // Only the leading fields of the reported shape string are compared.
        Assert.StartsWith("16;16;1;1;96;", await form);
        // Over the text field the pointer takes the text shape.
        stelle = Erwarte<(double, double)>(f => sitzung.ZielzeigerGemeldet += (x, y) => f((x, y)));
        form = Erwarte<string>(f => sitzung.ZielzeigerformGemeldet += f);
        sitzung.Zeiger(0.5, 0.3);
        // The echo is accepted when the summed coordinate difference stays below 0.01.
        Assert.Equal((0.5, 0.3), await stelle, (a, b) => Math.Abs(a.Item1 - b.Item1) + Math.Abs(a.Item2 - b.Item2) < 0.01);
        Assert.StartsWith("16;16;8;8;96;", await form);

        var system = Erwarte<string>(f => sitzung.SystemGemeldet += f);
        await sitzung.SystemErfragenAsync();
        Assert.Equal("macos", await system);

        var schutz = Erwarte<Schutzmeldung>(f => sitzung.SchutzstandGemeldet += f);
        await geraet.MeldeSchutzAsync("bankfenster");
        // The same completed task is awaited twice; both reads return the one report.
        Assert.Equal(("bankfenster", true), ((await schutz).Grund, (await schutz).Gesperrt));
        Assert.Equal("bankfenster", sitzung.Schutzstand?.Grund);
        var sperre = Erwarte<bool>(f => sitzung.SperreGemeldet += f);
        await geraet.MeldeSperreAsync(true);
        Assert.True(await sperre);

        // A second caller needs the running session's consent.
        string? gefragt = null;
        // Refusing makes the second OeffneAsync fail with the refusal message, and the callback
        // receives the joining account's name.
        sitzung.DazuFrage = wer => { gefragt = wer; return Task.FromResult(false); };
        var absage = await Assert.ThrowsAsync<InvalidOperationException>(() => v.OeffneAsync(token, geraet));
        Assert.Equal(("alex@example.invalid", "Die laufende Sitzung lässt niemanden dazu."), (gefragt, absage.Message));
        // Once the callback allows it, a second session opens beside the first.
        sitzung.DazuFrage = _ => Task.FromResult(true);
        await using var zweite = await v.OeffneAsync(token, geraet);
        Assert.True(zweite.IstOffen);
    }

    [Fact]
    public async Task Aufbau_fragt_PIN_und_Zustimmung_und_sagt_bei_falscher_oder_fehlender_PIN_ab()
    {
        // imKonto false places the device outside the account, so after the PIN the device itself
        // must consent.
        var (geraet, token) = await GeraetAsync(imKonto: false);
        await using var _ = geraet;
        geraet.Pin = "4711";
        var texte = new List<string>();
        var falsch = await Assert.ThrowsAsync<InvalidOperationException>(() => v.OeffneAsync(token, geraet, pin: "0000", texte: texte));
        Assert.Equal("Die PIN war dreimal falsch.", falsch.Message);
        // Every try with the wrong PIN fails. The first two failures are reported as texts, and
        // the third ends in the exception, hence exactly two texts.
        Assert.Equal(2, texte.Count(t => t == "Die PIN stimmt nicht."));
        Assert.Equal("Keine PIN eingegeben.", (await Assert.ThrowsAsync<InvalidOperationException>(() => v.OeffneAsync(token, geraet))).Message);
        // With the right PIN the person here decides, since the device is outside the account.
        Assert.Equal("Am Gerät abgelehnt.", (await Assert.ThrowsAsync<InvalidOperationException>(() => v.OeffneAsync(token, geraet, pin: "4711"))).Message);
        // The device consents only for this test's account.
        geraet.Zustimmung = konto => Task.FromResult(konto == "alex@example.invalid");
        texte.Clear();
        await using var sitzung = await v.OeffneAsync(token, geraet, pin: "4711", texte: texte);
        Assert.True(sitzung.IstOffen);
        // The progress texts include the wait for confirmation at the device.
        Assert.Contains("Warte auf Bestätigung am Gerät …", texte);
    }

    [Fact]
    public async Task Geraet_beendet_mit_Grund_und_Wiederanlauf_versucht_nichts()
    {
        var (geraet, token) = await GeraetAsync();
        await using var _ = geraet;
        await using var sitzung = await v.OeffneAsync(token, geraet);
        // Ending from the device marks the session as separated by its owner, which forbids
        // resuming.
        var ende = Erwarte<string>(f => sitzung.Beendet += f);
        await geraet.BeendeSitzungenAsync("Wartung am Gerät.");
        Assert.Equal("Wartung am Gerät.", await ende);
        Assert.Equal((false, true, false, "Wartung am Gerät."),
            (sitzung.IstOffen, sitzung.VomBesitzerGetrennt, sitzung.WiederaufnahmeErlaubt, sitzung.Endgrund));
        int versuche = 0;
        // The condition is false from the start, so VersucheAsync returns false without calling
        // the attempt even once.
        Assert.False(await Wiederanlauf.VersucheAsync(() => !sitzung.VomBesitzerGetrennt,
            _ => { versuche++; return Task.FromResult(Wiederanlauf.Ergebnis.Bestanden); }, (_, _, _) => { }, CancellationToken.None));
        Assert.Equal(0, versuche);
    }

    [Fact]
    public async Task Abgerissene_Verbindung_ist_ein_Netzfehler_und_Wiederanlauf_verbindet_neu()
    {
        var (geraet, token) = await GeraetAsync();
        await using var _ = geraet;
        var sitzung = await v.OeffneAsync(token, geraet);
        var ende = Erwarte<string>(f => sitzung.Beendet += f);
        // The device goes offline for 300 ms. The returned task is kept as zurueck and serves
        // below as the pause before the second attempt.
        var zurueck = geraet.UnterbrecheAsync(TimeSpan.FromMilliseconds(300));
        await ende;
        // A dropped connection, unlike an end from the device, leaves resumption allowed.
        Assert.Equal((false, true), (sitzung.VomBesitzerGetrennt, sitzung.WiederaufnahmeErlaubt));

        // The first try meets the device offline: a network error, so the next try follows once it is back.
        var fehler = new List<Exception>();
        Fernsitzung? neu = null;
        int pausen = 0;
        // The pause delegate completes the first pause at once, so the first attempt meets the
        // offline device; every later pause waits for zurueck.
        Assert.True(await Wiederanlauf.VersucheAsync(() => !sitzung.VomBesitzerGetrennt, async _ =>
            {
                // A failure classified as a network error is retried, and any other failure ends
                // the loop.
                try { neu = await v.OeffneAsync(token, geraet); return Wiederanlauf.Ergebnis.Bestanden; }
                catch (Exception ex) { fehler.Add(ex); return Wiederanlauf.IstNetzfehler(ex) ? Wiederanlauf.Ergebnis.Wiederholen : Wiederanlauf.Ergebnis.Beenden; }
            }, (_, _, _) => { }, CancellationToken.None, (_, _) => pausen++ == 0 ? Task.CompletedTask : zurueck));
        // Exactly one attempt failed, and it failed with an HttpRequestException.
        Assert.IsType<HttpRequestException>(Assert.Single(fehler));
        Assert.True(neu!.IstOffen);
        await neu.DisposeAsync();
        // The first session was opened without await using, so it is disposed here.
        await sitzung.DisposeAsync();
    }
}
