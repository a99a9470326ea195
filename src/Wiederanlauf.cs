using System.Net;
namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Verbindungsneuaufbau nach einem Netzfehler: fünf steigende Versuche genügen für reale Aussetzer,
/// danach braucht es eine bewusste Benutzerhandlung. Endgültige Antworten vom Server-Code beenden
/// den Lauf sofort.
/// </summary>
public static class Wiederanlauf
{
    /// <summary>
    /// Bestanden ends the run with success. Beenden ends it at once without further attempts.
    /// Wiederholen moves on to the next pause.
    /// </summary>
    public enum Ergebnis { Bestanden, Wiederholen, Beenden }

    /// <summary>
    /// Transient failures are timeouts, cancellations, HTTP errors without a status, 5xx, 408 and
    /// 429. Any other status counts as a final answer.
    /// </summary>
    public static bool IstNetzfehler(Exception ex)
        => ex is TimeoutException or TaskCanceledException
           || (ex is HttpRequestException a
               && (a.StatusCode is null || (int)a.StatusCode >= 500 || a.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests));

    public static async Task<bool> VersucheAsync(
        Func<bool> erlaubt, Func<CancellationToken, Task<Ergebnis>> verbinde,
        Action<int, int, int> melde, CancellationToken ct,
        Func<TimeSpan, CancellationToken, Task>? warte = null)
    {
        // Pauses in seconds, five attempts and 59 s of waiting at most.
        var pausen = new[] { 2, 4, 8, 15, 30 };
        warte ??= Task.Delay;
        for (int i = 0; i < pausen.Length && erlaubt(); i++)
        {
            ct.ThrowIfCancellationRequested();
            melde(i + 1, pausen.Length, pausen[i]);
            await warte(TimeSpan.FromSeconds(pausen[i]), ct);
            ct.ThrowIfCancellationRequested();
            // Checked again after the wait, since permission may have been withdrawn while
            // waiting.
            if (!erlaubt()) return false;
            var erg = await verbinde(ct);
            ct.ThrowIfCancellationRequested();
            if (erg == Ergebnis.Bestanden) return true;
            if (erg == Ergebnis.Beenden) return false;
        }
        return false;
    }

    public static string Grund(string? grund, string titel)
    {
        // Strips any repeated "titel:" prefix, e.g. Grund("Fehler: Fehler: Zeit", "Fehler") gives
        // "Zeit". A reason equal to the title alone yields an empty result.
        var zeile = grund?.Trim() ?? "";
        while (zeile.StartsWith(titel + ":", StringComparison.OrdinalIgnoreCase))
            zeile = zeile[(titel.Length + 1)..].Trim();
        return zeile.Equals(titel, StringComparison.OrdinalIgnoreCase) ? "" : zeile;
    }
}
