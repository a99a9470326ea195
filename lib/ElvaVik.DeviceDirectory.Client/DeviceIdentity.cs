using System.Security.Cryptography;
using System.Text.Json;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>Die neunstellige Kennung eines Geräts und sein achtstelliger Kopplungscode, im Ordner des Geräts gehalten.</summary>
public sealed record DeviceIdentity(string Kennung, string Kopplungscode)
{
    /// <summary>
    /// The identity kept in <paramref name="ordner"/> (file geraet.json), made and kept there when there is
    /// none; a given ID or pairing code replaces the kept one.
    /// </summary>
    public static DeviceIdentity LoadOrCreate(string ordner, string? kennung, string? kopplungscode = null)
    {
        var pfad = Path.Combine(ordner, "geraet.json");
        var alt = File.Exists(pfad) ? JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(pfad)) : null;
        var neu = new DeviceIdentity(kennung ?? alt?.Kennung ?? RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(),
            kopplungscode ?? alt?.Kopplungscode ?? RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8));
        if (neu != alt)
        {
            Directory.CreateDirectory(ordner);
            File.WriteAllText(pfad, JsonSerializer.Serialize(neu));
        }
        return neu;
    }
}
