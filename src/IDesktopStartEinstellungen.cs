namespace ElvaVik.Probe.Avalonia;

/// <summary>Einstellungen zum Start und Weiterlaufen der Anwendung.</summary>
public interface IDesktopStartEinstellungen
{
    /// <summary>True, wenn der letzte Schreib- oder Leseversuch fehlschlug.</summary>
    bool Speicherfehler { get; }

    /// <summary>Ob die Anwendung mit der Anmeldung startet.</summary>
    bool BeimAnmeldenStarten { get; set; }

    /// <summary>Ob die Anwendung beim Schließen im Hintergrund weiterläuft statt sich zu beenden.</summary>
    bool ImHintergrundWeiterlaufen { get; set; }
}
