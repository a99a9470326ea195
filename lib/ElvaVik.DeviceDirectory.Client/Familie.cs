using System.Text.Json.Serialization;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>
/// Der Familienstand eines Kontos: ob seine Adresse bestätigt ist, seine Schutzengel-Kontakte (eigene
/// und eingehende) und die Alarme der Geräte, auf die es aufpasst.
/// </summary>
public sealed record Familienstand(bool MailBereit, IReadOnlyList<Vertrauenskontakt> Kontakte, IReadOnlyList<Familienmeldung> Alarme)
{
    /// <summary>False while the account can't take part (its address isn't confirmed).</summary>
    public bool Aktiv { get; init; } = true;
    /// <summary>The account's key in the family; empty before its first contact.</summary>
    public string Kennung { get; init; } = "";
    /// <summary>Whether a contact of the account is still in force on both sides.</summary>
    public bool InKonstellation { get; init; }
    /// <summary>Since when the oldest alarm still open runs; null without one.</summary>
    public DateTime? AlarmLaeuftSeitUtc { get; init; }
}

/// <summary>
/// Ein Schutzengel-Kontakt zu einem Gerät: der Besitzer lädt den Schutzengel ein, der ihn bestätigt.
/// <paramref name="Eingehend"/> heißt, das eigene Konto ist der Schutzengel; <paramref name="Zustellung"/>
/// ist, wie den Schutzengel die Alarme erreichen ("beides" oder "email").
/// </summary>
public sealed record Vertrauenskontakt(string Id, string HostId, string Geraet, string Besitzer, string Schutzengel,
    bool Bestaetigt, bool Eingehend, string Einladungsmail, DateTime? SeitUtc, bool VomGegenueberBeendet, string Name,
    string Zustellung);

/// <summary>Ein Alarm: auf dem Gerät war in einer Fernsitzung Online-Banking oder ein Kennwortfeld offen.</summary>
public sealed record Familienmeldung(string Id, string HostId, string Geraet, DateTime ZeitpunktUtc, bool Beendet,
    bool TrennenAngefordert, string Alarmmail);

/// <summary>The devices an invitation was refused for, with the reason (a family text key).</summary>
public sealed record Familieneinladungsantwort(IReadOnlyDictionary<string, string> Abgelehnt);

/// <summary>Der Familienstand in der Form, die der Familienbereich liest.</summary>
public sealed record Familienstatus(Familienstand Affiliation);

/// <summary>The invitation mail a trusted contact got; null when none went out.</summary>
public sealed record Vertrauensantwort(string? EmailData);

/// <summary>Die Vermittlung lehnt einen Familienaufruf ab; <see cref="Grund"/> ist ihr Fehlercode ("voll", "limit", "email", …).</summary>
public sealed class FamilienfehlerException(string grund, string? meldung)
    : Exception(string.IsNullOrEmpty(meldung) ? grund : meldung)
{
    public string Grund { get; } = grund;
}

[JsonConverter(typeof(JsonStringEnumConverter<HelpRequestActor>))]
public enum HelpRequestActor { User, Technician }

public sealed record Hilfenachricht(HelpRequestActor Sender, string Text);

/// <summary>Die Nachrichten einer Hilfeanfrage; <see cref="Aenderung"/> wächst mit jeder neuen.</summary>
public sealed record Hilfeverlauf(long Stand, IReadOnlyList<Hilfenachricht> Nachrichten)
{
    public long Aenderung() => Stand;
}

/// <summary>Die Hilfeanfrage des Kontos, wie sie zuletzt von der Vermittlung kam.</summary>
public sealed class Hilfeanfrage
{
    internal Hilfeverlauf Verlauf = new(0, []);

    public Hilfeverlauf History() => Verlauf;
}

/// <summary>Ein Konto, das dieses Gerät aufgenommen hat.</summary>
public sealed record Kontozugang(long Id, string Konto, string Kennung);

/// <summary>The answer to an abuse report: whether it was filed, else why ("limit", "fehler", "geraet-fremd"), and
/// whether the account was locked out on this device.</summary>
public sealed record Missbrauchsantwort(bool Gemeldet, string Grund, bool Gesperrt);
