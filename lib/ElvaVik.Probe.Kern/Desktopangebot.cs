using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.Kern;

/// <summary>
/// Das Aktualisierungsangebot der Vermittlung für ein Desktop-Paket: welche Fassung unter dem
/// Paketschlüssel (etwa support-linux-amd64-deb) bereitliegt, und das Laden der Paketdatei.
/// </summary>
public static class Desktopangebot
{
    /// <summary>An offered version, the package's file name and where it is downloaded.</summary>
    public sealed record Angebot(Version Fassung, string Datei, Uri Adresse);

    /// <summary>The machine architecture as the package kind names it: deb amd64, rpm x86_64 and
    /// aarch64, tgz and dmg the .NET names (x64, arm64).</summary>
    public static string Architektur(string art) => (RuntimeInformation.OSArchitecture, art) switch
    {
        (Architecture.X64, "deb") => "amd64",
        (Architecture.X64, "rpm") => "x86_64",
        (Architecture.Arm64, "rpm") => "aarch64",
        (var a, _) => a.ToString().ToLowerInvariant(),
    };

    /// <summary>The broker's offer for the package key; null when it has none or none newer than
    /// <paramref name="laufend"/>.</summary>
    public static async Task<Angebot?> HoleAsync(string vermittlung, string datei, Version laufend)
    {
        using var http = Vermittlungsaufruf.Neu(vermittlung);
        using var antwort = await http.GetAsync("api/aktualisierung/" + Uri.EscapeDataString(datei));
        if (antwort.StatusCode == HttpStatusCode.NotFound) return null;
        antwort.EnsureSuccessStatusCode();
        var angebot = await antwort.Content.ReadFromJsonAsync<JsonElement>();
        var fassung = Drei(Version.Parse(angebot.GetProperty("fassung").GetString()!));
        return fassung > Drei(laufend)
            ? new Angebot(fassung, angebot.GetProperty("datei").GetString()!, new Uri(http.BaseAddress!, angebot.GetProperty("adresse").GetString()))
            : null;
    }

    // Three parts, so 1.2 and the assembly's 1.2.0.0 both compare as 1.2.0 and ToString(3) works.
    private static Version Drei(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>Downloads the package into <paramref name="zielordner"/>, reporting 0..1, and returns
    /// its path. A package the broker no longer holds ends in an InvalidOperationException.</summary>
    public static async Task<string> LadeAsync(Angebot angebot, string zielordner, IProgress<double> fortschritt)
    {
        Directory.CreateDirectory(zielordner);
        // Only the file name is taken, so an offer cannot write outside the folder.
        var pfad = Path.Combine(zielordner, Path.GetFileName(angebot.Datei));
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var antwort = await http.GetAsync(angebot.Adresse, HttpCompletionOption.ResponseHeadersRead);
        if (antwort.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException("Die neue Fassung liegt nicht mehr bereit.");
        antwort.EnsureSuccessStatusCode();
        long gesamt = antwort.Content.Headers.ContentLength ?? 0, geladen = 0;
        await using (var quelle = await antwort.Content.ReadAsStreamAsync())
        await using (var ziel = File.Create(pfad))
        {
            var puffer = new byte[81920];
            for (int n; (n = await quelle.ReadAsync(puffer)) > 0;)
            {
                await ziel.WriteAsync(puffer.AsMemory(0, n));
                geladen += n;
                if (gesamt > 0) fortschritt.Report((double)geladen / gesamt);
            }
        }
        // Without a length the bar jumps to full at the end.
        if (gesamt <= 0) fortschritt.Report(1);
        return pfad;
    }
}
