using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.Kern.GoogleHandy;

/// <summary>Die Anmeldung mit Google über die Vermittlung.</summary>
public static class GoogleSignIn
{
    /// <summary>Whether the broker offers Google sign-in, and under which provider name.</summary>
    public static async Task<(bool Unterstuetzt, string? Anbieter)> ProbeAsync(string vermittlung, CancellationToken ct)
    {
        using var http = Vermittlungsaufruf.Neu(vermittlung);
        var antwort = await Vermittlungsaufruf.SendeAsync(http, HttpMethod.Get, "api/auth/extern/google", null, null, ct);
        return (antwort.GetProperty("unterstuetzt").GetBoolean(), antwort.GetProperty("anbieter").GetString());
    }

    /// <summary>
    /// Signs in through the provider, within <paramref name="frist"/>. <paramref name="kontoWaehlen"/>
    /// asks the provider to offer the account choice again.
    /// </summary>
    public static async Task<Ergebnis> SignInAsync(string vermittlung, string anbieter, TimeSpan frist, bool kontoWaehlen,
        CancellationToken ct)
    {
        using var http = Vermittlungsaufruf.Neu(vermittlung);
        http.Timeout = frist;
        var antwort = await Vermittlungsaufruf.SendeAsync(http, HttpMethod.Post, "api/auth/extern/" + Uri.EscapeDataString(anbieter),
            null, new { kontoWaehlen }, ct);
        return new Ergebnis(antwort.GetProperty("token").GetString() ?? "", antwort.GetProperty("username").GetString() ?? "",
            antwort.GetProperty("displayName").GetString() ?? "");
    }
}
