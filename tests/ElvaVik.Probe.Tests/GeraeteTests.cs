/*
 * Tests the device side of the broker: claiming and unclaiming with pairing codes, profile storage
 * with ETag concurrency, device pictures with conditional GET and access checks, and signalling to
 * a running device over the SignalR hub. NeuesGeraetAsync gives each test a newly registered
 * device in a new temp folder, so no test sees another's state.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Geraet;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace ElvaVik.Probe.Tests;

/// <summary>The device jobs against the broker and device stand-ins: claiming, profile, pictures, the hub (C1-C11).</summary>
public sealed class GeraeteTests(KontoVermittlung v) : IClassFixture<KontoVermittlung>
{
    /// <summary>A device registered over HTTP only, with a fresh ID and pairing code.</summary>
    private async Task<DirectoryRegistration> NeuesGeraetAsync()
    {
        // A new folder each time, so LoadOrCreate makes a fresh identity.
        var identitaet = DeviceIdentity.LoadOrCreate(Path.Combine(Path.GetTempPath(), "geraet-" + Guid.NewGuid().ToString("N")), null);
        // Each device gets a random secret.
        var geraet = new DirectoryRegistration(v.Adresse, identitaet, "Testgerät", Guid.NewGuid().ToString("N"), 0, null, 0, null, _ => false);
        // Registers the pairing code with the broker; claims made before this have nothing to
        // match.
        await geraet.AktualisiereKopplungAsync();
        return geraet;
    }

    [Fact]
    public async Task Geraetestandin_ist_online_und_beantwortet_update_suchen_ueber_den_Hub()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        var geraet = await v.StarteGeraetAsync("Küche");
        await katalog.ClaimAsync(geraet.Kennung, geraet.Identitaet.Kopplungscode);
        var host = Assert.Single(await katalog.FetchAsync());
        Assert.True(host.IsOnline);
        Assert.Equal(("Küche", geraet.Kennung), (host.Name, host.HostId));

        var token = await katalog.HoleTokenAsync();
        // The account token reaches the hub through AccessTokenProvider.
        await using var hub = new HubConnectionBuilder().WithUrl(v.Adresse + "/hub/signaling", o => o.AccessTokenProvider = () => Task.FromResult(token)).Build();
        var empfang = new List<(string, string)>();
        var angekommen = new SemaphoreSlim(0);
        // The handler runs off the test's thread, so the list is locked. The semaphore counts
        // arrivals, so each WaitAsync waits for the next message.
        hub.On<string, string>("SignalFromHost", (art, json) => { lock (empfang) empfang.Add((art, json)); angekommen.Release(); });
        await hub.StartAsync();
        // SignalToHost answers true when the device is reached.
        Assert.True(await hub.InvokeAsync<bool>("SignalToHost", host.HostId, "update-suchen", "{}"));
        Assert.True(await angekommen.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(("update-ergebnis", "Alles aktuell — es liegt nichts Neueres für dieses Gerät bereit."),
            (empfang[0].Item1, JsonDocument.Parse(empfang[0].Item2).RootElement.GetProperty("text").GetString()));

        // Stopped, the device is offline, and the program that signalled it is told.
        await geraet.DisposeAsync();
        // Stopping the device sends a second message, "getrennt", to the connection that signalled
        // it.
        Assert.True(await angekommen.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("getrennt", empfang[1].Item1);
        Assert.False(Assert.Single(await katalog.FetchAsync()).IsOnline);
        // Once the device is offline, signalling it returns false.
        Assert.False(await hub.InvokeAsync<bool>("SignalToHost", host.HostId, "update-suchen", "{}"));
    }

    [Fact]
    public async Task Aufnehmen_braucht_den_richtigen_Kopplungscode_und_Entfernen_nimmt_das_Geraet_wieder_heraus()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        await using var geraet = await NeuesGeraetAsync();
        // A wrong code gives 403, an unknown ID gives 404, and nothing ends up claimed.
        var falsch = await Assert.ThrowsAsync<HttpRequestException>(() => katalog.ClaimAsync(geraet.Geraet.Kennung, "ZZZZ2222"));
        Assert.Equal(HttpStatusCode.Forbidden, falsch.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound,
            (await Assert.ThrowsAsync<HttpRequestException>(() => katalog.ClaimAsync("000000001", geraet.Geraet.Kopplungscode))).StatusCode);
        Assert.Empty(await katalog.FetchAsync());

        // A device taken in only once is removed again after use, as any other is.
        await katalog.ClaimAsync(geraet.Geraet.Kennung, geraet.Geraet.Kopplungscode.ToLowerInvariant());
        Assert.Equal(geraet.Geraet.Kennung, Assert.Single(await katalog.FetchAsync()).HostId);
        await katalog.UnclaimAsync(geraet.Geraet.Kennung);
        Assert.Empty(await katalog.FetchAsync());
        // A second unclaim of the same device gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<HttpRequestException>(() => katalog.UnclaimAsync(geraet.Geraet.Kennung))).StatusCode);
    }

    [Fact]
    public async Task Profil_lesen_aendern_schreiben_mit_veraltetem_ETag_gibt_einen_Konflikt()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        var leer = await katalog.GetProfileAsync();
        // An empty profile has no bytes and a null ETag; the tuple form gives null JSON and
        // version 0.
        Assert.Equal((0, null, (string?)null, 0L), (leer.Document.Length, leer.ETag, leer.Item1, leer.Item2));
        // The first write passes the null ETag it read.
        await katalog.PutProfileAsync("{\"Hosts\":[]}"u8.ToArray(), leer.ETag);
        // A second writer that read the empty profile too is refused, also in the (JSON, version) form.
        await Assert.ThrowsAsync<ProfilKonfliktException>(() => katalog.PutProfileAsync("{}"u8.ToArray(), leer.ETag));

        var (json, version) = await katalog.GetProfileAsync();
        Assert.Equal("{\"Hosts\":[]}", json);
        await katalog.SaveProfileAsync("{\"Hosts\":[],\"Gruppen\":[\"Büro\"]}", version);
        // The stale version is refused with code 412.
        Assert.Equal(412, (await Assert.ThrowsAsync<ProfilKonfliktException>(() => katalog.SaveProfileAsync("{}", version))).Code);
        var neu = await katalog.GetProfileAsync();
        Assert.Equal("{\"Hosts\":[],\"Gruppen\":[\"Büro\"]}", Encoding.UTF8.GetString(neu.Document));
        // The version changes with each successful save.
        Assert.NotEqual(version, neu.Item2);
    }

    [Fact]
    public async Task Geraetebild_kommt_mit_ETag_dann_304_und_nur_fuer_Konten_des_Geraets()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        var (fremd, _) = await v.NeuesKontoAsync();
        await using var geraet = await NeuesGeraetAsync();
        await katalog.ClaimAsync(geraet.Geraet.Kennung, geraet.Geraet.Kopplungscode);
        var bild = RandomNumberGenerator.GetBytes(1000);
        await geraet.BildFreigebenAsync(bild);

        async Task<HttpResponseMessage> HoleAsync(DirectoryCatalog k, string? etikett)
        {
            using var http = new HttpClient { BaseAddress = new Uri(v.Adresse + "/") };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await k.HoleTokenAsync());
            // The ETag is passed as received, without header validation.
            if (etikett is not null) http.DefaultRequestHeaders.TryAddWithoutValidation("If-None-Match", etikett);
            return await http.GetAsync("api/geraetebild/" + geraet.Geraet.Kennung);
        }
        var erst = await HoleAsync(katalog, null);
        Assert.Equal(bild, await erst.Content.ReadAsByteArrayAsync());
        var etikett = erst.Headers.ETag?.Tag;
        Assert.NotNull(etikett);
        // The same ETag gives 304. After a new picture it gives 200, and an account without the
        // device gets 403.
        Assert.Equal(HttpStatusCode.NotModified, (await HoleAsync(katalog, etikett)).StatusCode);
        await geraet.BildFreigebenAsync(RandomNumberGenerator.GetBytes(1000));
        Assert.Equal(HttpStatusCode.OK, (await HoleAsync(katalog, etikett)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await HoleAsync(fremd, null)).StatusCode);
    }
}
