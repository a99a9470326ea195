using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.Kern;

/// <summary>
/// Die Mensch-Prüfung: holt eine Aufgabe der Vermittlung, löst sie (eine Rechenarbeit, die
/// einzelne Anmeldungen nicht spüren, Massenanmeldungen aber bremst) und bekommt dafür einen
/// Schlüssel, der einmal für Registrierung oder Kennwortcode gilt.
/// </summary>
public sealed class Menschpruefer
{
    private Task<string>? _lauf;

    /// <summary>Starts the check when the box is ticked.</summary>
    public Task VorbereitenAsync(string vermittlung) => _lauf = LoeseAsync(vermittlung);

    /// <summary>Hands over the key once; a missing or failed check is run now.</summary>
    public Task<string> NimmAsync(string vermittlung)
    {
        var lauf = _lauf is { IsFaulted: false, IsCanceled: false } bereit ? bereit : LoeseAsync(vermittlung);
        _lauf = null;
        return lauf;
    }

    private static async Task<string> LoeseAsync(string vermittlung)
    {
        using var http = Vermittlungsaufruf.Neu(vermittlung);
        var aufgabe = await Vermittlungsaufruf.SendeAsync(http, HttpMethod.Get, "api/mensch/aufgabe", null, null, default);
        var text = aufgabe.GetProperty("aufgabe").GetString() ?? "";
        var stellen = aufgabe.GetProperty("stellen").GetInt32();
        var zahl = await Task.Run(() => Suche(text, stellen));
        var antwort = await Vermittlungsaufruf.SendeAsync(http, HttpMethod.Post, "api/mensch/loesung", null,
            new { aufgabe = text, zahl }, default);
        return antwort.GetProperty("token").GetString() ?? "";
    }

    /// <summary>The first number whose SHA-256 of "aufgabe:zahl" starts with that many zero bits.</summary>
    private static long Suche(string aufgabe, int stellen)
    {
        for (long zahl = 0; ; zahl++)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(aufgabe + ":" + zahl));
            var nullen = 0;
            foreach (var b in hash)
            {
                nullen += b == 0 ? 8 : BitOperations.LeadingZeroCount((uint)b) - 24;
                if (b != 0) break;
            }
            if (nullen >= stellen) return zahl;
        }
    }
}
