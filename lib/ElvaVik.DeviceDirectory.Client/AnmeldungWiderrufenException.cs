namespace ElvaVik.DeviceDirectory.Client;

/// <summary>Die Anmeldung wurde widerrufen: Kennwort geändert, überall abgemeldet oder Konto gelöscht.</summary>
public sealed class AnmeldungWiderrufenException(string? meldung = null)
    : InvalidOperationException(string.IsNullOrEmpty(meldung) ? "Die Anmeldung wurde widerrufen. Bitte neu anmelden." : meldung);
