namespace ElvaVik.DeviceDirectory.Client;

/// <summary>Die Vermittlung lehnt die Mensch-Prüfung ab.</summary>
public sealed class MenschpruefungException(bool fehlt, string? meldung = null)
    : InvalidOperationException(string.IsNullOrEmpty(meldung) ? "Die Mensch-Prüfung wurde abgelehnt." : meldung)
{
    /// <summary>True when no check came along; false when it was used up or has expired.</summary>
    public bool Fehlt { get; } = fehlt;
}
