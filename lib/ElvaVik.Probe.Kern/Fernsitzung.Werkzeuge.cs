using System.Text.Json;

namespace ElvaVik.Probe.Kern;

/// <summary>
/// Die Werkzeuge einer Sitzung: Bildschirme, Zwischenablage, Dateien, Chat, Sitzungsaktionen und
/// Werkzeuge des Geräts. Alles läuft als Nachricht über den Kanal der Sitzung (siehe dort).
/// </summary>
public sealed partial class Fernsitzung
{
    /// <summary>Ein Bildschirm des Geräts; Index 99 steht für alle in einem Bild.</summary>
    public sealed record Bildschirm(int Index, string Name, int Breite, int Hoehe, bool Haupt);

    /// <summary>Eine Chatzeile; <see cref="Stand"/> meldet das Gerät für die eigenen (empfangen, angezeigt, abgewiesen, wartet).</summary>
    public sealed record Chatzeile(bool VonMir, string Text, string? Stand);

    public sealed record Sitzungsaktion(string Id, string Titel, string Beschreibung, bool Verfuegbar, bool Rueckfrage, bool Trennt,
        string Danach);

    public sealed record Aktionantwort(bool Gelungen, string Meldung);

    /// <summary>Ein Werkzeug des Geräts; Kategorie Netzwerk, Verknuepfung, System oder Individuell (die Pfadwerkzeuge).</summary>
    public sealed record Werkzeug(string Id, string Titel, string Kategorie, bool MitAusgabe, bool MitPfad);

    /// <summary>Angenommen: das Gerät kennt das Werkzeug und darf es ausführen; Gelungen: es lief.</summary>
    public sealed record Werkzeugergebnis(bool Angenommen, bool Gelungen, string Ausgabe);

    readonly List<Chatzeile> _chat = [];
    Task<IReadOnlyList<Werkzeug>>? _werkzeuge;

    /// <summary>Die Bildschirme des Geräts und der gewählte, wann immer das Gerät sie meldet.</summary>
    public event Action<(IReadOnlyList<Bildschirm> Liste, int Gewaehlt)>? Bildschirme;
    /// <summary>Eine Steuermeldung des Geräts als Art und Text, etwa "clip-text" mit seiner Zwischenablage.</summary>
    public event Action<string, string>? Steuermeldung;
    /// <summary>Ob sich eine <see cref="Aktion"/> auf dem Gerät öffnen ließ.</summary>
    public event Action<string, bool>? AktionErgebnis;
    /// <summary>Eine neue Chatzeile oder ein neuer Stand einer eigenen.</summary>
    public event Action<Chatzeile>? Chat;

    public Dateiweg Dateien => field ??= new(FrageAsync);

    /// <summary>Eigene Pfadwerkzeuge gibt es nur für Geräte im eigenen Konto; das Gerät sagt es mit seiner Werkzeugliste.</summary>
    public bool EigeneWerkzeugeErlaubt { get; private set; }

    public IReadOnlyList<Chatzeile> Chatverlauf
    {
        get { lock (_chat) return [.. _chat]; }
    }

    public Dateiweg PrimaerpfadFuer(string weg) => weg == Verbindung.Dateien ? Dateien : throw new ArgumentException("Unbekannter Weg: " + weg);

    public void BildschirmeAnfordern() => Sende("bildschirme");

    public async Task<(IReadOnlyList<Bildschirm>, int)> HoleBildschirmeAsync() => Bildschirmstand(await FrageAsync("bildschirme"));

    /// <summary>Zeigt den Bildschirm <paramref name="index"/>, 99 alle in einem Bild.</summary>
    public void BildschirmWaehlen(int index) => Sende("bildschirm-waehlen", new { index });

    public void AblageSetzen(string text) => Sende("ablage-setzen", new { text });

    /// <summary>Die Zwischenablage des Geräts kommt als Steuermeldung "clip-text".</summary>
    public void AblageHolen() => Sende("ablage-holen");

    /// <summary>Öffnet ein Programm auf dem Gerät (terminal, einstellungen, dateien, systemmonitor); die Antwort kommt als <see cref="AktionErgebnis"/>.</summary>
    public void Aktion(string name) => Sende("aktion", new { name });

    /// <summary>Öffnet den Austauschordner auf dem Bildschirm des Geräts.</summary>
    public void OrdnerOeffnen() => Sende("ordner-oeffnen");

    /// <summary>Sendet eine Chatzeile; false, wenn die Sitzung zu ist.</summary>
    public bool SendeChat(string text)
    {
        if (!IstOffen) return false;
        var zeile = new Chatzeile(true, text, null);
        int nr;
        lock (_chat)
        {
            nr = _chat.Count;
            _chat.Add(zeile);
        }
        Sende("chat", new { nr, text });
        Chat?.Invoke(zeile);
        return true;
    }

    public async Task<IReadOnlyList<Sitzungsaktion>> HoleSitzungsaktionenAsync() =>
        (await FrageAsync("sitzungsaktionen")).GetProperty("aktionen").Deserialize<Sitzungsaktion[]>(Json)!;

    public async Task<Aktionantwort> FuehreSitzungsaktionAsync(string id) =>
        (await FrageAsync("sitzungsaktion", new { aktion = id })).Deserialize<Aktionantwort>(Json)!;

    /// <summary>Die Werkzeuge des Geräts; einmal gefragt gelten sie bis <see cref="WerkzeugeAuffrischen"/>.</summary>
    public Task<IReadOnlyList<Werkzeug>> HoleWerkzeugeAsync()
        => _werkzeuge is { IsFaulted: false, IsCanceled: false } liste ? liste : _werkzeuge = FrageWerkzeugeAsync();

    public void WerkzeugeAuffrischen() => _werkzeuge = null;

    /// <summary>Führt ein Werkzeug des Geräts aus, ein Pfadwerkzeug mit <paramref name="pfad"/>.</summary>
    public async Task<Werkzeugergebnis> FuehreWerkzeugAsync(string id, string? pfad = null) =>
        (await FrageAsync("werkzeug", new { werkzeug = id, pfad })).Deserialize<Werkzeugergebnis>(Json)!;

    async Task<IReadOnlyList<Werkzeug>> FrageWerkzeugeAsync()
    {
        var d = await FrageAsync("werkzeuge");
        EigeneWerkzeugeErlaubt = d.GetProperty("eigene").GetBoolean();
        return d.GetProperty("werkzeuge").Deserialize<Werkzeug[]>(Json)!;
    }

    static (IReadOnlyList<Bildschirm>, int) Bildschirmstand(JsonElement d) =>
        (d.GetProperty("liste").Deserialize<Bildschirm[]>(Json)!, d.GetProperty("gewaehlt").GetInt32());

    [Meldung("bildschirme")]
    void BildschirmeGemeldet(JsonElement d) => Bildschirme?.Invoke(Bildschirmstand(d));

    [Meldung("steuer")]
    void Gesteuert(JsonElement d) => Steuermeldung?.Invoke(d.GetProperty("art").GetString()!, d.GetProperty("text").GetString()!);

    [Meldung("aktion-ergebnis")]
    void AktionGemeldet(JsonElement d) => AktionErgebnis?.Invoke(d.GetProperty("name").GetString()!, d.GetProperty("ok").GetBoolean());

    [Meldung("chat")]
    void ChatEmpfangen(JsonElement d)
    {
        var zeile = new Chatzeile(false, d.GetProperty("text").GetString()!, null);
        lock (_chat) _chat.Add(zeile);
        Chat?.Invoke(zeile);
    }

    [Meldung("chat-stand")]
    void ChatStand(JsonElement d)
    {
        Chatzeile zeile;
        lock (_chat)
        {
            int nr = d.GetProperty("nr").GetInt32();
            zeile = _chat[nr] = _chat[nr] with { Stand = d.GetProperty("stand").GetString() };
        }
        Chat?.Invoke(zeile);
    }
}
