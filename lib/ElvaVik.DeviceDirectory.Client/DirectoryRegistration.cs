using Microsoft.AspNetCore.SignalR.Client;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>
/// Die Anmeldung eines Geräts bei der Vermittlung: Kennung, Kopplungscode, Name und Fassungen, belegt mit
/// dem Gerätegeheimnis. Mit <see cref="StarteAsync"/> ist das Gerät über den Hub online, nimmt die Signale
/// der Programme an und schickt seinen Herzschlag; <see cref="DisposeAsync"/> nimmt es wieder vom Netz.
/// </summary>
public sealed partial class DirectoryRegistration : IAsyncDisposable
{
    private readonly string _vermittlung, _name, _geheimnis;
    private readonly string? _hostFassung, _dienstFassung;
    private readonly int _herzschlagSekunden, _wiederverbindenSekunden;
    private readonly Func<string, bool> _fremdeZulassen;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _ende = new();
    private HubConnection? _hub;
    /// <summary>The credential of the hub connection and heartbeat, from the last registration.</summary>
    private string? _ausweis;

    /// <param name="geheimnis">The device secret; the first registration of the ID binds it to it.</param>
    /// <param name="herzschlagSekunden">Seconds between heartbeats while online; 0 sends none.</param>
    /// <param name="wiederverbindenSekunden">Wait before reconnecting a lost hub connection; 0 does not reconnect.</param>
    /// <param name="fremdeZulassen">Whether signals from a program connection outside the device's accounts
    /// reach <see cref="SignalVomProgramm"/>.</param>
    public DirectoryRegistration(string vermittlung, DeviceIdentity geraet, string name, string geheimnis, int herzschlagSekunden,
        string? hostFassung, int wiederverbindenSekunden, string? dienstFassung, Func<string, bool> fremdeZulassen)
    {
        (_vermittlung, Geraet, _name, _geheimnis, _herzschlagSekunden) = (vermittlung, geraet, name, geheimnis, herzschlagSekunden);
        (_hostFassung, _wiederverbindenSekunden, _dienstFassung, _fremdeZulassen) = (hostFassung, wiederverbindenSekunden, dienstFassung, fremdeZulassen);
        _http = Vermittlungsaufruf.Neu(vermittlung);
    }

    public DeviceIdentity Geraet { get; }

    /// <summary>Receives each program's signal: its connection, the kind, the JSON and whether the device is
    /// in that program's account.</summary>
    public Func<string, string, string, bool, Task>? SignalVomProgramm { get; set; }

    /// <summary>Registers ID, pairing code, name and versions (again), so the broker knows the current code.</summary>
    public async Task AktualisiereKopplungAsync(CancellationToken ct = default) =>
        _ausweis = (await Vermittlungsaufruf.SendeAsync(_http, HttpMethod.Post, "api/geraete/anmelden", null, new
        {
            kennung = Geraet.Kennung, geheimnis = _geheimnis, kopplungscode = Geraet.Kopplungscode, name = _name,
            hostFassung = _hostFassung, dienstFassung = _dienstFassung,
        }, ct)).GetProperty("ausweis").GetString();

    /// <summary>Goes online over the hub and starts the heartbeat.</summary>
    public async Task StarteAsync(CancellationToken ct = default)
    {
        var bau = new HubConnectionBuilder().WithUrl(_vermittlung.TrimEnd('/') + "/hub/signaling", o => o.AccessTokenProvider = async () =>
        {
            // Each connection registers anew, so the device comes back after the broker restarted.
            await AktualisiereKopplungAsync(_ende.Token);
            return _ausweis;
        });
        if (_wiederverbindenSekunden > 0)
            bau.WithAutomaticReconnect(Enumerable.Repeat(TimeSpan.FromSeconds(_wiederverbindenSekunden), 1000).ToArray());
        _hub = bau.Build();
        _hub.On<string, string, string, bool>("SignalFromClient", (verbindung, art, json, imKonto) =>
            SignalVomProgramm is { } empfang && (imKonto || _fremdeZulassen(verbindung)) ? empfang(verbindung, art, json, imKonto) : Task.CompletedTask);
        await _hub.StartAsync(ct);
        // The broker takes a connection only after its handshake; a first call through it waits for that, so the
        // device is online when this returns.
        await _hub.InvokeAsync<bool>("SignalToClient", "", "", "", ct);
        if (_herzschlagSekunden > 0) _ = HerzschlagAsync();
    }

    /// <summary>Sends a signal to a program connection; false when it is gone.</summary>
    public Task<bool> SignalZumProgrammAsync(string verbindung, string art, string json, CancellationToken ct = default) =>
        _hub!.InvokeAsync<bool>("SignalToClient", verbindung, art, json, ct);

    /// <summary>Shares the device's picture (at most 64 KiB, a format the program's bitmaps read) with its accounts.</summary>
    public async Task BildFreigebenAsync(byte[] bild, CancellationToken ct = default)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Put, "api/geraetebild") { Content = new ByteArrayContent(bild) };
        await Vermittlungsaufruf.SendeAsync(_http, anfrage, await AusweisAsync(ct), ct);
    }

    private async Task<string?> AusweisAsync(CancellationToken ct)
    {
        if (_ausweis is null) await AktualisiereKopplungAsync(ct);
        return _ausweis;
    }

    private async Task HerzschlagAsync()
    {
        using var takt = new PeriodicTimer(TimeSpan.FromSeconds(_herzschlagSekunden));
        try
        {
            do
            {
                // Only the uptime is known here; load, memory and battery stay unknown.
                try
                {
                    await Vermittlungsaufruf.SendeAsync(_http, HttpMethod.Post, "api/geraete/herzschlag", await AusweisAsync(_ende.Token),
                        new { zustand = new Geraetezustand(null, null, null, null, Environment.TickCount64 / 3_600_000.0) }, _ende.Token);
                }
                // A beat that fails is made up by the next one.
                catch (Exception) { }
            }
            while (await takt.WaitForNextTickAsync(_ende.Token));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Stops the heartbeat and closes the hub connection: the device is offline.</summary>
    public async ValueTask DisposeAsync()
    {
        await _ende.CancelAsync();
        if (_hub is not null) await _hub.DisposeAsync();
        _http.Dispose();
    }
}
