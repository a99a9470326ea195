using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Transport.WebRtc;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElvaVik.Probe.Kern;

/// <summary>
/// Eine Sitzung zu einem Gerät. Aufgebaut wird sie über den Hub der Vermittlung (Angebot, PIN,
/// Zustimmung am Gerät, Antwort); danach laufen Bild und Nachrichten über den WebRTC-Empfänger.
/// </summary>
/// <remarks>
/// Every message is an <c>art</c> with a JSON object. A request goes out through
/// <see cref="FrageAsync"/> with an "id"; the device answers with art "antwort" and the same id.
/// A notice from the device runs the method marked <c>[Meldung("art")]</c>, which takes the JSON
/// object; where the device asks with an "id", that method answers with art "antwort" and the id
/// through <see cref="SendeAsync"/>. Partial files add their requests and notices the same way.
/// </remarks>
public sealed partial class Fernsitzung : IAsyncDisposable
{
    [AttributeUsage(AttributeTargets.Method)]
    private sealed class Meldung(string art) : Attribute
    {
        public string Art { get; } = art;
    }

    static readonly Dictionary<string, MethodInfo> Meldungen = typeof(Fernsitzung)
        .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
        .Where(m => m.GetCustomAttribute<Meldung>() is not null)
        .ToDictionary(m => m.GetCustomAttribute<Meldung>()!.Art);

    static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    /// <summary>Der Weg, den Bild und Nachrichten nehmen: beide Seiten über die Vermittlung.</summary>
    public sealed record Netzpfad(string Kuerzel, string EigeneArt, string EigeneAdresse, string FremdeArt, string FremdeAdresse);

    readonly HubConnection _hub;
    readonly WebRtcVideoReceiver _empfaenger;
    readonly string _hostId;
    readonly Channel<(string Art, string Json)> _aufbau = Channel.CreateUnbounded<(string, string)>();
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _fragen = new();
    readonly CancellationTokenSource _ende = new();
    Task _ausgang = Task.CompletedTask;
    int _letzteFrage, _beendet;

    Fernsitzung(string vermittlung, string token, string hostId)
    {
        _hostId = hostId;
        _hub = new HubConnectionBuilder()
            .WithUrl(vermittlung.TrimEnd('/') + "/hub/signaling", o => o.AccessTokenProvider = () => Task.FromResult<string?>(token))
            .Build();
        _empfaenger = new WebRtcVideoReceiver(NullLogger.Instance, bild => { Bild?.Invoke(bild); return Task.CompletedTask; },
            (art, json) => _hub.SendAsync("SignalToHost", _hostId, art, json));
        _empfaenger.Nachricht += Eingang;
        _hub.On<string, string>("SignalFromHost", Empfangen);
        _hub.Closed += _ =>
        {
            _aufbau.Writer.TryComplete();
            Beende("Die Verbindung zur Vermittlung ist unterbrochen.", true, false);
            return Task.CompletedTask;
        };
        string adresse = new Uri(vermittlung).Authority;
        Netzdetails = new("relay", "relay", adresse, "relay", adresse);
    }

    public event Action<EncodedFrame>? Bild;
    /// <summary>Das Ende der Sitzung, mit seinem Grund; es kommt genau einmal.</summary>
    public event Action<string>? Beendet;
    public event Action<string>? SystemGemeldet;
    public event Action<double, double>? ZielzeigerGemeldet;
    /// <summary>Die Zeigerform als "breite;hoehe;hotX;hotY;dpi;png-base64" (breite 0: keine eigene Form).</summary>
    public event Action<string>? ZielzeigerformGemeldet;
    public event Action<bool>? SperreGemeldet;
    public event Action<Schutzmeldung>? SchutzstandGemeldet;
    /// <summary>Jemand will der laufenden Sitzung beitreten; die Antwort sagt, ob er darf.</summary>
    public Func<string, Task<bool>>? DazuFrage { get; set; }

    public CancellationToken Sitzungsende => _ende.Token;
    public bool IstOffen => VerbundenSeit is not null && !_ende.IsCancellationRequested;
    public string? Endgrund { get; private set; }
    /// <summary>Ob nach diesem Ende ein neuer Aufbau sinnvoll ist (Netzfehler, Neustart des Geräts).</summary>
    public bool WiederaufnahmeErlaubt { get; private set; }
    /// <summary>Die Person am Gerät hat die Sitzung beendet.</summary>
    public bool VomBesitzerGetrennt { get; private set; }
    public string Zielsystem { get; private set; } = "";
    public Schutzmeldung? Schutzstand { get; private set; }
    public string Netzweg => "über die Vermittlung";
    public Netzpfad Netzdetails { get; }
    public DateTimeOffset? VerbundenSeit { get; private set; }
    public WebRtcVideoReceiver.Empfangsmesswerte? Empfangsmesswerte => _empfaenger.Messwerte;

    /// <summary>
    /// Baut die Sitzung zu <paramref name="hostId"/> auf. Eine Absage des Geräts (PIN, Zustimmung)
    /// geht an <paramref name="hinweis"/> und als InvalidOperationException hinaus; ein nicht
    /// erreichbares Gerät oder ein abgerissener Weg als HttpRequestException.
    /// </summary>
    public static async Task<Fernsitzung> OeffneAsync(string vermittlung, string token, string hostId, string kennung,
        string konto, Action<string> fortschritt, Func<Task<string?>> pinAbfrage, bool eigenesGeraet,
        Action<string> hinweis, CancellationToken abbruch)
    {
        var sitzung = new Fernsitzung(vermittlung, token, hostId);
        try
        {
            await sitzung._hub.StartAsync(abbruch);
            var angebot = await sitzung._empfaenger.CreateOfferAsync();
            if (!await sitzung._hub.InvokeAsync<bool>("SignalToHost", hostId, "sitzung-angebot",
                    JsonSerializer.Serialize(new { sdp = angebot.Sdp, kennung, konto, eigenesGeraet }, Json), abbruch))
                throw new HttpRequestException("Das Gerät ist gerade nicht erreichbar.");
            fortschritt("Warte auf das Gerät …");
            await foreach (var (art, json) in sitzung._aufbau.Reader.ReadAllAsync(abbruch))
            {
                var d = JsonSerializer.Deserialize<JsonElement>(json);
                switch (art)
                {
                    case "sitzung-antwort":
                        return sitzung;
                    case "sitzung-warte":
                        fortschritt("Warte auf Bestätigung am Gerät …");
                        break;
                    case "sitzung-pin":
                        if (d.TryGetProperty("falsch", out var falsch) && falsch.GetBoolean())
                            hinweis("Die PIN stimmt nicht.");
                        if (await pinAbfrage() is not { } pin)
                            throw Absage("Keine PIN eingegeben.");
                        await sitzung._hub.InvokeAsync<bool>("SignalToHost", hostId, "sitzung-pin",
                            JsonSerializer.Serialize(new { pin }, Json), abbruch);
                        break;
                    case "sitzung-absage":
                        throw Absage(d.GetProperty("grund").GetString()!);
                    case "getrennt":
                        throw new HttpRequestException("Die Verbindung zum Gerät ist unterbrochen.");
                }
            }
            throw new HttpRequestException("Die Verbindung zur Vermittlung ist unterbrochen.");
        }
        catch
        {
            await sitzung.DisposeAsync();
            throw;
        }

        Exception Absage(string grund)
        {
            hinweis(grund);
            return new InvalidOperationException(grund);
        }
    }

    Task Empfangen(string art, string json)
    {
        if (VerbundenSeit is not null) return _empfaenger.EmpfangeAsync(art, json);
        // The answer is taken here, before the frames that follow it arrive.
        if (art == "sitzung-antwort")
        {
            try
            {
                var d = JsonSerializer.Deserialize<JsonElement>(json);
                _empfaenger.SetRemoteDescription(new("answer", d.GetProperty("sdp").GetString()!));
                Zielsystem = d.GetProperty("system").GetString()!;
                Schutzstand = d.GetProperty("schutz").Deserialize<Schutzmeldung>(Json);
                VerbundenSeit = DateTimeOffset.UtcNow;
            }
            catch (Exception ex)
            {
                (art, json) = ("sitzung-absage", JsonSerializer.Serialize(new { grund = ex.Message }, Json));
            }
        }
        _aufbau.Writer.TryWrite((art, json));
        return Task.CompletedTask;
    }

    void Eingang(string art, string json)
    {
        if (Meldungen.TryGetValue(art, out var tun))
            tun.Invoke(this, [JsonSerializer.Deserialize<JsonElement>(json)]);
    }

    /// <summary>Sends a message; messages leave in the order they were sent.</summary>
    Task SendeAsync(string art, object? daten = null, int? id = null)
    {
        var json = JsonSerializer.SerializeToNode(daten ?? new { }, Json)!.AsObject();
        if (id is not null) json["id"] = id;
        lock (_fragen)
            return _ausgang = _ausgang.ContinueWith(_ => _empfaenger.SendeAsync(art, json.ToJsonString())).Unwrap();
    }

    void Sende(string art, object? daten = null)
    {
        if (IstOffen) _ = SendeAsync(art, daten);
    }

    /// <summary>Sends a request and waits for the device's answer (art "antwort" with the same id).</summary>
    async Task<JsonElement> FrageAsync(string art, object? daten = null)
    {
        int id = Interlocked.Increment(ref _letzteFrage);
        var antwort = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _fragen[id] = antwort;
        try
        {
            await SendeAsync(art, daten, id);
            return await antwort.Task.WaitAsync(TimeSpan.FromSeconds(15), Sitzungsende);
        }
        // An answer that came just before the session's end (a restart answers, then ends) still counts.
        catch (OperationCanceledException) when (antwort.Task.IsCompletedSuccessfully)
        {
            return antwort.Task.Result;
        }
        finally
        {
            _fragen.TryRemove(id, out _);
        }
    }

    [Meldung("antwort")]
    void Beantwortet(JsonElement d)
    {
        if (_fragen.TryGetValue(d.GetProperty("id").GetInt32(), out var frage)) frage.TrySetResult(d);
    }

    /// <summary>Position in Anteilen (0..1) des Fernbilds.</summary>
    public void Zeiger(double x, double y) => Sende("zeiger", new { x, y });

    /// <summary>Maustaste 0 links, 1 rechts, 2 Mitte.</summary>
    public void Taste(int taste, bool unten) => Sende("taste", new { taste, unten });

    public void Klick(double x, double y, bool unten)
    {
        Zeiger(x, y);
        Taste(0, unten);
    }

    /// <summary>Rad in Schritten zu 120 je Raste.</summary>
    public void Rad(int schritte) => Sende("rad", new { schritte });

    /// <summary>Taste als Windows-Tastencode.</summary>
    public void Tastencode(int code, bool unten) => Sende("tastencode", new { code, unten });

    public void Tippe(string text) => Sende("tippe", new { text });

    public void StrgAltEntf() => Sende("strg-alt-entf");

    /// <summary>Das Gerät meldet von nun an, wo sein Zeiger steht und welche Form er hat.</summary>
    public void ZielzeigerAnfordern() => Sende("zielzeiger");

    public async Task SystemErfragenAsync()
    {
        Zielsystem = (await FrageAsync("system")).GetProperty("system").GetString()!;
        SystemGemeldet?.Invoke(Zielsystem);
    }

    [Meldung("zielzeiger")]
    void ZielzeigerEmpfangen(JsonElement d) =>
        ZielzeigerGemeldet?.Invoke(d.GetProperty("x").GetDouble(), d.GetProperty("y").GetDouble());

    [Meldung("zeigerform")]
    void ZeigerformEmpfangen(JsonElement d) => ZielzeigerformGemeldet?.Invoke(d.GetProperty("form").GetString()!);

    [Meldung("sperre")]
    void SperreEmpfangen(JsonElement d) => SperreGemeldet?.Invoke(d.GetProperty("gesperrt").GetBoolean());

    [Meldung("schutz")]
    void SchutzEmpfangen(JsonElement d)
    {
        var meldung = d.Deserialize<Schutzmeldung>(Json)!;
        Schutzstand = meldung;
        SchutzstandGemeldet?.Invoke(meldung);
    }

    [Meldung("dazu")]
    async Task DazuGefragt(JsonElement d)
    {
        bool ja = DazuFrage is { } frage && await frage(d.GetProperty("wer").GetString()!);
        await SendeAsync("antwort", new { ja }, d.GetProperty("id").GetInt32());
    }

    [Meldung("sitzung-ende")]
    void VomGeraetBeendet(JsonElement d) => Beende(d.GetProperty("grund").GetString()!,
        d.GetProperty("wiederaufnahme").GetBoolean(), d.GetProperty("besitzer").GetBoolean());

    [Meldung("getrennt")]
    void Getrennt(JsonElement _) => Beende("Die Verbindung zum Gerät ist unterbrochen.", true, false);

    void Beende(string grund, bool wiederaufnahme, bool besitzer)
    {
        if (Interlocked.Exchange(ref _beendet, 1) != 0) return;
        (Endgrund, WiederaufnahmeErlaubt, VomBesitzerGetrennt) = (grund, wiederaufnahme, besitzer);
        _ende.Cancel();
        Beendet?.Invoke(grund);
    }

    /// <summary>Trennt die Sitzung; das Gerät erfährt es vom Hub.</summary>
    public async ValueTask DisposeAsync()
    {
        Beende("Getrennt", false, false);
        await _empfaenger.DisposeAsync();
        await _hub.DisposeAsync();
    }
}
