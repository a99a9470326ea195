using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.Kern;

/// <summary>Ob eine Anmeldung noch gilt, und die Meldung, wenn die Vermittlung einen Widerruf sieht.</summary>
public static class Zugangspruefung
{
    /// <summary>Raised whenever a broker call answers that a sign-in was revoked.</summary>
    public static event Action? Widerrufen
    {
        add => Vermittlungsaufruf.Widerrufen += value;
        remove => Vermittlungsaufruf.Widerrufen -= value;
    }

    /// <summary>False only when the broker says the token was revoked; null when that is not known.</summary>
    public static async Task<bool?> GiltAsync(string vermittlung, string token)
    {
        try
        {
            using var http = Vermittlungsaufruf.Neu(vermittlung);
            http.Timeout = TimeSpan.FromSeconds(10);
            // The revocation is mapped here, so this check does not raise Widerrufen itself.
            await Vermittlungsaufruf.SendeAsync(http, HttpMethod.Get, "api/auth/gilt", token, null, default,
                (fehler, meldung) => fehler == "anmeldung-widerrufen" ? new AnmeldungWiderrufenException(meldung) : null);
            return true;
        }
        catch (AnmeldungWiderrufenException) { return false; }
        catch (Exception) { return null; }
    }
}
