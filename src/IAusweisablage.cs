namespace ElvaVik.Probe.Avalonia;

/// <summary>Lese- und Schreibablage für den Personalausweis — die betriebssystemeigene geschützte Ablage wird auf der jeweiligen Plattform ausgeführt.</summary>
public interface IAusweisablage
{
    /// <summary>Der gespeicherte Ausweis, oder <c>null</c> wenn keiner hinterlegt ist.</summary>
    string? Lies();

    /// <summary>Ersetzt den Ausweis in der geschützten Ablage.</summary>
    void Schreibe(string? inhalt);
}
