using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;
using ElvaVik.Probe.Kern.GoogleHandy;
using Xunit;

namespace ElvaVik.Probe.Tests;

/// <summary>The account calls of the client library and the core against the broker stand-in (jobs B1-B10).</summary>
public sealed class KontoTests(KontoVermittlung v) : IClassFixture<KontoVermittlung>
{
    private const string Neu = "Neues-Kennwort-22";

    [Fact]
    public async Task Anmeldung_mit_Kennwort_gelingt_nur_mit_dem_richtigen()
    {
        // The fixture hands back a signed-in catalog as well as the address; this test only needs
        // the address and builds its own catalogs.
        var (_, email) = await v.NeuesKontoAsync();
        using var richtig = new DirectoryCatalog(v.Adresse, email, KontoVermittlung.Kennwort);
        // A new account has no devices, so a successful fetch returns an empty list; a wrong
        // password instead surfaces as an HttpRequestException carrying 401.
        Assert.Empty(await richtig.FetchAsync());
        Assert.False(string.IsNullOrEmpty(await richtig.HoleTokenAsync()));
        using var falsch = new DirectoryCatalog(v.Adresse, email, "Falsches-Kennwort-1");
        var fehler = await Assert.ThrowsAsync<HttpRequestException>(() => falsch.FetchAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, fehler.StatusCode);
    }

    [Fact]
    public async Task Registrierung_braucht_eine_frische_Menschpruefung_und_eine_neue_Adresse()
    {
        // A random address per run keeps the registration from colliding with accounts left by
        // earlier runs.
        var email = $"neu-{Guid.NewGuid():N}@example.invalid";
        using var katalog = new DirectoryCatalog(v.Adresse, email, KontoVermittlung.Kennwort);
        // With an empty key the refusal reports the check as missing (Fehlt true), unlike the
        // reused key further down, which reports Fehlt false.
        Assert.True((await Assert.ThrowsAsync<MenschpruefungException>(() => katalog.RegisterAccountAsync(null, default, ""))).Fehlt);

        var pruefer = new Menschpruefer();
        // VorbereitenAsync runs before the first NimmAsync here, while later calls use a new
        // Menschpruefer straight away, so both orders must yield a usable key.
        await pruefer.VorbereitenAsync(v.Adresse);
        var schluessel = await pruefer.NimmAsync(v.Adresse);
        await katalog.RegisterAccountAsync("Alex", default, schluessel);
        Assert.Empty(await katalog.FetchAsync());

        // A used key counts as expired; a second account for the address is refused.
        Assert.False((await Assert.ThrowsAsync<MenschpruefungException>(() => katalog.RegisterAccountAsync(null, default, schluessel))).Fehlt);
        // A fresh key gets past the human check, so the 409 that follows can only come from the
        // address already having an account.
        var doppelt = await Assert.ThrowsAsync<HttpRequestException>(async () =>
            await katalog.RegisterAccountAsync(null, default, await new Menschpruefer().NimmAsync(v.Adresse)));
        Assert.Equal(HttpStatusCode.Conflict, doppelt.StatusCode);
    }

    [Fact]
    public async Task Kennwort_vergessen_setzt_es_mit_dem_gedruckten_Code()
    {
        var (alt, email) = await v.NeuesKontoAsync();
        // The request for a reset code needs no password, so the catalog is built with an empty
        // one and disposed right after.
        using (var anfrage = new DirectoryCatalog(v.Adresse, email, ""))
            await anfrage.FordereKennwortcodeAnAsync(default, await new Menschpruefer().NimmAsync(v.Adresse));
        var code = v.Code("Kennwortcode", email);
        Assert.NotNull(code);

        // An unknown address gets the same answer, and no code.
        var fremd = $"fremd-{Guid.NewGuid():N}@example.invalid";
        using (var anfrage = new DirectoryCatalog(v.Adresse, fremd, ""))
            await anfrage.FordereKennwortcodeAnAsync(default, await new Menschpruefer().NimmAsync(v.Adresse));
        Assert.Null(v.Code("Kennwortcode", fremd));

        using var katalog = new DirectoryCatalog(v.Adresse, email, Neu);
        // The wrong code is chosen to differ from the real one: if the code is "000000" the test
        // sends "111111", otherwise "000000".
        await Assert.ThrowsAsync<HttpRequestException>(() => katalog.SetzeKennwortMitCodeAsync(code == "000000" ? "111111" : "000000", default));
        await katalog.SetzeKennwortMitCodeAsync(code!, default);
        Assert.Empty(await katalog.FetchAsync());
        // After the reset, the session that signed in with the old password is revoked, and the
        // old password no longer signs in.
        await Assert.ThrowsAsync<AnmeldungWiderrufenException>(() => alt.FetchAsync());
        using var altesKennwort = new DirectoryCatalog(v.Adresse, email, KontoVermittlung.Kennwort);
        await Assert.ThrowsAsync<HttpRequestException>(() => altesKennwort.FetchAsync());
    }

    [Fact]
    public async Task Kennwortwechsel_meldet_alle_anderen_Anmeldungen_ab()
    {
        var (hier, email) = await v.NeuesKontoAsync();
        using var dort = new DirectoryCatalog(v.Adresse, email, KontoVermittlung.Kennwort);
        await dort.FetchAsync();
        // A wrong current password is refused with the server's own message passed through as the
        // exception message.
        var fehler = await Assert.ThrowsAsync<HttpRequestException>(() => hier.AendereKennwortAsync("Falsches-Kennwort-1", Neu));
        Assert.Equal("Das bisherige Kennwort stimmt nicht.", fehler.Message);

        // AendereKennwortAsync returns the new token, and the catalog takes it over, so its own
        // next fetch still works while the second session is revoked.
        var token = await hier.AendereKennwortAsync(KontoVermittlung.Kennwort, Neu);
        Assert.Equal(token, await hier.HoleTokenAsync());
        Assert.Empty(await hier.FetchAsync());
        await Assert.ThrowsAsync<AnmeldungWiderrufenException>(() => dort.FetchAsync());
        using var neu = new DirectoryCatalog(v.Adresse, email, Neu);
        Assert.Empty(await neu.FetchAsync());
    }

    [Fact]
    public async Task Ueberall_abmelden_widerruft_jede_Anmeldung_und_meldet_es()
    {
        var (hier, email) = await v.NeuesKontoAsync();
        using var dort = new DirectoryCatalog(v.Adresse, email, KontoVermittlung.Kennwort);
        var token = (await dort.HoleTokenAsync())!;
        // Before the sign-out the second session's token is reported valid, so the later false is
        // caused by AbmeldenUeberallAsync.
        Assert.True(await Zugangspruefung.GiltAsync(v.Adresse, token));

        // Interlocked keeps the count correct if the static Widerrufen event is raised from
        // another thread.
        var meldungen = 0;
        Action gemeldet = () => Interlocked.Increment(ref meldungen);
        Zugangspruefung.Widerrufen += gemeldet;
        try
        {
            await hier.AbmeldenUeberallAsync();
            Assert.False(await Zugangspruefung.GiltAsync(v.Adresse, token));
            // The sign-out itself raises no event; each catalog reports the revocation only when
            // its next fetch hits it, which gives 0 before the fetches and 2 after.
            Assert.Equal(0, meldungen);
            await Assert.ThrowsAsync<AnmeldungWiderrufenException>(() => hier.FetchAsync());
            await Assert.ThrowsAsync<AnmeldungWiderrufenException>(() => dort.FetchAsync());
            Assert.Equal(2, meldungen);
        }
        finally { Zugangspruefung.Widerrufen -= gemeldet; }
        // An unreachable address answers null rather than false, so callers can tell "no answer"
        // from "revoked".
        Assert.Null(await Zugangspruefung.GiltAsync("http://127.0.0.1:1", token));
    }

    [Fact]
    public async Task Konto_loeschen_braucht_das_Kennwort_oder_ohne_Kennwort_die_Adresse()
    {
        var (katalog, email) = await v.NeuesKontoAsync();
        // A wrong password in both arguments is refused, and the account stays usable for the real
        // deletion that follows.
        await Assert.ThrowsAsync<HttpRequestException>(() => katalog.KontoLoeschenAsync("Falsches-Kennwort-1", "Falsches-Kennwort-1"));
        await katalog.KontoLoeschenAsync(KontoVermittlung.Kennwort, KontoVermittlung.Kennwort);
        await Assert.ThrowsAsync<AnmeldungWiderrufenException>(() => katalog.FetchAsync());
        using var wieder = new DirectoryCatalog(v.Adresse, email, KontoVermittlung.Kennwort);
        await Assert.ThrowsAsync<HttpRequestException>(() => wieder.FetchAsync());

        var google = await GoogleSignIn.SignInAsync(v.Adresse, "google", TimeSpan.FromSeconds(30), false, default);
        using var ohneKennwort = new DirectoryCatalog(v.Adresse, google.Token);
        // Without a password, a foreign address is refused; the accepted call passes the account's
        // own address upper-cased and, in the first argument, with a leading space, so the
        // comparison must ignore case and surrounding space.
        await Assert.ThrowsAsync<HttpRequestException>(() => ohneKennwort.KontoLoeschenAsync("", "jemand@example.invalid"));
        await ohneKennwort.KontoLoeschenAsync(" " + google.Username.ToUpperInvariant(), google.Username.ToUpperInvariant());
        await Assert.ThrowsAsync<AnmeldungWiderrufenException>(() => ohneKennwort.FetchAsync());
    }

    [Fact]
    public async Task Google_und_Microsoft_melden_ohne_Browser_an()
    {
        // ProbeAsync reports whether the broker offers the sign-in and under which provider name;
        // that name is then passed to SignInAsync.
        var (unterstuetzt, anbieter) = await GoogleSignIn.ProbeAsync(v.Adresse, default);
        Assert.True(unterstuetzt);
        var google = await GoogleSignIn.SignInAsync(v.Adresse, anbieter!, TimeSpan.FromSeconds(30), false, default);
        Assert.Contains("@", google.Username);
        using (var katalog = new DirectoryCatalog(v.Adresse, google.Token))
            Assert.Empty(await katalog.FetchAsync());

        Assert.NotNull(await MicrosoftHandy.ClientIdAsync(v.Adresse));
        var microsoft = await MicrosoftHandy.SignInAsync(v.Adresse, default);
        // The Google and Microsoft sign-ins must end in two different accounts, each able to fetch
        // its own empty list.
        Assert.NotEqual(google.Username, microsoft.Username);
        using (var katalog = new DirectoryCatalog(v.Adresse, microsoft.Token))
            Assert.Empty(await katalog.FetchAsync());
    }

    [Fact]
    public async Task Token_laeuft_ab_und_wird_vorher_erneuert()
    {
        // A separate broker with a two-second token lifetime keeps the test short; it is disposed
        // in finally so its resources go even when an assertion fails.
        var kurz = new KontoVermittlung(TimeSpan.FromSeconds(2));
        await kurz.InitializeAsync();
        try
        {
            var (katalog, _) = await kurz.NeuesKontoAsync();
            var alt = (await katalog.HoleTokenAsync())!;
            var ablauf = Anmeldungserneuerung.Ablauf(alt);
            // The expiry read from the token must lie between now and three seconds ahead, which
            // covers the two-second lifetime plus slack.
            Assert.InRange((ablauf!.Value - DateTime.UtcNow).TotalSeconds, 0, 3);
            // A string that does not decode as a token yields null instead of throwing.
            Assert.Null(Anmeldungserneuerung.Ablauf("kein.token"));

            // Renewal as the program does it at start: POST api/auth/renew with the token.
            await Task.Delay(1100);
            // The renewal is sent by hand with the old token as bearer, and the new token is read
            // from the "token" property of the JSON reply.
            using var http = new HttpClient { BaseAddress = new Uri(kurz.Adresse + "/") };
            using var anfrage = new HttpRequestMessage(HttpMethod.Post, "api/auth/renew");
            anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", alt);
            using var antwort = await http.SendAsync(anfrage);
            antwort.EnsureSuccessStatusCode();
            var neu = JsonDocument.Parse(await antwort.Content.ReadAsStringAsync()).RootElement.GetProperty("token").GetString()!;
            // The wait of 1.1 seconds before renewing is what lets the renewed expiry come out
            // strictly later than the old one.
            Assert.True(Anmeldungserneuerung.Ablauf(neu) > ablauf);

            while (DateTime.UtcNow < ablauf.Value.AddSeconds(1)) await Task.Delay(100);
            // An expired token surfaces as AnmeldungAbgelaufenException, not as revocation, while
            // the renewed token still fetches.
            await Assert.ThrowsAsync<AnmeldungAbgelaufenException>(() => katalog.FetchAsync());
            using var erneuert = new DirectoryCatalog(kurz.Adresse, neu);
            Assert.Empty(await erneuert.FetchAsync());
        }
        finally { await kurz.DisposeAsync(); }
    }

    [Fact]
    public async Task Telefonnummer_wird_mit_dem_gedruckten_Code_bestaetigt()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        using var pruefung = new Telefonpruefung(v.Adresse, (await katalog.HoleTokenAsync())!);
        // A new account starts with the same Telefonstand that storing a number returns, and
        // malformed input is refused with the error code "nummer".
        Assert.Equal(new Telefonstand(true, false), await pruefung.HoleStandAsync(default));
        Assert.Equal("nummer", (await Assert.ThrowsAsync<TelefonpruefungProtokollException>(
            () => pruefung.HinterlegeNummerAsync("keine Nummer", default))).Fehlercode);

        // A random seven-digit tail keeps the number fresh on every run, so no cooldown left from
        // an earlier run applies.
        var nummer = "+43 660 " + Random.Shared.Next(1000000, 9999999);
        Assert.Equal(new Telefonstand(true, false), await pruefung.HinterlegeNummerAsync(nummer, default));
        var code = v.Code("Telefoncode", nummer.Replace(" ", ""))!;
        // Sending the same number again straight away is refused with "cooldown".
        Assert.Equal("cooldown", (await Assert.ThrowsAsync<TelefonpruefungProtokollException>(
            () => pruefung.HinterlegeNummerAsync(nummer, default))).Fehlercode);
        // A wrong code is not an error; it comes back as a state with Geprueft false, while the
        // right one sets it true.
        Assert.False((await pruefung.BestaetigeAsync(code == "000000" ? "111111" : "000000", default)).Geprueft);
        Assert.True((await pruefung.BestaetigeAsync(code, default)).Geprueft);
        Assert.True((await pruefung.HoleStandAsync(default)).Geprueft);
        // Once used, the code is refused as "abgelaufen".
        Assert.Equal("abgelaufen", (await Assert.ThrowsAsync<TelefonpruefungProtokollException>(
            () => pruefung.BestaetigeAsync(code, default))).Fehlercode);

        // Five wrong codes block the code; an invalid token is an expired sign-in.
        var (zweiter, _) = await v.NeuesKontoAsync();
        using var gesperrt = new Telefonpruefung(v.Adresse, (await zweiter.HoleTokenAsync())!);
        await gesperrt.HinterlegeNummerAsync(nummer, default);
        var richtig = v.Code("Telefoncode", nummer.Replace(" ", ""))!;
        // Four wrong attempts still pass; the fifth is the one refused with "gesperrt".
        for (var i = 0; i < 4; i++) await gesperrt.BestaetigeAsync(richtig == "000000" ? "111111" : "000000", default);
        Assert.Equal("gesperrt", (await Assert.ThrowsAsync<TelefonpruefungProtokollException>(
            () => gesperrt.BestaetigeAsync(richtig == "000000" ? "111111" : "000000", default))).Fehlercode);
        // "a.b.c" has the shape of a token but is not valid, and the phone check treats it as an
        // expired sign-in.
        using var ohneAnmeldung = new Telefonpruefung(v.Adresse, "a.b.c");
        await Assert.ThrowsAsync<AnmeldungAbgelaufenException>(() => ohneAnmeldung.HoleStandAsync(default));
    }

    [Fact]
    public async Task Mailadresse_wird_mit_dem_gedruckten_Code_bestaetigt()
    {
        var (katalog, email) = await v.NeuesKontoAsync();
        // A new account reports its own address as unconfirmed, ready to send and with a
        // confirmation deadline still ahead.
        var stand = await katalog.MailstandAsync(default);
        Assert.Equal(email, stand.Email);
        Assert.False(stand.Bestaetigt);
        Assert.True(stand.VersandBereit);
        Assert.True(stand.Frist > DateTime.UtcNow);

        await katalog.MailcodeAnfordernAsync(default);
        var code = v.Code("Mailcode", email)!;
        // A second request right after the first is refused with 429.
        Assert.Equal(HttpStatusCode.TooManyRequests,
            (await Assert.ThrowsAsync<HttpRequestException>(() => katalog.MailcodeAnfordernAsync(default))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Assert.ThrowsAsync<HttpRequestException>(
            () => katalog.MailcodeBestaetigenAsync(code == "000000" ? "111111" : "000000", default))).StatusCode);
        await katalog.MailcodeBestaetigenAsync(code, default);
        stand = await katalog.MailstandAsync(default);
        Assert.True(stand.Bestaetigt);
        Assert.Null(stand.Frist);
        Assert.Equal(HttpStatusCode.Conflict,
            (await Assert.ThrowsAsync<HttpRequestException>(() => katalog.MailcodeBestaetigenAsync(code, default))).StatusCode);
    }
}
