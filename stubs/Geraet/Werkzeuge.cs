// The device's side of the session tools: two screens and 99 = both in one picture, its clipboard, a
// real exchange folder on disk (list, receive with resume, send), chat lines, session actions (lock,
// switch user, sign out, restart, shut down) and tools that run here (IP addresses, system, programs,
// folder paths; the path tools only for programs of the device's accounts). The exchange folder is
// "austausch" in the device's folder. Console commands: chat TEXT, ablage TEXT (read in Sitzung.cs).
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElvaVik.Geraet;

public sealed partial class Geraetedienst
{
    const int Stueck = 16 * 1024;

    static readonly (string Id, string Titel, string Kategorie, bool MitAusgabe, bool MitPfad)[] Werkzeugliste =
    [
        ("ip-intern", "IP-Adressen", "Netzwerk", true, false),
        ("systeminfo", "Systeminformationen", "Verknuepfung", true, false),
        ("taskmanager", "Laufende Programme", "System", true, false),
        ("explorer-pfad", "Ordner öffnen", "Individuell", false, true),
        ("ordner-inhalt", "Ordnerinhalt", "Individuell", true, true),
    ];

    static readonly (string Id, string Titel, string Beschreibung, bool Trennt, string Meldung)[] Aktionsliste =
    [
        ("sperren", "Sperren", "Sperrt den Bildschirm.", false, "Das Gerät ist gesperrt."),
        ("benutzer-wechseln", "Benutzer wechseln", "Zeigt die Anmeldung.", false, "Die Anmeldung ist offen."),
        ("abmelden", "Abmelden", "Meldet den Benutzer ab.", true, "Der Benutzer wird abgemeldet."),
        ("neustarten", "Neu starten", "Startet das Gerät neu.", true, "Das Gerät startet neu."),
        ("herunterfahren", "Herunterfahren", "Schaltet das Gerät aus.", true, "Das Gerät wird ausgeschaltet."),
    ];

    Geraetebild[] _bildschirme = [];
    int _gewaehlt;

    /// <summary>The device's clipboard text.</summary>
    public string Ablage { get; private set; } = "";
    public string Austauschordner => Path.Combine(Ordner, "austausch");
    /// <summary>How long a restart keeps the device offline.</summary>
    public TimeSpan Neustartdauer { get; set; } = TimeSpan.FromSeconds(5);

    partial void WerkzeugeAnmelden()
    {
        _bildschirme = [Bild, new("Testgerät · Bildschirm 2")];
        Antworten["bildschirme"] = signal => Beantworte(signal, _ => Bildschirmstand());
        Antworten["bildschirm-waehlen"] = signal =>
        {
            int index = Lies(signal).GetProperty("index").GetInt32();
            if (Offen(signal) is null || index != 99 && (uint)index >= _bildschirme.Length) return Task.CompletedTask;
            (_gewaehlt, Bild) = (index, _bildschirme[index == 99 ? 0 : index]);
            return MeldeAllenAsync("bildschirme", Bildschirmstand());
        };
        var zeiger = Antworten["zeiger"];
        Antworten["zeiger"] = signal =>
        {
            if (_gewaehlt != 99) return zeiger(signal);
            // In the picture of all screens each has half its size, side by side and centred: the
            // pointer moves on the screen under it.
            var d = Lies(signal);
            double x = d.GetProperty("x").GetDouble() * 2;
            int i = Math.Clamp((int)x, 0, 1);
            Bild = _bildschirme[i];
            return zeiger(signal with { Json = JsonSerializer.Serialize(new { x = x - i, y = d.GetProperty("y").GetDouble() * 2 - 0.5 }) });
        };

        Antworten["ablage-setzen"] = signal =>
        {
            if (Offen(signal) is null) return Task.CompletedTask;
            Ablage = Lies(signal).GetProperty("text").GetString()!;
            Drucke($"Zwischenablage vom Programm ({Ablage.Length} Zeichen)");
            return Task.CompletedTask;
        };
        Antworten["ablage-holen"] = signal =>
            Offen(signal) is { } s ? SendeAsync(s, "steuer", new { art = "clip-text", text = Ablage }) : Task.CompletedTask;

        Antworten["chat"] = signal =>
        {
            if (Offen(signal) is not { } s) return Task.CompletedTask;
            var d = Lies(signal);
            Drucke($"Chat: {d.GetProperty("text").GetString()}");
            return SendeAsync(s, "chat-stand", new { nr = d.GetProperty("nr").GetInt32(), stand = "angezeigt" });
        };

        Antworten["aktion"] = signal =>
        {
            if (Offen(signal) is not { } s) return Task.CompletedTask;
            var name = Lies(signal).GetProperty("name").GetString()!;
            // These programs belong to the macOS and Linux desktops the program offers them for.
            bool ok = Betriebssystem is "macos" or "linux" && name is "terminal" or "einstellungen" or "dateien" or "systemmonitor";
            if (ok) Drucke($"Geöffnet: {name}");
            return SendeAsync(s, "aktion-ergebnis", new { name, ok });
        };
        Antworten["ordner-oeffnen"] = signal =>
        {
            if (Offen(signal) is not null) Drucke($"Austauschordner geöffnet: {Directory.CreateDirectory(Austauschordner).FullName}");
            return Task.CompletedTask;
        };

        Antworten["dateien"] = signal => Beantworte(signal, _ => new
        {
            dateien = Directory.CreateDirectory(Austauschordner).GetFiles().Where(f => f.Extension != ".teil").OrderBy(f => f.Name)
                .Select(f => new { name = f.Name, groesse = f.Length }),
        });
        Antworten["datei-beginn"] = signal => Beantworte(signal, d =>
        {
            using var teil = new FileStream(Teildatei(d), FileMode.OpenOrCreate, FileAccess.Write);
            // A longer partial file belongs to another file of that name: it starts anew.
            if (teil.Length > d.GetProperty("groesse").GetInt64()) teil.SetLength(0);
            return new { vorhanden = teil.Length };
        });
        Antworten["datei-teil"] = signal => Beantworte(signal, d =>
        {
            using var teil = new FileStream(Teildatei(d), FileMode.Append);
            if (teil.Length != d.GetProperty("ab").GetInt64()) return new { fehler = "Das Stück passt nicht an die Teildatei." };
            teil.Write(d.GetProperty("daten").GetBytesFromBase64());
            return new { };
        });
        Antworten["datei-ende"] = signal => Beantworte(signal, d =>
        {
            var teil = Teildatei(d);
            if (new FileInfo(teil).Length != d.GetProperty("groesse").GetInt64()) return new { fehler = "Die Datei kam nicht ganz an." };
            var name = Name(d);
            var ziel = Path.Combine(Austauschordner, name);
            for (int i = 2; File.Exists(ziel); i++)
                ziel = Path.Combine(Austauschordner, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
            File.Move(teil, ziel);
            Drucke($"Datei empfangen: {ziel}");
            var abgelegt = Path.GetFileName(ziel);
            return new { grund = abgelegt == name ? "" : "abgelegt als " + abgelegt };
        });
        Antworten["datei-lesen"] = signal => Beantworte(signal, d =>
        {
            var pfad = Path.Combine(Austauschordner, Name(d));
            if (!File.Exists(pfad)) return new { fehler = "Die Datei liegt nicht im Austauschordner." };
            using var datei = File.OpenRead(pfad);
            datei.Position = Math.Min(d.GetProperty("ab").GetInt64(), datei.Length);
            var daten = new byte[Math.Min(Stueck, datei.Length - datei.Position)];
            datei.ReadExactly(daten);
            return new { groesse = datei.Length, daten };
        });

        Antworten["sitzungsaktionen"] = signal => Beantworte(signal, _ => new
        {
            aktionen = Aktionsliste.Select(a => new
            {
                a.Id, a.Titel, a.Beschreibung, verfuegbar = true, rueckfrage = true, a.Trennt,
                danach = a.Trennt ? "Die Sitzung endet." : "Die Sitzung bleibt offen.",
            }),
        });
        Antworten["sitzungsaktion"] = async signal =>
        {
            var id = Lies(signal).GetProperty("aktion").GetString();
            var aktion = Aktionsliste.FirstOrDefault(a => a.Id == id);
            if (Offen(signal) is null) return;
            await Beantworte(signal, _ => new { gelungen = aktion.Id is not null, meldung = aktion.Meldung ?? "Diese Aktion kennt das Gerät nicht." });
            if (aktion.Id is null) return;
            Drucke($"Sitzungsaktion: {aktion.Titel}");
            // Run once the answer is out, outside the hub's handler, which a restart stops.
            _ = Task.Run(async () =>
            {
                if (!aktion.Trennt)
                {
                    await MeldeSperreAsync(true);
                    return;
                }
                await BeendeSitzungenAsync(aktion.Meldung, id == "neustarten");
                if (id != "abmelden") await UnterbrecheAsync(id == "neustarten" ? Neustartdauer : Timeout.InfiniteTimeSpan);
            });
        };

        Antworten["werkzeuge"] = signal => Beantworte(signal, _ => new
        {
            eigene = signal.ImKonto,
            werkzeuge = Werkzeugliste.Where(w => signal.ImKonto || !w.MitPfad).Select(w => new { w.Id, w.Titel, w.Kategorie, w.MitAusgabe, w.MitPfad }),
        });
        Antworten["werkzeug"] = signal => Beantworte(signal, d =>
        {
            var id = d.GetProperty("werkzeug").GetString();
            var pfad = d.GetProperty("pfad").GetString() ?? "";
            if (!Werkzeugliste.Any(w => w.Id == id && (signal.ImKonto || !w.MitPfad))) return new { angenommen = false, gelungen = false, ausgabe = "" };
            var (gelungen, ausgabe) = id switch
            {
                "ip-intern" => (true, string.Join("\n", NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus != OperationalStatus.Down)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => $"{n.Name}: {a.Address}")))),
                "systeminfo" => (true, $"{Environment.MachineName}\n{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})\n"
                    + $"{Environment.ProcessorCount} Prozessoren · {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20} MB Speicher\n"
                    + $"Läuft seit {TimeSpan.FromMilliseconds(Environment.TickCount64):d\\ \\T\\a\\g\\e\\ hh\\:mm}"),
                "taskmanager" => (true, string.Join("\n", Process.GetProcesses().OrderByDescending(p => p.WorkingSet64).Take(15)
                    .Select(p => $"{p.ProcessName} · {p.WorkingSet64 >> 20} MB"))),
                "explorer-pfad" => (Directory.Exists(pfad), ""),
                _ => Directory.Exists(pfad) ? (true, string.Join("\n", new DirectoryInfo(pfad).EnumerateFileSystemInfos().OrderBy(e => e.Name)
                    .Select(e => e is FileInfo f ? $"{f.Name} · {f.Length} B" : e.Name + "/"))) : (false, ""),
            };
            Drucke($"Werkzeug {id} {pfad}: {(gelungen ? "gelaufen" : "nicht möglich")}");
            return new { angenommen = true, gelungen, ausgabe };
        });
    }

    /// <summary>Someone here writes in the chat of every open session.</summary>
    public Task SchreibeAsync(string text) => MeldeAllenAsync("chat", new { text });

    /// <summary>Someone here copies text: it goes to every open session.</summary>
    public Task KopiereAsync(string text)
    {
        Ablage = text;
        return MeldeAllenAsync("steuer", new { art = "clip-text", text });
    }

    object Bildschirmstand() => new
    {
        liste = _bildschirme.Select((b, i) => new { index = i, name = $"Bildschirm {i + 1}", breite = b.Breite, hoehe = b.Hoehe, haupt = i == 0 })
            .Append(new { index = 99, name = "Alle Bildschirme", breite = 2 * Bild.Breite, hoehe = Bild.Hoehe, haupt = false }),
        gewaehlt = _gewaehlt,
    };

    /// <summary>The picture of the chosen screen; for 99 both at half size side by side.</summary>
    byte[] Bildschirmbild()
    {
        var bild = Bild;
        if (_gewaehlt != 99) lock (bild) return bild.Zeichne();
        int w = bild.Breite, h = bild.Hoehe;
        var alle = new byte[w * h * 4];
        for (int i = 0; i < 2; i++)
        {
            byte[] rgba;
            lock (_bildschirme[i]) rgba = _bildschirme[i].Zeichne();
            var von = MemoryMarshal.Cast<byte, uint>(rgba);
            var nach = MemoryMarshal.Cast<byte, uint>(alle.AsSpan());
            for (int y = 0; y < h / 2; y++)
                for (int x = 0; x < w / 2; x++)
                    nach[(y + h / 4) * w + i * w / 2 + x] = von[2 * (y * w + x)];
        }
        return alle;
    }

    /// <summary>Answers a program's question (art "antwort" with its id), or, asked without an id, sends the answer as a notice of the same art.</summary>
    Task Beantworte(Signal signal, Func<JsonElement, object> antwort)
    {
        if (Offen(signal) is not { } s) return Task.CompletedTask;
        var d = Lies(signal);
        JsonObject inhalt;
        try { inhalt = JsonSerializer.SerializeToNode(antwort(d))!.AsObject(); }
        catch (Exception ex) { inhalt = new() { ["fehler"] = ex.Message }; }
        if (!d.TryGetProperty("id", out var id)) return SendeAsync(s, signal.Art, inhalt);
        inhalt["id"] = id.GetInt32();
        return SendeAsync(s, "antwort", inhalt);
    }

    /// <summary>The file name alone: a program never reaches outside the exchange folder.</summary>
    static string Name(JsonElement d) =>
        Path.GetFileName(d.GetProperty("name").GetString()!.Replace('\\', '/')) is { Length: > 0 } and not "." and not ".." and var name
            ? name : throw new IOException("Ungültiger Dateiname.");

    string Teildatei(JsonElement d) => Path.Combine(Directory.CreateDirectory(Austauschordner).FullName, Name(d) + ".teil");
}
