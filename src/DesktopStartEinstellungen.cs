using System.Security;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Start und Weiterlaufen auf dem Desktop: der Autostarteintrag (XDG-Datei unter Linux,
/// LaunchAgent unter macOS) startet das Programm im Hintergrund; ob das Schließkreuz es nur
/// versteckt, steht in einer kleinen Datei im Bereich des Programms.
/// </summary>
public sealed class DesktopStartEinstellungen : IDesktopStartEinstellungen
{
    private readonly string _hintergrundDatei;
    private readonly string _eintrag;
    private readonly bool _mac;
    private readonly string[] _startbefehl;
    private bool _hintergrund;
    private bool _anmelden;

    /// <param name="bereich">Folder of the settings file; empty keeps both switches in memory (preview).</param>
    /// <param name="autostartOrdner">~/.config/autostart or ~/Library/LaunchAgents; empty writes no entry.</param>
    /// <param name="hintergrundVorgabe">ImHintergrundWeiterlaufen until the user sets it.</param>
    public DesktopStartEinstellungen(string bereich, string autostartOrdner, bool mac,
        string[] startbefehl, bool hintergrundVorgabe)
    {
        _hintergrundDatei = bereich.Length > 0 ? Path.Combine(bereich, "support.hintergrund") : "";
        _eintrag = autostartOrdner.Length > 0
            ? Path.Combine(autostartOrdner, mac ? "elvavik.plist" : "elvavik.desktop") : "";
        _mac = mac;
        _startbefehl = startbefehl;
        _hintergrund = hintergrundVorgabe;
        // A failed read keeps the default and only sets Speicherfehler, so start-up goes on.
        if (_hintergrundDatei.Length > 0)
            Speichern(() =>
            {
                if (File.Exists(_hintergrundDatei)) _hintergrund = File.ReadAllText(_hintergrundDatei).Trim() == "1";
            }, false);
    }

    public bool Speicherfehler { get; private set; }

    /// <summary>On while the autostart entry exists, so removing it by hand turns this off.</summary>
    public bool BeimAnmeldenStarten
    {
        get => _eintrag.Length > 0 ? File.Exists(_eintrag) : _anmelden;
        set
        {
            if (_eintrag.Length == 0) { _anmelden = value; return; }
            Speichern(() => { if (value) Schreiben(); else File.Delete(_eintrag); });
        }
    }

    /// <summary>The getter only returns the stored value, since the window's Closing handler reads it.</summary>
    public bool ImHintergrundWeiterlaufen
    {
        get => _hintergrund;
        set
        {
            if (_hintergrundDatei.Length > 0)
                Speichern(() =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_hintergrundDatei)!);
                    File.WriteAllText(_hintergrundDatei, value ? "1" : "0");
                });
            _hintergrund = value;
        }
    }

    /// <summary>Rewrites an existing autostart entry with the current start command.</summary>
    public void Abgleichen()
    {
        if (_eintrag.Length > 0 && File.Exists(_eintrag)) Speichern(Schreiben);
    }

    private void Schreiben()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_eintrag)!);
        File.WriteAllText(_eintrag, _mac
            ? "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\">\n<dict>\n"
              + "<key>Label</key><string>elvavik</string>\n<key>ProgramArguments</key>\n<array>\n"
              + string.Concat(_startbefehl.Append("--hintergrund").Select(a => "<string>" + SecurityElement.Escape(a) + "</string>\n"))
              + "</array>\n<key>RunAtLoad</key><true/>\n</dict>\n</plist>\n"
            : "[Desktop Entry]\nType=Application\nName=elvavik\nExec="
              + string.Join(" ", _startbefehl.Select(Zitiert)) + " --hintergrund\n");
    }

    /// <summary>
    /// Quotes one Exec argument of a desktop entry: \, ", ` and $ are escaped inside the quotes,
    /// % is doubled, and the string escaping of the file then doubles every backslash.
    /// </summary>
    private static string Zitiert(string argument) => "\"" + argument.Replace("\\", "\\\\")
        .Replace("\"", "\\\"").Replace("`", "\\`").Replace("$", "\\$").Replace("%", "%%")
        .Replace("\\", "\\\\") + "\"";

    private void Speichern(Action aktion, bool weiterreichen = true)
    {
        try
        {
            aktion();
            Speicherfehler = false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Speicherfehler = true;
            if (weiterreichen) throw;
        }
    }
}
