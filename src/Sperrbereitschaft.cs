namespace ElvaVik.Probe.Avalonia;

/// <summary>Was die Plattform für den Bildschirmschutz zur Verfügung stellt.</summary>
public enum Sperrbereitschaft
{
    /// <summary>Die Plattform hat keine System-Authentifizierung.</summary>
    NichtVerfuegbar,

    /// <summary>Keine Displaysperre eingerichtet.</summary>
    OhneDisplaysperre,

    /// <summary>Biometrie mit Rückfall auf die Geräte-PIN.</summary>
    BiometrieOderCode,

    /// <summary>Der Systemdialog unterstützt nur die Geräte-PIN.</summary>
    NurCode,
}
