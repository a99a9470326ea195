using System.Text.Json;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern.GoogleHandy;

namespace ElvaVik.Probe.Kern;

/// <summary>Die Anmeldung mit Microsoft über die Vermittlung, wo sie angeboten wird.</summary>
public static class MicrosoftHandy
{
    /// <summary>The app's Microsoft client id; null when the broker does not offer Microsoft sign-in.</summary>
    public static async Task<string?> ClientIdAsync(string vermittlung)
    {
        using var http = Vermittlungsaufruf.Neu(vermittlung);
        http.Timeout = TimeSpan.FromSeconds(10);
        var antwort = await Vermittlungsaufruf.SendeAsync(http, HttpMethod.Get, "api/auth/extern/microsoft", null, null, default);
        return antwort.TryGetProperty("clientId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null;
    }

    /// <summary>Signs in with Microsoft (the sign-in mask's Microsoft button).</summary>
    public static Task<Ergebnis> SignInAsync(string vermittlung, CancellationToken ct) =>
        GoogleSignIn.SignInAsync(vermittlung, "microsoft", TimeSpan.FromMinutes(5), false, ct);
}
