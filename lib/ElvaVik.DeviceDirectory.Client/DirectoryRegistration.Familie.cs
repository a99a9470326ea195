using System.Text.Json;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>Die Familienaufrufe des Geräts: die Konten, die es aufgenommen haben, ein Konto melden und der Bildschutz.</summary>
public sealed partial class DirectoryRegistration
{
    /// <summary>Runs with the account's id when the broker answers a report by locking that account out here.</summary>
    public Func<long, Task>? KontoVorOrtSperren { get; set; }

    /// <summary>The accounts that have added this device.</summary>
    public async Task<IReadOnlyList<Kontozugang>> KontenAsync(CancellationToken ct = default) =>
        (await Vermittlungsaufruf.SendeAsync(_http, HttpMethod.Get, "api/familie/konten", await AusweisAsync(ct), null, ct))
        .Deserialize<List<Kontozugang>>(Vermittlungsaufruf.Json) ?? [];

    /// <summary>
    /// Reports an account that added this device for abuse, with a new report id each time; the broker takes the
    /// device out of that account. A device may report a few accounts a day ("limit").
    /// </summary>
    public async Task<Missbrauchsantwort> MissbrauchMeldenAsync(long kontoId, string meldung, string fassung, CancellationToken ct)
    {
        var antwort = (await Vermittlungsaufruf.SendeAsync(_http, HttpMethod.Post, "api/familie/missbrauch", await AusweisAsync(ct),
            new { kontoId, meldung, fassung }, ct)).Deserialize<Missbrauchsantwort>(Vermittlungsaufruf.Json) ?? new(false, "fehler", false);
        if (antwort.Gesperrt && KontoVorOrtSperren is { } sperren) await sperren(kontoId);
        return antwort;
    }

    /// <summary>
    /// Tells the broker what the protection of a running session reports ("bankfenster", "kennwortfeld", … or
    /// "frei"): a sensitive window raises an alarm for the device's guardians, "frei" ends it.
    /// </summary>
    public async Task SchutzMeldenAsync(string grund, CancellationToken ct = default) =>
        await Vermittlungsaufruf.SendeAsync(_http, HttpMethod.Post, "api/familie/schutz", await AusweisAsync(ct), new { grund }, ct);
}
