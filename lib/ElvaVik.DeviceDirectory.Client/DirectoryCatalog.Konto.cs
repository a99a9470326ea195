using System.Text.Json;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>Die Kontoaufrufe: anlegen, Kennwort, abmelden, löschen, E-Mail bestätigen.</summary>
public sealed partial class DirectoryCatalog
{
    /// <summary>Creates the account with this catalog's e-mail and password and signs it in.</summary>
    public async Task RegisterAccountAsync(string? name, CancellationToken ct, string menschToken) =>
        _token = Token(await AnonymAsync(HttpMethod.Post, "api/auth/registrieren",
            new { email = _email, kennwort = _kennwort, name, mensch = menschToken }, ct));

    /// <summary>Asks for a password-reset code by e-mail. The answer is the same whether or not the
    /// address has an account.</summary>
    public Task FordereKennwortcodeAnAsync(CancellationToken ct, string menschToken) =>
        AnonymAsync(HttpMethod.Post, "api/auth/kennwort/code", new { email = _email, mensch = menschToken }, ct);

    /// <summary>Sets this catalog's password with the mailed code and signs in with it.</summary>
    public async Task SetzeKennwortMitCodeAsync(string code, CancellationToken ct) =>
        _token = Token(await AnonymAsync(HttpMethod.Post, "api/auth/kennwort/setzen",
            new { email = _email, code, kennwort = _kennwort }, ct));

    /// <summary>
    /// Changes the password (the current one is empty for accounts without one). The broker signs
    /// out every other sign-in; the returned new token is the one this catalog uses from now on.
    /// </summary>
    public async Task<string> AendereKennwortAsync(string? bisher, string neu) =>
        _token = Token(await SendeAsync(HttpMethod.Post, "api/auth/kennwort", new { kennwort = bisher ?? "", neu }, CancellationToken.None));

    /// <summary>Ends every sign-in of the account, this one too.</summary>
    public Task AbmeldenUeberallAsync() => SendeAsync(HttpMethod.Post, "api/auth/ueberall-abmelden", null, CancellationToken.None);

    /// <summary>
    /// Deletes the account. The proof is the password as typed or, for accounts without one, the
    /// e-mail address (trimmed).
    /// </summary>
    public Task KontoLoeschenAsync(string? kennwort, string nachweis) =>
        SendeAsync(HttpMethod.Post, "api/konto/loeschen", new { kennwort = kennwort ?? "", email = nachweis }, CancellationToken.None);

    public async Task<Mailstand> MailstandAsync(CancellationToken ct) =>
        (await SendeAsync(HttpMethod.Get, "api/konto/mail", null, ct)).Deserialize<Mailstand>(Vermittlungsaufruf.Json)
        ?? throw new InvalidOperationException("Die Vermittlung hat keinen Mailstand geschickt.");

    /// <summary>Sends a confirmation code to the account's address; HTTP 429 while the last one is
    /// too recent.</summary>
    public Task MailcodeAnfordernAsync(CancellationToken ct) => SendeAsync(HttpMethod.Post, "api/konto/mail/code", null, ct);

    /// <summary>Confirms the address; HTTP 400 for a wrong code, 409 when no code is pending.</summary>
    public Task MailcodeBestaetigenAsync(string code, CancellationToken ct) =>
        SendeAsync(HttpMethod.Post, "api/konto/mail/bestaetigen", new { code }, ct);
}
