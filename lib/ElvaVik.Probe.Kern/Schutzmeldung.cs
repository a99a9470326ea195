namespace ElvaVik.Probe.Kern;

/// <summary>
/// Was der Bildschutz eines Geräts meldet: der Grund ("frei", "bankfenster", "kennwortfeld",
/// "nicht-verfuegbar"), ob das Bild gerade verborgen ist, und seit wann.
/// </summary>
public sealed record Schutzmeldung(string Grund, bool Gesperrt, DateTime SeitUtc);
