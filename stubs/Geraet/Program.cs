// Stand-in for a remote device (the program's other end): it registers its 9-digit ID and 8-character
// pairing code with the broker stand-in, stays online over the hub /hub/signaling with its heartbeat,
// goes offline when stopped and answers the programs' signals. It uses the client library's
// DirectoryRegistration and DeviceIdentity, as the program does when it shares itself.
// Start: Geraet [--vermittlung URL] [--kennung 123456789] [--code ABCD2345] [--ordner DIR] [--name NAME]
// [--bild FILE] [--pin NNNN] [--zustimmung ja|nein|frage] [--system windows|macos|linux] (session options and
// console commands: Sitzung.cs); the broker address comes from ELVAVIK_VERMITTLUNG when not given. ID and code, when not
// given, are made once and kept in the folder. It prints ID, code and broker address; Ctrl+C stops it.
using System.Runtime.InteropServices;
using System.Text.Json;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Geraet;

/// <summary>Ein Signal eines Programms: seine Hub-Verbindung, die Art, das JSON und ob das Gerät in seinem Konto ist.</summary>
public sealed record Signal(string Verbindung, string Art, string Json, bool ImKonto);

/// <summary>
/// The device: its state (ID, folder, hub registration) and the one place that dispatches each program
/// signal by its kind to the handlers in <see cref="Antworten"/>. The session, tools and family parts add
/// their handlers in their own files through the partial methods below.
/// </summary>
public sealed partial class Geraetedienst : IAsyncDisposable
{
    public DeviceIdentity Identitaet => Hub.Geraet;
    public required string Ordner { get; init; }
    /// <summary>The registration with the broker; it holds the hub connection.</summary>
    public required DirectoryRegistration Hub { get; init; }
    public required TextWriter Ausgabe { get; init; }
    public string Kennung => Identitaet.Kennung;

    /// <summary>The handlers by signal kind.</summary>
    public readonly Dictionary<string, Func<Signal, Task>> Antworten = [];

    public static async Task Main(string[] args)
    {
        var a = Enumerable.Range(0, args.Length / 2).ToDictionary(i => args[2 * i].TrimStart('-'), i => args[2 * i + 1]);
        var vermittlung = a.GetValueOrDefault("vermittlung") ?? Environment.GetEnvironmentVariable("ELVAVIK_VERMITTLUNG")
            ?? throw new ArgumentException("Die Adresse der Vermittlung fehlt: --vermittlung URL oder ELVAVIK_VERMITTLUNG.");
        var ordner = a.GetValueOrDefault("ordner")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elvavik-geraet");
        await using var geraet = await StarteAsync(vermittlung, ordner, a.GetValueOrDefault("kennung"), a.GetValueOrDefault("code"),
            a.GetValueOrDefault("name") ?? Environment.MachineName, Console.Out);
        geraet.SitzungEinstellen(a);
        if (a.TryGetValue("bild", out var bild)) await geraet.Hub.BildFreigebenAsync(await File.ReadAllBytesAsync(bild));
        var ende = new TaskCompletionSource();
        using var unterbrechen = PosixSignalRegistration.Create(PosixSignal.SIGINT, s => { s.Cancel = true; ende.TrySetResult(); });
        using var beenden = PosixSignalRegistration.Create(PosixSignal.SIGTERM, s => { s.Cancel = true; ende.TrySetResult(); });
        await ende.Task;
        geraet.Drucke("Gerät geht offline");
    }

    /// <summary>Registers the device kept in <paramref name="ordner"/> (ID and code made there when not given) and
    /// brings it online.</summary>
    public static async Task<Geraetedienst> StarteAsync(string vermittlung, string ordner, string? kennung, string? code, string name,
        TextWriter ausgabe)
    {
        var identitaet = DeviceIdentity.LoadOrCreate(ordner, kennung, code);
        var geheimnisDatei = Path.Combine(ordner, "geraetegeheimnis");
        if (!File.Exists(geheimnisDatei)) await File.WriteAllTextAsync(geheimnisDatei, Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)));
        var fassung = typeof(Geraetedienst).Assembly.GetName().Version!.ToString(3);
        // Programs outside the device's accounts may ask too; the session asks the person here for consent.
        var hub = new DirectoryRegistration(vermittlung, identitaet, name, await File.ReadAllTextAsync(geheimnisDatei), 30, fassung, 5,
            fassung, _ => true);
        var geraet = new Geraetedienst { Ordner = ordner, Hub = hub, Ausgabe = ausgabe };
        geraet.Antworten["update-suchen"] = geraet.UpdateSuchenAsync;
        geraet.SitzungAnmelden();
        geraet.WerkzeugeAnmelden();
        geraet.FamilieAnmelden();
        hub.SignalVomProgramm = (verbindung, art, json, imKonto) => geraet.EmpfangeAsync(new Signal(verbindung, art, json, imKonto));
        // The broker may still be starting (the README starts both in the background): try again each second.
        while (true)
            try { await hub.StarteAsync(); break; }
            catch (HttpRequestException) { await Task.Delay(1000); }
        geraet.Drucke($"Gerät {identitaet.Kennung}, Kopplungscode {identitaet.Kopplungscode}, online bei {vermittlung}");
        return geraet;
    }

    /// <summary>Adds the handlers of the remote session, the session tools and the family part.</summary>
    partial void SitzungAnmelden();
    partial void WerkzeugeAnmelden();
    partial void FamilieAnmelden();

    /// <summary>The one dispatch point of every program signal.</summary>
    private async Task EmpfangeAsync(Signal signal)
    {
        if (Antworten.TryGetValue(signal.Art, out var antwort)) await antwort(signal);
        else Drucke($"Unbekanntes Signal \"{signal.Art}\" von {signal.Verbindung}");
    }

    /// <summary>Sends a message to the program on this hub connection; false when it is gone.</summary>
    Task<bool> SendeAsync(string verbindung, string art, object inhalt) =>
        Hub.SignalZumProgrammAsync(verbindung, art, JsonSerializer.Serialize(inhalt));

    /// <summary>This stand-in has no newer version to fetch: it always answers that it is current.</summary>
    private Task UpdateSuchenAsync(Signal signal) =>
        SendeAsync(signal.Verbindung, "update-ergebnis", new { text = "Alles aktuell — es liegt nichts Neueres für dieses Gerät bereit." });

    public void Drucke(string zeile)
    {
        lock (Ausgabe) { Ausgabe.WriteLine(zeile); Ausgabe.Flush(); }
    }

    public ValueTask DisposeAsync() => Hub.DisposeAsync();
}
