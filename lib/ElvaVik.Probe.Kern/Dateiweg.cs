using System.Text.Json;

namespace ElvaVik.Probe.Kern;

/// <summary>
/// Die Dateien einer Sitzung: der Austauschordner des Geräts. Gesendet und geholt wird in Stücken,
/// jedes eine Frage mit Antwort; ein abgebrochenes Senden setzt das Gerät beim nächsten Mal fort.
/// Eine Absage des Geräts kommt als (false, Grund) zurück, ein Abbruch als (false, "Abgebrochen.").
/// </summary>
public sealed class Dateiweg
{
    public sealed record Eintrag(string Name, long Groesse);

    // Pieces stay well below the hub's 32 KB message limit once base64 and JSON are added.
    const int Stueck = 16 * 1024;
    readonly Func<string, object?, Task<JsonElement>> _frage;

    internal Dateiweg(Func<string, object?, Task<JsonElement>> frage) => _frage = frage;

    /// <summary>Wie viele Bytes das Gerät beim letzten Senden schon hatte.</summary>
    public long Fortgesetzt { get; private set; }

    public async Task<IReadOnlyList<Eintrag>> ListeAsync() =>
        (await _frage("dateien", null)).GetProperty("dateien").Deserialize<Eintrag[]>(JsonSerializerOptions.Web)!;

    public async Task<(bool, string)> SendeAsync(string name, Stream strom, long groesse, IProgress<double> fortschritt,
        CancellationToken abbruch)
    {
        Fortgesetzt = 0;
        var puffer = new byte[Stueck];
        try
        {
            var d = await _frage("datei-beginn", new { name, groesse });
            if (Fehler(d) is { } absage) return (false, absage);
            long ab = Fortgesetzt = d.GetProperty("vorhanden").GetInt64();
            if (strom.CanSeek) strom.Position = ab;
            else for (long rest = ab; rest > 0; rest -= Stueck) await strom.ReadExactlyAsync(puffer, 0, (int)Math.Min(rest, Stueck), abbruch);
            for (int n; (n = await strom.ReadAtLeastAsync(puffer, Stueck, false, abbruch)) > 0; ab += n)
            {
                abbruch.ThrowIfCancellationRequested();
                if (Fehler(await _frage("datei-teil", new { name, ab, daten = puffer[..n] })) is { } fehler) return (false, fehler);
                fortschritt.Report(groesse > 0 ? (double)(ab + n) / groesse : 1);
            }
            d = await _frage("datei-ende", new { name, groesse = ab });
            return Fehler(d) is { } f ? (false, f) : (true, d.GetProperty("grund").GetString()!);
        }
        catch (OperationCanceledException) when (abbruch.IsCancellationRequested)
        {
            return (false, "Abgebrochen.");
        }
    }

    /// <summary>Holt die Datei <paramref name="name"/> aus dem Austauschordner nach <paramref name="ziel"/>.</summary>
    public async Task<(bool, string)> ErhalteAsync(string name, Stream ziel, IProgress<double> fortschritt, CancellationToken abbruch)
    {
        try
        {
            for (long ab = 0, groesse = 1; ab < groesse;)
            {
                abbruch.ThrowIfCancellationRequested();
                var d = await _frage("datei-lesen", new { name, ab });
                if (Fehler(d) is { } fehler) return (false, fehler);
                var daten = d.GetProperty("daten").GetBytesFromBase64();
                groesse = d.GetProperty("groesse").GetInt64();
                // An empty piece before the end means the file shrank on the device.
                if (daten.Length == 0 && ab < groesse) return (false, "Die Datei hat sich auf dem Gerät geändert.");
                await ziel.WriteAsync(daten, abbruch);
                ab += daten.Length;
                fortschritt.Report(groesse > 0 ? (double)ab / groesse : 1);
            }
            return (true, "");
        }
        catch (OperationCanceledException) when (abbruch.IsCancellationRequested)
        {
            return (false, "Abgebrochen.");
        }
    }

    static string? Fehler(JsonElement antwort) => antwort.TryGetProperty("fehler", out var f) ? f.GetString() : null;
}
