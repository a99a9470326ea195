/*
 * Tests the family, trusted-contact, abuse-report and pairing-code calls directly through the
 * client API, with no pages. Each test takes fresh accounts and devices from the fixture and
 * checks the broker's answers: per-device rejection maps, FamilienfehlerException reason codes and
 * HTTP errors. AlarmAsync polls, because alarms arrive after the reports that cause them.
 */
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;
using Xunit;

namespace ElvaVik.Probe.Tests;

/// <summary>The family and sharing calls against the broker and device stand-ins on loopback (F1–F4, F6, F7).</summary>
public sealed class FamilieTests(KontoVermittlung v) : IClassFixture<KontoVermittlung>
{
    static readonly CancellationToken Ct = CancellationToken.None;

    static async Task<Familienmeldung> AlarmAsync(DirectoryCatalog katalog, Func<Familienmeldung, bool> passt)
    {
        // Tries up to 100 times, about 10 seconds, and returns the first alarm that matches. The
        // delay sits in the loop's step, so it runs only after a miss. If no alarm matches it
        // throws TimeoutException.
        for (var i = 0; i < 100; i++, await Task.Delay(100))
            if ((await katalog.FamilieAsync(Ct)).Alarme.FirstOrDefault(passt) is { } alarm) return alarm;
        throw new TimeoutException("Kein passender Alarm.");
    }

    [Fact]
    public async Task Einladung_Annahme_Alarm_und_Trennen_aus_dem_Alarm()
    {
        var (besitzer, _, geraet) = await v.KontoMitGeraetAsync("Laptop Oma");
        await using var _ = geraet;
        var (engel, engelMail) = await v.NeuesKontoAsync();
        // An empty Abgelehnt map means the invitation went through for every device named.
        Assert.Empty((await besitzer.FamilieEinladenAsync([geraet.Kennung], engelMail, "Sam", "de", Ct)).Abgelehnt);

        var einladung = Assert.Single((await engel.FamilieAsync(Ct)).Kontakte);
        Assert.True(einladung is { Eingehend: true, Bestaetigt: false, Geraet: "Laptop Oma", Name: "Sam" });
        // A session is opened so the later disconnect has something to end.
        await using var sitzung = await v.OeffneAsync((await besitzer.HoleTokenAsync())!, geraet);
        // Before the guardian accepts, a sensitive window raises no alarm for them.
        await geraet.MeldeSchutzAsync("bankfenster");
        // The "frei" report clears the sensitive state again before the guardian has accepted.
        await geraet.MeldeSchutzAsync("frei");
        Assert.Empty((await engel.FamilieAsync(Ct)).Alarme);

        await engel.FamilieAnnehmenAsync(einladung.Id, "de", Ct);
        // After acceptance the owner's single contact is outgoing, confirmed and carries the time
        // it was confirmed.
        Assert.True(Assert.Single((await besitzer.FamilieAsync(Ct)).Kontakte) is { Eingehend: false, Bestaetigt: true, SeitUtc: not null });
        await geraet.MeldeSchutzAsync("kennwortfeld");
        // Waits for an alarm that is still open, that is, not Beendet.
        var alarm = await AlarmAsync(engel, a => !a.Beendet);
        Assert.Equal(geraet.Kennung, alarm.HostId);

        var ende = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        sitzung.Beendet += grund => ende.TrySetResult(grund);
        await engel.FamilieTrennenAsync(alarm.Id, Ct);
        Assert.Equal("Vom Schutzengel getrennt.", await ende.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // Once the session has ended, the alarm is marked Beendet and records that a disconnect
        // was asked for.
        Assert.True((await AlarmAsync(engel, a => a.Id == alarm.Id && a.Beendet)).TrennenAngefordert);
        // A second disconnect on the ended alarm throws with the reason "beendet".
        Assert.Equal("beendet", (await Assert.ThrowsAsync<FamilienfehlerException>(() => engel.FamilieTrennenAsync(alarm.Id, Ct))).Grund);
        // The owner is no guardian of the device and can't end its session from the alarm.
        Assert.Empty((await besitzer.FamilieAsync(Ct)).Alarme);
    }

    [Fact]
    public async Task Hoechstens_drei_Schutzengel_je_Geraet_ein_abgelehnter_macht_Platz()
    {
        var (besitzer, _, geraet) = await v.KontoMitGeraetAsync("Laptop Oma");
        await using var _ = geraet;
        var (engel, engelMail) = await v.NeuesKontoAsync();
        // Three guardians fill the device.
        foreach (var mail in new[] { engelMail, "b@example.invalid", "c@example.invalid" })
            Assert.Empty((await besitzer.FamilieEinladenAsync([geraet.Kennung], mail, "", "de", Ct)).Abgelehnt);
        // Inviting the same person again adds no fourth.
        Assert.Empty((await besitzer.FamilieEinladenAsync([geraet.Kennung], engelMail, "", "de", Ct)).Abgelehnt);
        // One call names two devices and gets one answer per device: "voll" for the full one and
        // "fehler" for an ID the broker does not know.
        var voll = await besitzer.FamilieEinladenAsync([geraet.Kennung, "999999999"], "d@example.invalid", "", "de", Ct);
        Assert.Equal("voll", voll.Abgelehnt[geraet.Kennung]);
        Assert.Equal("fehler", voll.Abgelehnt["999999999"]);
        // An invalid address fails the whole call with reason "email" instead of a per-device
        // rejection.
        Assert.Equal("email", (await Assert.ThrowsAsync<FamilienfehlerException>(() =>
            besitzer.FamilieEinladenAsync([geraet.Kennung], "kein-mail", "", "de", Ct))).Grund);

        // The guardian removes its only contact, which frees a place for "d".
        await engel.FamilieEntfernenAsync(Assert.Single((await engel.FamilieAsync(Ct)).Kontakte).Id, Ct);
        Assert.Empty((await besitzer.FamilieEinladenAsync([geraet.Kennung], "d@example.invalid", "", "de", Ct)).Abgelehnt);
        // The count stays at three: one guardian left and another came in.
        Assert.Equal(3, (await besitzer.FamilieAsync(Ct)).Kontakte.Count);
    }

    [Fact]
    public async Task Hoechstens_fuenf_Vertrauenskontakte()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        for (var i = 0; i < 5; i++)
            Assert.NotNull((await katalog.CreateTrustedContactAsync("Person " + i, $"p{i}@example.invalid")).EmailData);
        // The same person again is mailed again and takes no new place.
        Assert.NotNull((await katalog.CreateTrustedContactAsync("Person 0", "p0@example.invalid")).EmailData);
        // A sixth distinct person is refused with reason "limit", and five contacts remain.
        Assert.Equal("limit", (await Assert.ThrowsAsync<FamilienfehlerException>(() =>
            katalog.CreateTrustedContactAsync("Person 5", "p5@example.invalid"))).Grund);
        Assert.Equal(5, (await katalog.FamilyStatusAsync()).Affiliation.Kontakte.Count);
    }

    [Fact]
    public async Task Missbrauchsmeldung_nimmt_dem_Konto_das_Geraet_und_hat_ein_Tageslimit()
    {
        var (katalog, _, geraet) = await v.KontoMitGeraetAsync("Laptop Oma");
        await using var _ = geraet;
        var gesperrt = new List<long>();
        // The hook records each access ID that the hub asks to lock on the device.
        geraet.Hub.KontoVorOrtSperren = id => { gesperrt.Add(id); return Task.CompletedTask; };
        // An access ID the hub does not list is answered with reason "fehler".
        Assert.Equal("fehler", (await geraet.Hub.MissbrauchMeldenAsync(4711, Guid.NewGuid().ToString("N"), "1.0.0", Ct)).Grund);
        for (var i = 0; i < 3; i++)
        {
            // From the second round on the device is claimed again, because the previous report
            // took it from the account.
            if (i > 0) await katalog.ClaimAsync(geraet.Kennung, geraet.Identitaet.Kopplungscode);
            var zugang = Assert.Single(await geraet.Hub.KontenAsync());
            // Each accepted report answers (true, "", true), locks that access on the device and
            // leaves the catalog empty.
            Assert.Equal(new Missbrauchsantwort(true, "", true), await geraet.Hub.MissbrauchMeldenAsync(zugang.Id, Guid.NewGuid().ToString("N"), "1.0.0", Ct));
            Assert.Equal(zugang.Id, gesperrt[^1]);
            Assert.Empty(await katalog.FetchAsync());
        }
        // The fourth report is refused with "limit", and the device stays claimed.
        await katalog.ClaimAsync(geraet.Kennung, geraet.Identitaet.Kopplungscode);
        var limit = await geraet.Hub.MissbrauchMeldenAsync(Assert.Single(await geraet.Hub.KontenAsync()).Id, Guid.NewGuid().ToString("N"), "1.0.0", Ct);
        Assert.Equal(new Missbrauchsantwort(false, "limit", false), limit);
        Assert.Single(await katalog.FetchAsync());
    }

    [Fact]
    public async Task Kopplungscode_erneuert_aus_dem_Geraetegeheimnis()
    {
        // A folder of its own keeps the device's identity and its secret file where the test can
        // read them again.
        var ordner = Path.Combine(Path.GetTempPath(), "geraet-" + Guid.NewGuid().ToString("N"));
        var (_, _, geraet) = await v.KontoMitGeraetAsync("Laptop Oma", ordner: ordner);
        await using var _ = geraet;
        var (fremd, _) = await v.NeuesKontoAsync();
        var alt = geraet.Identitaet.Kopplungscode;
        // The way the share page refreshes the code: the identity kept in the folder, registered with the device secret.
        var neu = DeviceIdentity.LoadOrCreate(ordner, null, alt == "NEUCODE2" ? "NEUCODE3" : "NEUCODE2");
        // The registration signs with the secret read from the folder's geraetegeheimnis file and
        // sends the new code to the broker.
        await using (var kopplung = new DirectoryRegistration(v.Adresse, neu, "Laptop Oma",
                         await File.ReadAllTextAsync(Path.Combine(ordner, "geraetegeheimnis")), 0, null, 0, null, _ => false))
            await kopplung.AktualisiereKopplungAsync();
        // After the refresh the old code no longer claims the device, and the new one does.
        await Assert.ThrowsAsync<HttpRequestException>(() => fremd.ClaimAsync(geraet.Kennung, alt));
        await fremd.ClaimAsync(geraet.Kennung, neu.Kopplungscode);
        Assert.Contains(await fremd.FetchAsync(), h => h.HostId == geraet.Kennung);
    }
}
