using System.Text.Json;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>
/// Die Familienaufrufe: Schutzengel einladen, annehmen, erneut einladen und entfernen, eine Sitzung aus
/// einem Alarm trennen, die Zustellung wählen, Vertrauenskontakte und die Hilfeanfrage.
/// </summary>
public sealed partial class DirectoryCatalog
{
    private Posteingang? _inbox;

    private DirectoryCatalog(HttpClient http, string? token)
    {
        _http = http;
        _token = token;
    }

    /// <summary>A catalog on the given client with a token the caller already holds.</summary>
    public static Task<DirectoryCatalog> CreateAsync(HttpClient http, string vermittlung, string token)
    {
        http.BaseAddress ??= new Uri(vermittlung.TrimEnd('/') + "/");
        return Task.FromResult(new DirectoryCatalog(http, token));
    }

    /// <summary>A catalog without a sign-in at the broker the program uses (ELVAVIK_VERMITTLUNG); calls that
    /// need an account fail with <see cref="AnmeldungAbgelaufenException"/>.</summary>
    public static Task<DirectoryCatalog> CreateAsync(HttpClient? http) => Task.FromResult(new DirectoryCatalog(
        http ?? Vermittlungsaufruf.Neu(Environment.GetEnvironmentVariable("ELVAVIK_VERMITTLUNG") ?? ""), null));

    public Task<Familienstand> FamilieAsync(CancellationToken ct) => FamilieAsync(HttpMethod.Get, "api/familie", null, ct);

    public async Task<Familienstatus> FamilyStatusAsync() => new(await FamilieAsync(CancellationToken.None));

    /// <summary>Marks the alarms and the contacts ended by the other side as seen; the seen ended contacts go.</summary>
    public async Task<Familienstatus> AcknowledgeFamilyEntriesAsync() =>
        new(await FamilieAsync(HttpMethod.Post, "api/familie/gesehen", null, CancellationToken.None));

    /// <summary>Invites the person as guardian of the devices; the broker mails the invitation in the language.</summary>
    public async Task<Familieneinladungsantwort> FamilieEinladenAsync(string[] hostIds, string email, string name, string sprache,
        CancellationToken ct) =>
        (await FamilienaufrufAsync(HttpMethod.Post, "api/familie/einladen", new { hostIds, email, name, sprache }, ct))
        .Deserialize<Familieneinladungsantwort>(Vermittlungsaufruf.Json) ?? new(new Dictionary<string, string>());

    public Task FamilieAnnehmenAsync(string id, string sprache, CancellationToken ct) =>
        FamilienaufrufAsync(HttpMethod.Post, $"api/familie/kontakte/{Uri.EscapeDataString(id)}/annehmen", new { sprache }, ct);

    /// <summary>Mails an unconfirmed invitation again.</summary>
    public Task FamilieErneutAsync(string id, string sprache, CancellationToken ct) =>
        FamilienaufrufAsync(HttpMethod.Post, $"api/familie/kontakte/{Uri.EscapeDataString(id)}/erneut", new { sprache }, ct);

    /// <summary>Declines, withdraws or ends a contact; the other side sees it as ended.</summary>
    public Task FamilieEntfernenAsync(string id, CancellationToken ct) =>
        FamilienaufrufAsync(HttpMethod.Delete, $"api/familie/kontakte/{Uri.EscapeDataString(id)}", null, ct);

    /// <summary>Asks the device of the alarm to end the flagged session.</summary>
    public Task FamilieTrennenAsync(string alarmId, CancellationToken ct) =>
        FamilienaufrufAsync(HttpMethod.Post, $"api/familie/alarme/{Uri.EscapeDataString(alarmId)}/trennen", null, ct);

    /// <summary>How alarms reach this account as guardian: "beides" or "email".</summary>
    public Task FamilieZustellungAsync(string wert, CancellationToken ct) =>
        FamilienaufrufAsync(HttpMethod.Post, "api/familie/zustellung", new { wert }, ct);

    /// <summary>Invites a trusted contact of the account (at most five).</summary>
    public async Task<Vertrauensantwort> CreateTrustedContactAsync(string name, string email) =>
        (await FamilienaufrufAsync(HttpMethod.Post, "api/familie/vertrauen", new { name, email }, CancellationToken.None))
        .Deserialize<Vertrauensantwort>(Vermittlungsaufruf.Json) ?? new(null);

    /// <summary>The account's help request as last loaded.</summary>
    public Hilfeanfrage HelpRequest { get; } = new();

    /// <summary>Keeps <see cref="HelpRequest"/> current while it runs.</summary>
    public Posteingang Inbox => _inbox ??= new Posteingang(this);

    public async Task HelpRequestSendAsync(string text, CancellationToken ct) =>
        Hilfe(await FamilienaufrufAsync(HttpMethod.Post, "api/familie/hilfe", new { text }, ct));

    internal async Task HilfeLadenAsync(CancellationToken ct) => Hilfe(await FamilienaufrufAsync(HttpMethod.Get, "api/familie/hilfe", null, ct));

    private void Hilfe(JsonElement antwort) =>
        HelpRequest.Verlauf = antwort.Deserialize<Hilfeverlauf>(Vermittlungsaufruf.Json) ?? HelpRequest.Verlauf;

    private async Task<Familienstand> FamilieAsync(HttpMethod methode, string pfad, object? inhalt, CancellationToken ct) =>
        (await FamilienaufrufAsync(methode, pfad, inhalt, ct)).Deserialize<Familienstand>(Vermittlungsaufruf.Json)
        ?? throw new InvalidOperationException("Die Vermittlung hat keinen Familienstand geschickt.");

    /// <summary>A family call: the broker's own error codes become <see cref="FamilienfehlerException"/>.</summary>
    private Task<JsonElement> FamilienaufrufAsync(HttpMethod methode, string pfad, object? inhalt, CancellationToken ct) =>
        SendeAsync(methode, pfad, inhalt, ct, Vermittlungsaufruf.Eigene((fehler, meldung) => new FamilienfehlerException(fehler, meldung)));
}

/// <summary>Holt die Hilfeanfrage des Kontos alle fünf Sekunden, bis der Aufrufer abbricht.</summary>
public sealed class Posteingang(DirectoryCatalog katalog)
{
    public async Task StartAsync(CancellationToken ct)
    {
        while (true)
        {
            await katalog.HilfeLadenAsync(ct);
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
        }
    }
}
