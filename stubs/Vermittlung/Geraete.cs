// Part of the broker stand-in (see Program.cs): device registration, the account's devices, claims, profile and pictures.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElvaVik.Vermittlung;

/// <summary>Ein Gerät, das sich bei der Vermittlung angemeldet hat; seine HostId ist seine neunstellige Kennung.</summary>
sealed class Geraet
{
    public required string HostId { get; init; }
    /// <summary>SHA-256 of the secret the ID was first registered with.</summary>
    public required byte[] Geheimnis { get; init; }
    public string Name = "", Kopplungscode = "", HostFassung = "", DienstFassung = "";
    /// <summary>The credential of the device's hub connection and heartbeat.</summary>
    public string Ausweis = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    /// <summary>The hub connection while the device is online.</summary>
    public string? Verbindung;
    public DateTime LastHeartbeat;
    public JsonElement? Zustand;
    /// <summary>The picture the device shares with its accounts, and its ETag.</summary>
    public byte[]? Bild;
    public string? BildEtikett;
}

/// <summary>What a device sends when it registers (the state only with its heartbeat).</summary>
sealed record Geraeteanmeldung(string? Kennung, string? Geheimnis, string? Kopplungscode, string? Name,
    string? HostFassung, string? DienstFassung, JsonElement? Zustand);

sealed record Aufnahme(string? Kennung, string? Code);

sealed partial class Kontenbuch
{
    /// <summary>Every registered device by HostId.</summary>
    public readonly Dictionary<string, Geraet> Geraete = [];
    /// <summary>The programs' hub connections: the account and the devices each has signalled.</summary>
    public readonly Dictionary<string, (string Email, HashSet<string> Geraete)> Programme = [];

    public Geraet? GeraetMitAusweis(string? ausweis) =>
        string.IsNullOrEmpty(ausweis) ? null : Geraete.Values.FirstOrDefault(g => g.Ausweis == ausweis);

    public bool ImKonto(string email, string hostId) => Konten.TryGetValue(email, out var konto) && konto.Geraete.Contains(hostId);
}

public static partial class Vermittlungsdienst
{
    /// <summary>The device directory: registration and heartbeat of the devices, the account's devices,
    /// claiming and unclaiming them, the account's profile document and the device pictures.</summary>
    static void MapGeraete(WebApplication app, Kontenbuch buch)
    {
        app.MapPost("api/geraete/anmelden", (Geraeteanmeldung e) =>
        {
            if (!Regex.IsMatch(e.Kennung ?? "", "^[0-9]{9}$") || !Regex.IsMatch(e.Kopplungscode ?? "", "^[A-Z0-9]{8}$")
                || string.IsNullOrEmpty(e.Geheimnis))
                return Fehler(400, "anmeldung", "Kennung, Kopplungscode oder Gerätegeheimnis fehlt.");
            var geheimnis = SHA256.HashData(Encoding.UTF8.GetBytes(e.Geheimnis));
            lock (buch)
            {
                // The first registration of an ID binds it to its secret.
                if (!buch.Geraete.TryGetValue(e.Kennung!, out var g))
                    buch.Geraete[e.Kennung!] = g = new Geraet { HostId = e.Kennung!, Geheimnis = geheimnis };
                else if (!CryptographicOperations.FixedTimeEquals(g.Geheimnis, geheimnis))
                    return Fehler(403, "geraet-fremd", "Diese Kennung gehört einem anderen Gerät.");
                (g.Kopplungscode, g.Name, g.HostFassung, g.DienstFassung) =
                    (e.Kopplungscode!, e.Name?.Trim() ?? "", e.HostFassung ?? "", e.DienstFassung ?? "");
                return Results.Ok(new { ausweis = g.Ausweis });
            }
        });
        app.MapPost("api/geraete/herzschlag", (HttpContext c, Geraeteanmeldung e) => AlsGeraet(c, buch, g =>
        {
            (g.LastHeartbeat, g.Zustand) = (DateTime.UtcNow, e.Zustand);
            return Results.Ok();
        }));
        app.MapPut("api/geraetebild", async (HttpContext c) =>
        {
            var bild = await Rumpf(c);
            return AlsGeraet(c, buch, g =>
            {
                if (bild.Length is 0 or > 65536) return Fehler(413, "bild", "Das Bild muss 1 Byte bis 64 KiB groß sein.");
                (g.Bild, g.BildEtikett) = (bild, "\"" + Convert.ToHexString(SHA256.HashData(bild), 0, 8) + "\"");
                return Results.Ok();
            });
        });

        app.MapGet("api/hosts", (HttpContext c) => Angemeldet(c, buch, (konto, _) => Results.Ok(konto.Geraete
            .Select(id => buch.Geraete[id]).Select(g => new
            {
                id = g.HostId, hostId = g.HostId, name = g.Name, isOnline = g.Verbindung is not null, lastHeartbeat = g.LastHeartbeat,
                hostFassung = g.HostFassung, dienstFassung = g.DienstFassung, zustand = g.Zustand,
            }).ToList())));
        app.MapPost("api/hosts/aufnehmen", (HttpContext c, Aufnahme a) => Angemeldet(c, buch, (konto, _) =>
        {
            if (!buch.Geraete.TryGetValue(a.Kennung?.Trim() ?? "", out var g)) return Fehler(404, "unbekannt", "Kein Gerät mit dieser Kennung.");
            if (!string.Equals(g.Kopplungscode, a.Code?.Trim(), StringComparison.OrdinalIgnoreCase))
                return Fehler(403, "code", "Der Kopplungscode stimmt nicht.");
            konto.Geraete.Add(g.HostId);
            return Results.Ok();
        }));
        app.MapDelete("api/hosts/{hostId}", (HttpContext c, string hostId) => Angemeldet(c, buch, (konto, _) =>
            konto.Geraete.Remove(hostId) ? Results.Ok() : Fehler(404, "unbekannt", "Das Gerät gehört nicht zum Konto.")));

        app.MapGet("api/profil", (HttpContext c) => Angemeldet(c, buch, (konto, _) =>
        {
            if (konto.Profil is null) return Results.Ok();
            c.Response.Headers.ETag = Etikett(konto.Profilstand);
            return Results.Bytes(konto.Profil, "application/json");
        }));
        app.MapPut("api/profil", async (HttpContext c) =>
        {
            var profil = await Rumpf(c);
            return Angemeldet(c, buch, (konto, _) =>
            {
                // The writer names the version it read, none for a new profile.
                if (c.Request.Headers.IfMatch.ToString() != (konto.Profil is null ? "" : Etikett(konto.Profilstand)))
                    return Fehler(412, "konflikt", "Das Profil wurde inzwischen anderswo geändert.");
                konto.Profil = profil;
                c.Response.Headers.ETag = Etikett(++konto.Profilstand);
                return Results.Ok();
            });
        });

        app.MapGet("api/geraetebild/{hostId}", (HttpContext c, string hostId) => Angemeldet(c, buch, (konto, _) =>
        {
            // A device's picture is shown only to the accounts it belongs to.
            if (!konto.Geraete.Contains(hostId)) return Fehler(403, "fremd", "Das Gerät gehört nicht zum Konto.");
            var g = buch.Geraete[hostId];
            if (g.Bild is null) return Fehler(404, "kein-bild", "Das Gerät hat kein Bild freigegeben.");
            c.Response.Headers.ETag = g.BildEtikett;
            return c.Request.Headers.IfNoneMatch.ToString() == g.BildEtikett ? Results.StatusCode(304) : Results.Bytes(g.Bild, "application/octet-stream");
        }));
    }

    static string Etikett(long stand) => "\"" + stand + "\"";

    static async Task<byte[]> Rumpf(HttpContext c)
    {
        using var puffer = new MemoryStream();
        await c.Request.Body.CopyToAsync(puffer);
        return puffer.ToArray();
    }

    /// <summary>Runs <paramref name="tun"/> for the device whose credential came along.</summary>
    static IResult AlsGeraet(HttpContext c, Kontenbuch buch, Func<Geraet, IResult> tun)
    {
        lock (buch)
            return buch.GeraetMitAusweis(Traeger(c.Request)) is { } g
                ? tun(g) : Fehler(401, "geraet-unbekannt", "Das Gerät ist nicht angemeldet.");
    }
}
