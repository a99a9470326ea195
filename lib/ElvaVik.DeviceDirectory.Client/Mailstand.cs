namespace ElvaVik.DeviceDirectory.Client;

/// <summary>
/// Stand der E-Mail-Bestätigung. <paramref name="Frist"/> (UTC) sagt, bis wann das Konto
/// unbestätigt weiterläuft; null, wenn die Adresse bestätigt ist.
/// </summary>
public sealed record Mailstand(string Email, bool Bestaetigt, DateTime? Frist, bool VersandBereit);
