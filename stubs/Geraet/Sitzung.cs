// The device's side of the remote session: it takes a program's offer (with the PIN where the
// device asks for one and the person's consent for a caller outside its accounts), answers it,
// sends its generated screen as H.264 at ten frames a second, applies the program's input to
// that screen, reports its system, pointer and pointer shape, protection and lock notices, and
// ends or drops sessions. Start options: --pin NNNN (ask this PIN), --zustimmung ja|nein|frage
// (consent for callers outside the accounts; "frage" asks here), --system windows|macos|linux.
// Console commands: ja / nein (consent), ende GRUND, weg SEKUNDEN, schutz GRUND|frei, sperre an|aus (and Werkzeuge.cs's chat, ablage).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using ElvaVik.Codec.OpenH264;
using ElvaVik.Transport.WebRtc;

namespace ElvaVik.Geraet;

public sealed partial class Geraetedienst
{
    /// <summary>A program's session: its connection, the PINs it sends, whether it is open and wants pointer reports.</summary>
    public sealed class Sitzung(string verbindung)
    {
        public string Verbindung => verbindung;
        public readonly Channel<string> Pins = Channel.CreateUnbounded<string>();
        public readonly CancellationTokenSource Ende = new();
        public bool Offen, ZeigerMelden;
        public long Paket;
    }

    readonly ConcurrentDictionary<string, Sitzung> _sitzungen = new();
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _fragen = new();
    TaskCompletionSource<bool>? _zustimmung;
    object _schutz = new { grund = "frei", gesperrt = false, seitUtc = DateTime.UtcNow };
    int _letzteFrage, _bilderLaufen, _schluesselbild;

    /// <summary>The PIN a program must give before its session opens; null asks for none.</summary>
    public string? Pin { get; set; }
    /// <summary>Whether the person here lets a caller outside the device's accounts in (its account given).</summary>
    public Func<string, Task<bool>> Zustimmung { get; set; } = _ => Task.FromResult(false);
    public string Betriebssystem { get; set; } = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
    /// <summary>The chosen screen (Werkzeuge.cs switches it).</summary>
    public Geraetebild Bild { get; private set; } = new("Testgerät");
    public IEnumerable<Sitzung> OffeneSitzungen => _sitzungen.Values.Where(s => s.Offen);

    partial void SitzungAnmelden()
    {
        Antworten["sitzung-angebot"] = signal =>
        {
            _ = AufbauAsync(_sitzungen[signal.Verbindung] = new Sitzung(signal.Verbindung), signal);
            return Task.CompletedTask;
        };
        Antworten["sitzung-pin"] = signal =>
        {
            if (_sitzungen.TryGetValue(signal.Verbindung, out var s)) s.Pins.Writer.TryWrite(Lies(signal).GetProperty("pin").GetString()!);
            return Task.CompletedTask;
        };
        Antworten["getrennt"] = signal =>
        {
            if (_sitzungen.TryRemove(signal.Verbindung, out var s))
            {
                s.Ende.Cancel();
                Drucke($"Sitzung {signal.Verbindung} getrennt");
            }
            return Task.CompletedTask;
        };
        Antworten["antwort"] = signal =>
        {
            var d = Lies(signal);
            if (_fragen.TryGetValue(d.GetProperty("id").GetInt32(), out var frage)) frage.TrySetResult(d);
            return Task.CompletedTask;
        };
        Antworten["system"] = signal => Beantworte(signal, _ => new { system = Betriebssystem });
        Antworten["zielzeiger"] = signal =>
        {
            if (Offen(signal) is not { } s) return Task.CompletedTask;
            s.ZeigerMelden = true;
            lock (Bild) return Task.WhenAll(SendeAsync(s, "zielzeiger", new { x = Bild.Zeigerstelle.X, y = Bild.Zeigerstelle.Y }),
                SendeAsync(s, "zeigerform", new { form = Geraetebild.Formtext(Bild.Zeigerform) }));
        };
        Antworten["zeiger"] = signal => EingabeAsync(signal, d => Bild.Zeiger(d.GetProperty("x").GetDouble(), d.GetProperty("y").GetDouble()));
        Antworten["taste"] = signal => EingabeAsync(signal, d => Bild.Taste(d.GetProperty("taste").GetInt32(), d.GetProperty("unten").GetBoolean()));
        Antworten["rad"] = signal => EingabeAsync(signal, d => Bild.Rad(d.GetProperty("schritte").GetInt32()));
        Antworten["tastencode"] = signal => EingabeAsync(signal, d => Bild.Tastencode(d.GetProperty("code").GetInt32(), d.GetProperty("unten").GetBoolean()));
        Antworten["tippe"] = signal => EingabeAsync(signal, d => Bild.Tippe(d.GetProperty("text").GetString()!));
        Antworten["strg-alt-entf"] = signal => EingabeAsync(signal, _ => Bild.StrgAltEntf());
    }

    /// <summary>Takes the session options from the command line and reads the console commands.</summary>
    public void SitzungEinstellen(Dictionary<string, string> optionen)
    {
        Pin = optionen.GetValueOrDefault("pin");
        Betriebssystem = optionen.GetValueOrDefault("system") ?? Betriebssystem;
        Zustimmung = optionen.GetValueOrDefault("zustimmung") switch
        {
            "ja" => _ => Task.FromResult(true),
            "nein" => _ => Task.FromResult(false),
            _ => konto =>
            {
                Drucke($"{konto} möchte sich verbinden. Zulassen? ja / nein");
                return (_zustimmung = new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            },
        };
        _ = Task.Run(async () =>
        {
            while (Console.ReadLine() is { } zeile)
            {
                var (befehl, rest) = zeile.Trim().Split(' ', 2) is var t ? (t[0], t.Length > 1 ? t[1] : "") : default;
                switch (befehl)
                {
                    case "ja" or "nein": _zustimmung?.TrySetResult(befehl == "ja"); break;
                    case "ende": await BeendeSitzungenAsync(rest.Length > 0 ? rest : "Am Gerät beendet."); break;
                    case "weg": await UnterbrecheAsync(TimeSpan.FromSeconds(int.TryParse(rest, out var s) ? s : 10)); break;
                    case "schutz": await MeldeSchutzAsync(rest.Length > 0 ? rest : "frei"); break;
                    case "sperre": await MeldeSperreAsync(rest == "an"); break;
                    case "chat": await SchreibeAsync(rest); break;
                    case "ablage": await KopiereAsync(rest); break;
                    default: Drucke("Befehle: ja, nein, ende GRUND, weg SEKUNDEN, schutz GRUND|frei, sperre an|aus, chat TEXT, ablage TEXT"); break;
                }
            }
        });
    }

    static JsonElement Lies(Signal signal) => JsonSerializer.Deserialize<JsonElement>(signal.Json);

    Sitzung? Offen(Signal signal) => _sitzungen.TryGetValue(signal.Verbindung, out var s) && s.Offen ? s : null;

    Task<bool> SendeAsync(Sitzung s, string art, object inhalt) => SendeAsync(s.Verbindung, art, inhalt);

    Task MeldeAllenAsync(string art, object inhalt) => Task.WhenAll(OffeneSitzungen.Select(s => SendeAsync(s, art, inhalt)));

    async Task AufbauAsync(Sitzung s, Signal angebot)
    {
        try
        {
            var d = Lies(angebot);
            string konto = d.GetProperty("konto").GetString()!;
            string? absage = null;
            Drucke($"Sitzungswunsch von {konto} ({s.Verbindung})");
            if (Pin is not null && !await PinPruefenAsync(s))
                absage = "Die PIN war dreimal falsch.";
            if (absage is null && !angebot.ImKonto)
            {
                await SendeAsync(s, "sitzung-warte", new { });
                if (!await Zustimmung(konto).WaitAsync(s.Ende.Token)) absage = "Am Gerät abgelehnt.";
            }
            if (absage is null && OffeneSitzungen.FirstOrDefault() is { } laufend
                && !(await FrageAsync(laufend, "dazu", new { wer = konto })).GetProperty("ja").GetBoolean())
                absage = "Die laufende Sitzung lässt niemanden dazu.";
            if (absage is not null)
            {
                _sitzungen.TryRemove(s.Verbindung, out _);
                await SendeAsync(s, "sitzung-absage", new { grund = absage });
                Drucke($"Sitzung von {konto} abgesagt: {absage}");
                return;
            }
            var antwort = Videopaket.Antwort(new("offer", d.GetProperty("sdp").GetString()!));
            // Open before the answer goes out, so that what the program sends or asks next already finds it open; the
            // next picture after the answer is a keyframe.
            s.Offen = true;
            await SendeAsync(s, "sitzung-antwort", new { sdp = antwort.Sdp, system = Betriebssystem, schutz = _schutz });
            _schluesselbild = 1;
            Drucke($"Sitzung von {konto} offen");
            if (Interlocked.Exchange(ref _bilderLaufen, 1) == 0) _ = BilderSendenAsync();
        }
        catch (Exception ex)
        {
            _sitzungen.TryRemove(s.Verbindung, out _);
            Drucke($"Sitzungsaufbau abgebrochen: {ex.Message}");
        }
    }

    async Task<bool> PinPruefenAsync(Sitzung s)
    {
        for (int versuch = 0; versuch < 3; versuch++)
        {
            await SendeAsync(s, "sitzung-pin", new { falsch = versuch > 0 });
            if (await s.Pins.Reader.ReadAsync(s.Ende.Token) == Pin) return true;
        }
        return false;
    }

    /// <summary>Asks a program a question (with an "id"); it answers with art "antwort" and the same id.</summary>
    async Task<JsonElement> FrageAsync(Sitzung s, string art, object inhalt)
    {
        int id = Interlocked.Increment(ref _letzteFrage);
        var antwort = _fragen[id] = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            var json = JsonSerializer.SerializeToNode(inhalt)!.AsObject();
            json["id"] = id;
            await SendeAsync(s, art, json);
            return await antwort.Task.WaitAsync(TimeSpan.FromMinutes(1), s.Ende.Token);
        }
        finally
        {
            _fragen.TryRemove(id, out _);
        }
    }

    /// <summary>Applies input of an open session to the screen and reports the pointer where it moved or changed shape.</summary>
    async Task EingabeAsync(Signal signal, Action<JsonElement> tun)
    {
        if (Offen(signal) is null) return;
        (double X, double Y) stelle, vorherStelle;
        string form, vorherForm;
        lock (Bild)
        {
            (vorherStelle, vorherForm) = (Bild.Zeigerstelle, Bild.Zeigerform);
            tun(Lies(signal));
            (stelle, form) = (Bild.Zeigerstelle, Bild.Zeigerform);
        }
        foreach (var s in OffeneSitzungen.Where(s => s.ZeigerMelden))
        {
            if (stelle != vorherStelle) await SendeAsync(s, "zielzeiger", new { x = stelle.X, y = stelle.Y });
            if (form != vorherForm) await SendeAsync(s, "zeigerform", new { form = Geraetebild.Formtext(form) });
        }
    }

    /// <summary>Sends the screen to every open session while there is one; an IDR frame every two seconds and for each new session.</summary>
    async Task BilderSendenAsync()
    {
        var bibliothek = await OpenH264Beschaffung.StelleSicherAsync();
        if (!bibliothek.Erfolg)
        {
            Drucke(bibliothek.Meldung);
            return;
        }
        using var kodierer = new H264Kodierer(bibliothek.Pfad!, Bild.Breite, Bild.Hoehe, 10);
        using var takt = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
        var uhr = Stopwatch.StartNew();
        for (long n = 0; await takt.WaitForNextTickAsync(); n++)
        {
            if (!OffeneSitzungen.Any())
            {
                Volatile.Write(ref _bilderLaufen, 0);
                if (!OffeneSitzungen.Any() || Interlocked.Exchange(ref _bilderLaufen, 1) != 0) return;
            }
            byte[] rgba = Bildschirmbild();
            var paket = kodierer.Kodiere(rgba, uhr.ElapsedMilliseconds, Interlocked.Exchange(ref _schluesselbild, 0) == 1 || n % 20 == 0);
            if (paket.Length == 0) continue;
            foreach (var s in OffeneSitzungen)
                try
                {
                    var teile = Videopaket.Zerlege(s.Paket, n, uhr.ElapsedMilliseconds * 1000, paket).ToList();
                    s.Paket += teile.Count;
                    foreach (var teil in teile)
                        if (!await SendeAsync(s, Videopaket.Art, teil))
                            throw new InvalidOperationException("Das Programm ist fort.");
                }
                catch (Exception)
                {
                    _sitzungen.TryRemove(s.Verbindung, out _);
                }
        }
    }

    /// <summary>The person here ends every session; <paramref name="wiederaufnahme"/> says the program may come back (e.g. after a restart).</summary>
    public async Task BeendeSitzungenAsync(string grund, bool wiederaufnahme = false)
    {
        foreach (var s in OffeneSitzungen.ToList())
        {
            _sitzungen.TryRemove(s.Verbindung, out _);
            await SendeAsync(s, "sitzung-ende", new { grund, wiederaufnahme, besitzer = !wiederaufnahme });
        }
        Drucke($"Sitzungen beendet: {grund}");
    }

    /// <summary>The device drops off the network for <paramref name="dauer"/> and comes back; its sessions are lost.</summary>
    public async Task UnterbrecheAsync(TimeSpan dauer)
    {
        foreach (var s in _sitzungen.Values) s.Ende.Cancel();
        _sitzungen.Clear();
        Drucke($"Gerät ist {dauer.TotalSeconds:0} s offline");
        await Hub.UnterbrecheAsync(dauer);
        Drucke("Gerät ist wieder online");
    }

    /// <summary>A protection notice ("bankfenster", "kennwortfeld", … or "frei"); while it holds, the screen stays dark.</summary>
    public Task MeldeSchutzAsync(string grund)
    {
        bool gesperrt = grund is not "frei" and not "nicht-verfuegbar";
        // Protection and lock hold for every screen.
        foreach (var b in _bildschirme) lock (b) b.Geschuetzt = gesperrt;
        _schutz = new { grund, gesperrt, seitUtc = DateTime.UtcNow };
        Drucke($"Schutz: {grund}");
        return Task.WhenAll(MeldeAllenAsync("schutz", _schutz), FamilieMeldeSchutzAsync(grund));
    }

    /// <summary>The lock notice: the device's screen is locked or unlocked.</summary>
    public Task MeldeSperreAsync(bool gesperrt)
    {
        foreach (var b in _bildschirme) lock (b) b.Gesperrt = gesperrt;
        Drucke(gesperrt ? "Gesperrt" : "Entsperrt");
        return MeldeAllenAsync("sperre", new { gesperrt });
    }
}
