namespace ElvaVik.DeviceDirectory.Client;

/// <summary>Die Anmeldung gilt nicht mehr (abgelaufen oder unlesbar): neu anmelden.</summary>
public sealed class AnmeldungAbgelaufenException(string? meldung = null)
    : InvalidOperationException(string.IsNullOrEmpty(meldung) ? "Die Anmeldung ist abgelaufen. Bitte neu anmelden." : meldung);
