using System.Text.Json;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.Kern;

/// <summary>
/// Die Telefonnummer des angemeldeten Kontos hinterlegen und mit dem zugeschickten Code
/// bestätigen. Eine abgelaufene oder widerrufene Anmeldung wirft die Anmeldungsausnahmen.
/// </summary>
public sealed class Telefonpruefung(string vermittlung, string token) : IDisposable
{
    private readonly HttpClient _http = Vermittlungsaufruf.Neu(vermittlung);

    public Task<Telefonstand> HoleStandAsync(CancellationToken ct) => StandAsync(HttpMethod.Get, "api/telefon", null, ct);

    /// <summary>Stores the number and has a code sent to it.</summary>
    public Task<Telefonstand> HinterlegeNummerAsync(string nummer, CancellationToken ct) =>
        StandAsync(HttpMethod.Post, "api/telefon/nummer", new { nummer }, ct);

    /// <summary>A wrong code comes back as a stand that is not checked.</summary>
    public Task<Telefonstand> BestaetigeAsync(string code, CancellationToken ct) =>
        StandAsync(HttpMethod.Post, "api/telefon/bestaetigen", new { code }, ct);

    private async Task<Telefonstand> StandAsync(HttpMethod methode, string pfad, object? inhalt, CancellationToken ct) =>
        (await Vermittlungsaufruf.SendeAsync(_http, methode, pfad, token, inhalt, ct,
            Vermittlungsaufruf.Eigene((fehler, meldung) => new TelefonpruefungProtokollException(fehler, meldung))))
        .Deserialize<Telefonstand>(Vermittlungsaufruf.Json) ?? new Telefonstand(false, false);

    public void Dispose() => _http.Dispose();
}
