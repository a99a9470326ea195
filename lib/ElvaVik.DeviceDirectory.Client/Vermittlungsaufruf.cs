using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>
/// Ein Aufruf an die Vermittlung. Fehlerantworten tragen {"fehler": Kennung, "meldung": Text};
/// sie werden zu den Ausnahmen, die das Programm fängt.
/// </summary>
internal static class Vermittlungsaufruf
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Raised whenever the broker answers that a sign-in was revoked.</summary>
    internal static event Action? Widerrufen;

    internal static HttpClient Neu(string vermittlung) => new()
    {
        BaseAddress = new Uri(vermittlung.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>Makes the broker's own error codes the caller's exception; sign-in errors keep the common mapping.</summary>
    internal static Func<string, string?, Exception?> Eigene(Func<string, string?, Exception> neu) =>
        (fehler, meldung) => fehler.Length == 0 || fehler.StartsWith("anmeldung-", StringComparison.Ordinal) ? null : neu(fehler, meldung);

    /// <param name="eigene">Maps an error code before the common mapping; null leaves it to that.</param>
    internal static async Task<JsonElement> SendeAsync(HttpClient http, HttpMethod methode, string pfad, string? token,
        object? inhalt, CancellationToken ct, Func<string, string?, Exception?>? eigene = null)
    {
        using var anfrage = new HttpRequestMessage(methode, pfad);
        if (inhalt is not null) anfrage.Content = JsonContent.Create(inhalt, options: Json);
        return (await SendeAsync(http, anfrage, token, ct, eigene)).Wert;
    }

    /// <summary>Sends a prepared request; the answer's headers come along (e.g. its ETag).</summary>
    internal static async Task<(JsonElement Wert, HttpResponseHeaders Kopf)> SendeAsync(HttpClient http, HttpRequestMessage anfrage,
        string? token, CancellationToken ct, Func<string, string?, Exception?>? eigene = null)
    {
        if (token is not null) anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var antwort = await http.SendAsync(anfrage, ct);
        var text = await antwort.Content.ReadAsStringAsync(ct);
        JsonElement wert = default;
        try
        {
            if (text.Length > 0)
            {
                using var dokument = JsonDocument.Parse(text);
                wert = dokument.RootElement.Clone();
            }
        }
        // An error page that is not JSON still ends in the status-code exception below.
        catch (JsonException) when (!antwort.IsSuccessStatusCode) { }
        if (antwort.IsSuccessStatusCode) return (wert, antwort.Headers);
        string fehler = Text(wert, "fehler") ?? "", meldung = Text(wert, "meldung") ?? "";
        if (eigene?.Invoke(fehler, meldung) is { } eigen) throw eigen;
        switch (fehler)
        {
            case "anmeldung-abgelaufen":
                throw new AnmeldungAbgelaufenException(meldung);
            case "anmeldung-widerrufen":
                Widerrufen?.Invoke();
                throw new AnmeldungWiderrufenException(meldung);
            case "mensch-fehlt" or "mensch-abgelaufen":
                throw new MenschpruefungException(fehler == "mensch-fehlt", meldung);
        }
        throw new HttpRequestException(meldung.Length > 0 ? meldung : $"Die Vermittlung antwortet mit {(int)antwort.StatusCode}.",
            null, antwort.StatusCode);
    }

    private static string? Text(JsonElement wert, string name) =>
        wert.ValueKind == JsonValueKind.Object && wert.TryGetProperty(name, out var feld) && feld.ValueKind == JsonValueKind.String
            ? feld.GetString() : null;
}
