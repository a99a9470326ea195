using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>Die Geräteaufrufe: ein Gerät mit Kennung und Kopplungscode aufnehmen, es entfernen, das Profil des Kontos.</summary>
public sealed partial class DirectoryCatalog
{
    /// <summary>Claims the device with its 9-digit ID and its 8-character pairing code into the account.</summary>
    public Task ClaimAsync(string kennung, string code, CancellationToken ct = default) =>
        SendeAsync(HttpMethod.Post, "api/hosts/aufnehmen", new { kennung, code }, ct);

    /// <summary>Removes the device from the account.</summary>
    public Task UnclaimAsync(string hostId) =>
        SendeAsync(HttpMethod.Delete, "api/hosts/" + Uri.EscapeDataString(hostId), null, CancellationToken.None);

    /// <summary>The account's profile; an empty document when there is none yet.</summary>
    public async Task<HostProfileDocument> GetProfileAsync(CancellationToken ct = default)
    {
        var (wert, kopf) = await ProfilAsync(new HttpRequestMessage(HttpMethod.Get, "api/profil"), ct);
        return new HostProfileDocument(wert.ValueKind == JsonValueKind.Undefined ? [] : Encoding.UTF8.GetBytes(wert.GetRawText()),
            kopf.ETag?.ToString());
    }

    /// <summary>
    /// Writes the profile over the one read with <paramref name="etag"/> (null: there was none).
    /// Throws <see cref="ProfilKonfliktException"/> when it has changed since.
    /// </summary>
    public async Task PutProfileAsync(byte[] document, string? etag, CancellationToken ct = default)
    {
        var anfrage = new HttpRequestMessage(HttpMethod.Put, "api/profil") { Content = new ByteArrayContent(document) };
        anfrage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        if (etag is not null) anfrage.Headers.TryAddWithoutValidation("If-Match", etag);
        await ProfilAsync(anfrage, ct);
    }

    /// <summary>The same with the JSON text and the version read (0: there was none).</summary>
    public Task SaveProfileAsync(string json, long version) =>
        PutProfileAsync(Encoding.UTF8.GetBytes(json), version > 0 ? "\"" + version + "\"" : null);

    private async Task<(JsonElement, HttpResponseHeaders)> ProfilAsync(HttpRequestMessage anfrage, CancellationToken ct)
    {
        using (anfrage)
            return await Vermittlungsaufruf.SendeAsync(_http, anfrage, await KontotokenAsync(ct), ct,
                (fehler, meldung) => fehler == "konflikt" ? new ProfilKonfliktException(meldung ?? "") : null);
    }
}
