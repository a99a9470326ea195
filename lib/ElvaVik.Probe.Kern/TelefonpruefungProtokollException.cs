namespace ElvaVik.Probe.Kern;

/// <summary>
/// Die Vermittlung lehnt einen Schritt der Telefonprüfung ab. <see cref="Fehlercode"/> ist etwa
/// "cooldown" (zu früh erneut), "abgelaufen" (kein gültiger Code), "gesperrt" (zu viele falsche
/// Codes) oder "nummer" (keine gültige Nummer).
/// </summary>
public sealed class TelefonpruefungProtokollException(string fehlercode, string? meldung)
    : Exception(string.IsNullOrEmpty(meldung) ? fehlercode : meldung)
{
    public string Fehlercode { get; } = fehlercode;
}
