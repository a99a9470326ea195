// Part of the broker stand-in (see Program.cs): the account routes.
using System.Text.RegularExpressions;

namespace ElvaVik.Vermittlung;

/// <summary>Die Felder, die die Kontoaufrufe im Rumpf schicken.</summary>
sealed record Eingabe(string? Email, string? Kennwort, string? Neu, string? Name, string? Mensch, string? Code,
    string? Nummer, string? Aufgabe, long Zahl);

public static partial class Vermittlungsdienst
{
    /// <summary>Wait before another mail or phone code; how long an unconfirmed address keeps working.</summary>
    static readonly TimeSpan Wartezeit = TimeSpan.FromSeconds(30), Mailfrist = TimeSpan.FromDays(7);

    /// <summary>The account routes: sign-in, registration, password, sign-out, deletion, mail and phone
    /// confirmation, the human check and the Google/Microsoft stand-ins.</summary>
    static void MapKonto(WebApplication app, Kontenbuch buch)
    {
        app.MapPost("api/auth/registrieren", (Eingabe e) =>
        {
            lock (buch)
            {
                var email = (e.Email ?? "").Trim();
                if (buch.NimmMensch(e.Mensch) is { } mensch) return Fehler(400, mensch, "Die Mensch-Prüfung fehlt oder ist abgelaufen.");
                if (email.IndexOf('@') is <= 0 || email.EndsWith('@')) return Fehler(400, "email", "Bitte eine gültige E-Mail-Adresse angeben.");
                if (buch.Konten.ContainsKey(email)) return Fehler(409, "vorhanden", "Zu dieser Adresse gibt es schon ein Konto.");
                if (!Kontenbuch.KennwortStark(e.Kennwort)) return Schwach();
                var konto = new Konto { Email = email, Name = e.Name?.Trim() ?? "" };
                Kontenbuch.SetzeKennwort(konto, e.Kennwort!);
                buch.Konten[email] = konto;
                return Results.Ok(new { token = buch.NeueSitzung(konto) });
            }
        });
        app.MapPost("api/auth/anmelden", (Eingabe e) =>
        {
            lock (buch)
                return buch.Konten.TryGetValue((e.Email ?? "").Trim(), out var konto) && Kontenbuch.KennwortStimmt(konto, e.Kennwort)
                    ? Results.Ok(new { token = buch.NeueSitzung(konto) })
                    : Fehler(401, "kennwort", "E-Mail oder Kennwort stimmt nicht.");
        });
        app.MapPost("api/auth/kennwort/code", (Eingabe e) =>
        {
            lock (buch)
            {
                if (buch.NimmMensch(e.Mensch) is { } mensch) return Fehler(400, mensch, "Die Mensch-Prüfung fehlt oder ist abgelaufen.");
                // The answer is the same whether or not the address has an account.
                if (buch.Konten.TryGetValue((e.Email ?? "").Trim(), out var konto))
                    konto.Kennwortcode = buch.Sende("Kennwortcode", konto.Email, TimeSpan.FromMinutes(15));
                return Results.Ok();
            }
        });
        app.MapPost("api/auth/kennwort/setzen", (Eingabe e) =>
        {
            lock (buch)
            {
                if (!Kontenbuch.KennwortStark(e.Kennwort)) return Schwach();
                if (!buch.Konten.TryGetValue((e.Email ?? "").Trim(), out var konto)
                    || Kontenbuch.Pruefe(ref konto.Kennwortcode, e.Code) != Codepruefung.Richtig)
                    return Fehler(400, "code", "Der Code stimmt nicht oder ist abgelaufen.");
                Kontenbuch.SetzeKennwort(konto, e.Kennwort!);
                konto.Sitzungen.Clear();
                return Results.Ok(new { token = buch.NeueSitzung(konto) });
            }
        });
        app.MapPost("api/auth/kennwort", (HttpContext c, Eingabe e) => Angemeldet(c, buch, (konto, _) =>
        {
            if (konto.Hash is null ? !string.IsNullOrEmpty(e.Kennwort) : !Kontenbuch.KennwortStimmt(konto, e.Kennwort))
                return Fehler(400, "kennwort", "Das bisherige Kennwort stimmt nicht.");
            if (!Kontenbuch.KennwortStark(e.Neu)) return Schwach();
            Kontenbuch.SetzeKennwort(konto, e.Neu!);
            // Every other sign-in ends; the caller goes on with a new one.
            konto.Sitzungen.Clear();
            return Results.Ok(new { token = buch.NeueSitzung(konto) });
        }));
        app.MapPost("api/auth/ueberall-abmelden", (HttpContext c) => Angemeldet(c, buch, (konto, _) =>
        {
            konto.Sitzungen.Clear();
            return Results.Ok();
        }));
        app.MapPost("api/konto/loeschen", (HttpContext c, Eingabe e) => Angemeldet(c, buch, (konto, _) =>
        {
            // Accounts without a password prove it with their e-mail address.
            if (konto.Hash is null ? !string.Equals(e.Email?.Trim(), konto.Email, StringComparison.OrdinalIgnoreCase)
                    : !Kontenbuch.KennwortStimmt(konto, e.Kennwort))
                return Fehler(400, "nachweis", konto.Hash is null ? "Die E-Mail-Adresse stimmt nicht." : "Das Kennwort stimmt nicht.");
            buch.Konten.Remove(konto.Email);
            return Results.Ok();
        }));
        app.MapPost("api/auth/renew", (HttpContext c) => Angemeldet(c, buch, (konto, sitzung) =>
            Results.Ok(new { token = buch.Ausweis(konto, sitzung) })));
        app.MapGet("api/auth/gilt", (HttpContext c) => Angemeldet(c, buch, (_, _) => Results.Ok(new { gilt = true })));

        app.MapGet("api/konto/mail", (HttpContext c) => Angemeldet(c, buch, (konto, _) => Results.Ok(new
        {
            email = konto.Email, bestaetigt = konto.MailBestaetigt,
            frist = konto.MailBestaetigt ? (DateTime?)null : konto.Angelegt + Mailfrist, versandBereit = true
        })));
        app.MapPost("api/konto/mail/code", (HttpContext c) => Angemeldet(c, buch, (konto, _) =>
        {
            if (konto.MailBestaetigt) return Fehler(409, "bestaetigt", "Die Adresse ist schon bestätigt.");
            if (DateTime.UtcNow - konto.MailVersand < Wartezeit) return Fehler(429, "limit", "Bitte kurz warten, dann kommt ein neuer Code.");
            konto.MailVersand = DateTime.UtcNow;
            konto.Mailcode = buch.Sende("Mailcode", konto.Email, TimeSpan.FromMinutes(15));
            return Results.Ok();
        }));
        app.MapPost("api/konto/mail/bestaetigen", (HttpContext c, Eingabe e) => Angemeldet(c, buch, (konto, _) =>
        {
            switch (Kontenbuch.Pruefe(ref konto.Mailcode, e.Code))
            {
                case Codepruefung.Richtig: konto.MailBestaetigt = true; return Results.Ok();
                case Codepruefung.Falsch: return Fehler(400, "code", "Der Code stimmt nicht.");
                default: return Fehler(409, "code", "Kein gültiger Code. Bitte einen neuen anfordern.");
            }
        }));

        app.MapGet("api/telefon", (HttpContext c) => Angemeldet(c, buch, (konto, _) => Telefonstand(konto)));
        app.MapPost("api/telefon/nummer", (HttpContext c, Eingabe e) => Angemeldet(c, buch, (konto, _) =>
        {
            var nummer = Regex.Replace(e.Nummer ?? "", @"[\s\-/()]", "");
            if (!Regex.IsMatch(nummer, @"^\+?[0-9]{6,15}$")) return Fehler(400, "nummer", "Bitte eine gültige Telefonnummer angeben.");
            if (DateTime.UtcNow - konto.TelefonVersand < Wartezeit) return Fehler(429, "cooldown", "Bitte kurz warten, dann kommt ein neuer Code.");
            konto.Telefon = nummer;
            konto.TelefonGeprueft = false;
            konto.TelefonVersand = DateTime.UtcNow;
            konto.Telefoncode = buch.Sende("Telefoncode", nummer, TimeSpan.FromMinutes(10));
            return Telefonstand(konto);
        }));
        app.MapPost("api/telefon/bestaetigen", (HttpContext c, Eingabe e) => Angemeldet(c, buch, (konto, _) =>
        {
            switch (Kontenbuch.Pruefe(ref konto.Telefoncode, e.Code))
            {
                case Codepruefung.Richtig: konto.TelefonGeprueft = true; break;
                case Codepruefung.Abgelaufen: return Fehler(400, "abgelaufen", "Kein gültiger Code. Bitte einen neuen anfordern.");
                case Codepruefung.Gesperrt: return Fehler(429, "gesperrt", "Zu viele falsche Codes. Bitte einen neuen anfordern.");
            }
            return Telefonstand(konto);
        }));

        app.MapGet("api/mensch/aufgabe", () =>
        {
            lock (buch) return Results.Ok(new { aufgabe = buch.NeueAufgabe(), stellen = Kontenbuch.Stellen });
        });
        app.MapPost("api/mensch/loesung", (Eingabe e) =>
        {
            lock (buch)
                return buch.Loese(e.Aufgabe, e.Zahl) is { } token ? Results.Ok(new { token })
                    : Fehler(400, "aufgabe", "Die Mensch-Prüfung ist nicht gelöst.");
        });

        // Google and Microsoft: no browser and no provider here; each signs in its own test user.
        app.MapGet("api/auth/extern/google", () => Results.Ok(new { unterstuetzt = true, anbieter = "google" }));
        app.MapGet("api/auth/extern/microsoft", () => Results.Ok(new { clientId = "vermittlung-stand-in" }));
        app.MapPost("api/auth/extern/{anbieter}", (string anbieter) =>
        {
            if (anbieter is not ("google" or "microsoft")) return Fehler(404, "anbieter", "Unbekannter Anbieter.");
            lock (buch)
            {
                var email = anbieter + "-test@example.invalid";
                if (!buch.Konten.TryGetValue(email, out var konto))
                    buch.Konten[email] = konto = new Konto { Email = email, Name = "Testperson " + anbieter, MailBestaetigt = true };
                return Results.Ok(new { token = buch.NeueSitzung(konto), username = konto.Email, displayName = konto.Name });
            }
        });
    }

    static IResult Telefonstand(Konto konto) => Results.Ok(new { versandBereit = true, geprueft = konto.TelefonGeprueft });

    static IResult Schwach() => Fehler(400, "kennwort-schwach",
        "Mindestens 12 Zeichen mit Groß- und Kleinbuchstaben, Ziffer und Sonderzeichen.");
}
