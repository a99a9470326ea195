using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElvaVik.Probe.Kern;

/// <summary>Ein eigenes Pfadwerkzeug: ein Pfad auf dem Zielsystem, geöffnet oder als Inhalt aufgelistet.</summary>
public sealed record EigenesWerkzeug(string Name, string Path, bool Listing, string Zielsystem);

/// <summary>
/// Die eigenen Pfadwerkzeuge, als JSON-Liste in einer Datei je Konto auf diesem Gerät. Gelesen und
/// geschrieben wird unter einer Sperre; wer schreibt, gibt an, was er zuvor gelesen hat.
/// </summary>
public static class EigeneWerkzeuge
{
    const int Hoechstens = 80;
    static readonly object Sperre = new();

    public static bool BekanntesSystem(string system) => system is "windows" or "macos" or "linux";

    /// <summary>Die Datei des Kontos bei dieser Vermittlung.</summary>
    public static string KontoDatei(string vermittlung, string konto) => System.IO.Path.Combine(Verbindung.Profilordner,
        "eigenewerkzeuge-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(vermittlung.TrimEnd('/') + "\n" + konto.ToLowerInvariant())))[..16] + ".json");

    /// <summary>Die Liste; eine fehlende Datei ist leer, eine unlesbare wirft.</summary>
    public static IReadOnlyList<EigenesWerkzeug> Lesen(string datei) =>
        File.Exists(datei) ? JsonSerializer.Deserialize<EigenesWerkzeug[]>(File.ReadAllBytes(datei)) ?? [] : [];

    public static async Task<IReadOnlyList<EigenesWerkzeug>> LesenAsync(string datei) =>
        File.Exists(datei) ? JsonSerializer.Deserialize<EigenesWerkzeug[]>(await File.ReadAllBytesAsync(datei)) ?? [] : [];

    /// <summary>Wie <see cref="Lesen"/>, aber eine unlesbare Datei gibt eine leere Liste.</summary>
    public static IReadOnlyList<EigenesWerkzeug> Laden(string datei)
    {
        try { return Lesen(datei); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    /// <summary>Schreibt <paramref name="neu"/>, wenn die Datei noch <paramref name="alt"/> enthält; sonst IOException.</summary>
    public static void Speichern(string datei, IReadOnlyList<EigenesWerkzeug> alt, IReadOnlyList<EigenesWerkzeug> neu)
    {
        lock (Sperre)
        {
            if (!Lesen(datei).SequenceEqual(alt)) throw new IOException("Die eigenen Werkzeuge wurden inzwischen geändert.");
            Schreiben(datei, neu);
        }
    }

    /// <summary>Hängt ein Werkzeug an; false, wenn schon 80 da sind oder die Datei nicht geht.</summary>
    public static bool Anhaengen(string datei, EigenesWerkzeug werkzeug) =>
        Aendern(datei, alle => alle.Count >= Hoechstens ? null : [.. alle, werkzeug]);

    /// <summary>Ersetzt den Eintrag an <paramref name="index"/>, wenn dort noch <paramref name="alt"/> steht.</summary>
    public static bool Ersetzen(string datei, int index, EigenesWerkzeug alt, EigenesWerkzeug neu) => Aendern(datei, alle =>
    {
        if (index >= alle.Count || !Gleich(alle[index], alt)) return null;
        var liste = alle.ToArray();
        liste[index] = neu;
        return liste;
    });

    public static bool Gleich(EigenesWerkzeug a, EigenesWerkzeug b) => a == b;

    public static bool Passt(EigenesWerkzeug werkzeug, string system) => werkzeug.Zielsystem == system;

    /// <summary>Das Werkzeug des Geräts, das den Pfad öffnet oder seinen Inhalt auflistet.</summary>
    public static string Aktion(EigenesWerkzeug werkzeug) => werkzeug.Listing ? "ordner-inhalt" : "explorer-pfad";

    /// <summary>Ein absoluter Pfad des Systems: "C:\…" oder "\\server\freigabe…" unter Windows, "/…" sonst.</summary>
    public static bool PfadGueltig(string pfad, string system) =>
        pfad.Length <= 260 && !pfad.Any(char.IsControl) && (system == "windows"
            ? Regex.IsMatch(pfad, @"^([A-Za-z]:\\|\\\\[^\\]+\\[^\\]+)[^<>""|?*]*$")
            : BekanntesSystem(system) && pfad.StartsWith('/'));

    public static bool Gueltig(EigenesWerkzeug werkzeug) =>
        werkzeug.Name.Trim().Length is > 0 and <= 80 && PfadGueltig(werkzeug.Path, werkzeug.Zielsystem);

    static bool Aendern(string datei, Func<IReadOnlyList<EigenesWerkzeug>, IReadOnlyList<EigenesWerkzeug>?> aendern)
    {
        try
        {
            lock (Sperre)
            {
                if (aendern(Lesen(datei)) is not { } neu) return false;
                Schreiben(datei, neu);
                return true;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }

    // Written to a side file first, so a crash never leaves half a list.
    static void Schreiben(string datei, IReadOnlyList<EigenesWerkzeug> liste)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(datei))!);
        File.WriteAllBytes(datei + ".neu", JsonSerializer.SerializeToUtf8Bytes(liste));
        File.Move(datei + ".neu", datei, true);
    }
}

/// <summary>Wo das Programm seine eigenen Dateien hält, und die Wege, die eine Sitzung trägt.</summary>
public static class Verbindung
{
    public static string Profilordner { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elvavik");

    /// <summary>Der Weg der Dateien (Austauschordner des Geräts).</summary>
    public const string Dateien = "dateien";
}
