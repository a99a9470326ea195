using System.Buffers.Text;
using System.Text.Json;

namespace ElvaVik.Probe.Kern;

/// <summary>
/// Wann ein Token der Vermittlung abläuft. Das Token ist ein JWT; sein Ablauf steht als "exp"
/// (Unix-Sekunden) im mittleren Teil.
/// </summary>
public static class Anmeldungserneuerung
{
    /// <summary>A token with less than this left is renewed at start.</summary>
    public static TimeSpan ErneuernAb { get; } = TimeSpan.FromDays(7);

    /// <summary>The expiry in UTC; null when the token does not tell.</summary>
    public static DateTime? Ablauf(string token)
    {
        var teile = token.Split('.');
        if (teile.Length != 3) return null;
        try
        {
            using var rumpf = JsonDocument.Parse(Base64Url.DecodeFromChars(teile[1]));
            return rumpf.RootElement.ValueKind == JsonValueKind.Object && rumpf.RootElement.TryGetProperty("exp", out var exp)
                && exp.TryGetInt64(out var sekunden) ? DateTime.UnixEpoch.AddSeconds(sekunden) : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentOutOfRangeException) { return null; }
    }
}
