// Part of the broker stand-in (see Program.cs): guardians, invitations, alarms, trusted contacts, help requests, abuse reports.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR;

namespace ElvaVik.Vermittlung;

/// <summary>
/// Ein Schutzengel-Kontakt: der Besitzer lädt den Schutzengel für ein Gerät ein; ohne HostId ist es ein
/// Vertrauenskontakt für alle Geräte des Kontos. Jede Seite kann ihn beenden; fort ist er, wenn beide es haben.
/// </summary>
sealed class Familienkontakt
{
    public required string Id, HostId, Besitzer, Schutzengel, Name;
    public bool Bestaetigt, BesitzerFort, EngelFort;
    public DateTime? Seit;
    public bool Besteht => !BesitzerFort && !EngelFort;
}

/// <summary>Ein Alarm: auf dem Gerät ist in einer Sitzung ein heikles Fenster offen.</summary>
sealed class Familienalarm
{
    public required string Id, HostId;
    public readonly DateTime Zeit = DateTime.UtcNow;
    public bool Beendet, TrennenAngefordert;
}

sealed record Familieneingabe(string[]? HostIds, string? Email, string? Name, string? Wert, string? Text, string? Grund,
    long KontoId, string? Meldung);

sealed partial class Kontenbuch
{
    public readonly List<Familienkontakt> Kontakte = [];
    public readonly List<Familienalarm> Alarme = [];
    /// <summary>How alarms reach each guardian: "beides" (mail and notice) or "email".</summary>
    public readonly Dictionary<string, string> Zustellung = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, List<(string Sender, string Text)>> Hilfe = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The numbers the devices know the accounts by.</summary>
    public readonly Dictionary<string, long> Kontonummern = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Each device's abuse reports: their ids and times.</summary>
    public readonly Dictionary<string, List<(string Id, DateTime Zeit)>> Missbrauch = [];
}

public static partial class Vermittlungsdienst
{
    const int EngelJeGeraet = 3, Vertrauenskontakte = 5, MeldungenJeTag = 3;

    /// <summary>The family routes: guardians per device, invitations "mailed" by printing, alarms from the devices'
    /// protection notices, the delivery choice, trusted contacts, the help request and the devices' abuse reports.</summary>
    static void MapFamilie(WebApplication app, Kontenbuch buch)
    {
        app.MapGet("api/familie", (HttpContext c) => Angemeldet(c, buch, (konto, _) => Familienstand(buch, konto)));
        app.MapPost("api/familie/gesehen", (HttpContext c) => Angemeldet(c, buch, (konto, _) =>
        {
            // Contacts the other side ended go once they are seen.
            buch.Kontakte.RemoveAll(k => Seite(k, konto) && !k.Besteht);
            return Familienstand(buch, konto);
        }));
        app.MapPost("api/familie/einladen", (HttpContext c, Familieneingabe e) => Angemeldet(c, buch, (konto, _) =>
        {
            var email = (e.Email ?? "").Trim();
            if (!MailGueltig(email) || Gleich(email, konto.Email)) return Fehler(400, "email", "Bitte eine andere gültige E-Mail-Adresse angeben.");
            var abgelehnt = new Dictionary<string, string>();
            var geraete = new List<string>();
            foreach (var hostId in (e.HostIds ?? []).Distinct())
            {
                if (!konto.Geraete.Contains(hostId)) abgelehnt[hostId] = "fehler";
                else if (buch.Kontakte.Any(k => k.HostId == hostId && Gleich(k.Schutzengel, email) && k.Besteht)) continue;
                else if (buch.Kontakte.Count(k => k.HostId == hostId && k.Besteht) >= EngelJeGeraet) abgelehnt[hostId] = "voll";
                else
                {
                    buch.Kontakte.Add(new() { Id = Guid.NewGuid().ToString("N"), HostId = hostId, Besitzer = konto.Email, Schutzengel = email,
                        Name = e.Name?.Trim() ?? "" });
                    geraete.Add(Geraetename(buch, hostId));
                }
            }
            if (geraete.Count > 0) Einladungsmail(buch, konto.Email, email, string.Join(", ", geraete));
            return Results.Ok(new { abgelehnt });
        }));
        app.MapPost("api/familie/kontakte/{id}/annehmen", (HttpContext c, string id) => Angemeldet(c, buch, (konto, _) =>
            Kontakt(buch, id, k => Gleich(k.Schutzengel, konto.Email) && !k.Bestaetigt, k => (k.Bestaetigt, k.Seit) = (true, DateTime.UtcNow))));
        app.MapPost("api/familie/kontakte/{id}/erneut", (HttpContext c, string id) => Angemeldet(c, buch, (konto, _) =>
            Kontakt(buch, id, k => Gleich(k.Besitzer, konto.Email) && !k.Bestaetigt,
                k => Einladungsmail(buch, k.Besitzer, k.Schutzengel, k.HostId.Length > 0 ? Geraetename(buch, k.HostId) : "alle Geräte"))));
        app.MapDelete("api/familie/kontakte/{id}", (HttpContext c, string id) => Angemeldet(c, buch, (konto, _) =>
            Kontakt(buch, id, k => Seite(k, konto), k =>
            {
                // An invitation not yet accepted goes at once; an accepted contact ends for this side.
                if (Gleich(k.Besitzer, konto.Email)) k.BesitzerFort = true;
                else k.EngelFort = true;
                if (!k.Bestaetigt || k.BesitzerFort && k.EngelFort) buch.Kontakte.Remove(k);
            })));
        app.MapPost("api/familie/alarme/{id}/trennen", async (HttpContext c, string id, IHubContext<Signalisierung> hub) =>
        {
            string? ziel = null;
            var antwort = Angemeldet(c, buch, (konto, _) =>
            {
                if (buch.Alarme.FirstOrDefault(a => a.Id == id && Bewacht(buch, konto.Email, a.HostId)) is not { } alarm)
                    return Fehler(404, "alarm", "Diesen Alarm gibt es nicht.");
                if (alarm.Beendet) return Fehler(409, "beendet", "Die Sitzung ist schon zu Ende.");
                alarm.TrennenAngefordert = true;
                ziel = buch.Geraete.GetValueOrDefault(alarm.HostId)?.Verbindung;
                return Results.Ok();
            });
            // The device gets the request like a program's signal, from no program connection.
            if (ziel is not null) await hub.Clients.Client(ziel).SendAsync("SignalFromClient", "", "familie-trennen", "{}", true);
            return antwort;
        });
        app.MapPost("api/familie/zustellung", (HttpContext c, Familieneingabe e) => Angemeldet(c, buch, (konto, _) =>
        {
            if (e.Wert is not ("beides" or "email")) return Fehler(400, "zustellung", "Unbekannte Zustellung.");
            buch.Zustellung[konto.Email] = e.Wert;
            return Results.Ok();
        }));
        app.MapPost("api/familie/vertrauen", (HttpContext c, Familieneingabe e) => Angemeldet(c, buch, (konto, _) =>
        {
            var email = (e.Email ?? "").Trim();
            if (!MailGueltig(email) || Gleich(email, konto.Email)) return Fehler(400, "email", "Bitte eine andere gültige E-Mail-Adresse angeben.");
            if (!buch.Kontakte.Any(k => k.HostId == "" && Gleich(k.Besitzer, konto.Email) && Gleich(k.Schutzengel, email) && k.Besteht))
            {
                if (buch.Kontakte.Count(k => k.HostId == "" && Gleich(k.Besitzer, konto.Email) && k.Besteht) >= Vertrauenskontakte)
                    return Fehler(429, "limit", "Es gibt schon fünf Vertrauenskontakte.");
                buch.Kontakte.Add(new() { Id = Guid.NewGuid().ToString("N"), HostId = "", Besitzer = konto.Email, Schutzengel = email,
                    Name = e.Name?.Trim() ?? "" });
            }
            return Results.Ok(new { emailData = Einladungsmail(buch, konto.Email, email, "alle Geräte") });
        }));
        app.MapGet("api/familie/hilfe", (HttpContext c) => Angemeldet(c, buch, (konto, _) => Hilfeverlauf(buch, konto)));
        app.MapPost("api/familie/hilfe", (HttpContext c, Familieneingabe e) => Angemeldet(c, buch, (konto, _) =>
        {
            if (string.IsNullOrWhiteSpace(e.Text)) return Fehler(400, "text", "Die Nachricht ist leer.");
            if (!buch.Hilfe.TryGetValue(konto.Email, out var verlauf)) buch.Hilfe[konto.Email] = verlauf = [];
            verlauf.Add(("user", e.Text.Trim()));
            buch.Drucke($"Hilfeanfrage von {konto.Email}: {e.Text.Trim()}");
            return Hilfeverlauf(buch, konto);
        }));

        app.MapGet("api/familie/konten", (HttpContext c) => AlsGeraet(c, buch, g => Results.Ok(buch.Konten.Values
            .Where(k => k.Geraete.Contains(g.HostId)).Select(k => new { id = Kontonummer(buch, k.Email), konto = k.Email, kennung = g.HostId }).ToList())));
        app.MapPost("api/familie/missbrauch", (HttpContext c, Familieneingabe e) => AlsGeraet(c, buch, g =>
        {
            if (!buch.Missbrauch.TryGetValue(g.HostId, out var meldungen)) buch.Missbrauch[g.HostId] = meldungen = [];
            meldungen.RemoveAll(m => m.Zeit < DateTime.UtcNow.AddDays(-1));
            if (meldungen.Count >= MeldungenJeTag) return Results.Ok(new { gemeldet = false, grund = "limit", gesperrt = false });
            var konto = buch.Konten.Values.FirstOrDefault(k => k.Geraete.Contains(g.HostId) && buch.Kontonummern.TryGetValue(k.Email, out var n) && n == e.KontoId);
            if (konto is null || string.IsNullOrEmpty(e.Meldung)) return Results.Ok(new { gemeldet = false, grund = "fehler", gesperrt = false });
            // The reported account loses the device; the device locks it out on its side too.
            meldungen.Add((e.Meldung, DateTime.UtcNow));
            konto.Geraete.Remove(g.HostId);
            buch.Drucke($"Missbrauchsmeldung {e.Meldung} von {g.HostId}: {konto.Email}");
            return Results.Ok(new { gemeldet = true, grund = "", gesperrt = true });
        }));
        app.MapPost("api/familie/schutz", (HttpContext c, Familieneingabe e) => AlsGeraet(c, buch, g =>
        {
            var offen = buch.Alarme.Where(a => a.HostId == g.HostId && !a.Beendet).ToList();
            if (e.Grund is "bankfenster" or "kennwortfeld")
            {
                if (offen.Count > 0) return Results.Ok();
                buch.Alarme.Add(new() { Id = Guid.NewGuid().ToString("N"), HostId = g.HostId });
                foreach (var engel in buch.Kontakte.Select(k => k.Schutzengel).Distinct(StringComparer.OrdinalIgnoreCase)
                             .Where(engel => Bewacht(buch, engel, g.HostId)))
                    buch.Drucke($"Alarm an {engel} ({buch.Zustellung.GetValueOrDefault(engel, "beides")}): {g.Name} – {e.Grund} in einer Fernsitzung");
            }
            // Any other notice (free, session ended) ends the alarm.
            else foreach (var a in offen) a.Beendet = true;
            return Results.Ok();
        }));
    }

    static IResult Familienstand(Kontenbuch buch, Konto konto)
    {
        var kontakte = buch.Kontakte.Where(k => Gleich(k.Besitzer, konto.Email) ? !k.BesitzerFort : Gleich(k.Schutzengel, konto.Email) && !k.EngelFort)
            .Select(k =>
            {
                var eingehend = !Gleich(k.Besitzer, konto.Email);
                return new
                {
                    k.Id, k.HostId, geraet = Geraetename(buch, k.HostId), k.Besitzer, k.Schutzengel, k.Bestaetigt, eingehend,
                    einladungsmail = "gesendet", seitUtc = k.Seit, vomGegenueberBeendet = eingehend ? k.BesitzerFort : k.EngelFort, k.Name,
                    zustellung = buch.Zustellung.GetValueOrDefault(k.Schutzengel, "beides"),
                };
            }).ToList();
        var alarme = buch.Alarme.Where(a => Bewacht(buch, konto.Email, a.HostId)).Select(a => new
        {
            a.Id, a.HostId, geraet = Geraetename(buch, a.HostId), zeitpunktUtc = a.Zeit, a.Beendet, a.TrennenAngefordert, alarmmail = "gesendet",
        }).ToList();
        return Results.Ok(new
        {
            mailBereit = konto.MailBestaetigt, kontakte, alarme,
            aktiv = konto.MailBestaetigt || DateTime.UtcNow < konto.Angelegt + Mailfrist,
            kennung = kontakte.Count > 0 ? konto.Email : "",
            inKonstellation = kontakte.Any(k => !k.vomGegenueberBeendet),
            alarmLaeuftSeitUtc = alarme.Where(a => !a.Beendet).Min(a => (DateTime?)a.zeitpunktUtc),
        });
    }

    /// <summary>Runs <paramref name="tun"/> on the contact with the id when <paramref name="darf"/> holds for it.</summary>
    static IResult Kontakt(Kontenbuch buch, string id, Func<Familienkontakt, bool> darf, Action<Familienkontakt> tun)
    {
        if (buch.Kontakte.FirstOrDefault(k => k.Id == id && k.Besteht && darf(k)) is not { } kontakt)
            return Fehler(404, "kontakt", "Diesen Kontakt gibt es nicht (mehr).");
        tun(kontakt);
        return Results.Ok();
    }

    /// <summary>Whether the account is a confirmed guardian of the device, itself or through a trusted contact for its owner.</summary>
    static bool Bewacht(Kontenbuch buch, string email, string hostId) => buch.Kontakte.Any(k => k.Bestaetigt && k.Besteht
        && Gleich(k.Schutzengel, email) && (k.HostId == hostId || k.HostId == "" && buch.Konten.GetValueOrDefault(k.Besitzer)?.Geraete.Contains(hostId) == true));

    static bool Seite(Familienkontakt k, Konto konto) => Gleich(k.Besitzer, konto.Email) || Gleich(k.Schutzengel, konto.Email);

    static string Geraetename(Kontenbuch buch, string hostId) => buch.Geraete.GetValueOrDefault(hostId)?.Name ?? "";

    static long Kontonummer(Kontenbuch buch, string email) =>
        buch.Kontonummern.TryGetValue(email, out var nummer) ? nummer : buch.Kontonummern[email] = buch.Kontonummern.Count + 1;

    static IResult Hilfeverlauf(Kontenbuch buch, Konto konto)
    {
        var verlauf = buch.Hilfe.GetValueOrDefault(konto.Email) ?? [];
        return Results.Ok(new { stand = verlauf.Count, nachrichten = verlauf.Select(n => new { sender = n.Sender, text = n.Text }) });
    }

    /// <summary>"Mails" an invitation by printing it; returns the mail.</summary>
    static string Einladungsmail(Kontenbuch buch, string von, string an, string geraete)
    {
        var mail = $"{von} lädt dich als Schutzengel für {geraete} ein. Zum Annehmen öffne elvavik://familie in elvavik.";
        buch.Drucke($"Einladung an {an}: {mail}");
        return mail;
    }

    static bool MailGueltig(string email) => Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+$");

    static bool Gleich(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
