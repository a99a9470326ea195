using System.Text.Json;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>
/// Der Zugang eines Kontos zum Verzeichnis der Vermittlung. Mit E-Mail und Kennwort meldet er
/// sich beim ersten Aufruf an, der ein Token braucht; mit einem Token arbeitet er gleich.
/// </summary>
public sealed partial class DirectoryCatalog : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _email = "";
    private readonly string _kennwort = "";
    private string? _token;

    public DirectoryCatalog(string vermittlung, string token)
    {
        _http = Vermittlungsaufruf.Neu(vermittlung);
        _token = token;
    }

    /// <summary>An empty password serves the calls that need none (the password-reset code).</summary>
    public DirectoryCatalog(string vermittlung, string email, string kennwort)
    {
        _http = Vermittlungsaufruf.Neu(vermittlung);
        _email = email;
        _kennwort = kennwort;
    }

    /// <summary>
    /// The bearer token; signs in with e-mail and password first when there is none yet. Null
    /// when there is neither a token nor a password.
    /// </summary>
    public async Task<string?> HoleTokenAsync(CancellationToken ct = default)
    {
        if (_token is null && _kennwort.Length > 0)
            _token = Token(await AnonymAsync(HttpMethod.Post, "api/auth/anmelden", new { email = _email, kennwort = _kennwort }, ct));
        return _token;
    }

    /// <summary>The account's devices.</summary>
    public async Task<IReadOnlyList<DirectoryHost>> FetchAsync(CancellationToken ct = default) =>
        (await SendeAsync(HttpMethod.Get, "api/hosts", null, ct)).Deserialize<List<DirectoryHost>>(Vermittlungsaufruf.Json) ?? [];

    /// <summary>A call with the account's token.</summary>
    private async Task<JsonElement> SendeAsync(HttpMethod methode, string pfad, object? inhalt, CancellationToken ct,
        Func<string, string?, Exception?>? eigene = null) =>
        await Vermittlungsaufruf.SendeAsync(_http, methode, pfad, await KontotokenAsync(ct), inhalt, ct, eigene);

    /// <summary>The account's token; without one the sign-in has run out.</summary>
    private async Task<string> KontotokenAsync(CancellationToken ct) =>
        await HoleTokenAsync(ct) is { Length: > 0 } token ? token : throw new AnmeldungAbgelaufenException();

    /// <summary>A call before sign-in.</summary>
    private Task<JsonElement> AnonymAsync(HttpMethod methode, string pfad, object inhalt, CancellationToken ct) =>
        Vermittlungsaufruf.SendeAsync(_http, methode, pfad, null, inhalt, ct);

    private static string Token(JsonElement antwort) =>
        antwort.ValueKind == JsonValueKind.Object && antwort.TryGetProperty("token", out var token) && token.GetString() is { Length: > 0 } wert
            ? wert : throw new InvalidOperationException("Die Vermittlung hat kein Token geschickt.");

    public void Dispose() => _http.Dispose();
}
