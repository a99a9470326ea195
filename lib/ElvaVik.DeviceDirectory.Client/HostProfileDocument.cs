namespace ElvaVik.DeviceDirectory.Client;

/// <summary>
/// Das Profil des Kontos: ein JSON-Dokument mit seinem ETag. Es ist zugleich das Paar (JSON, Version),
/// als das ein Teil des Programms es liest; ohne Profil ist das Dokument leer, das ETag null und die
/// Version 0.
/// </summary>
public sealed class HostProfileDocument(byte[] document, string? etag)
    : Tuple<string?, long>(document.Length > 0 ? System.Text.Encoding.UTF8.GetString(document) : null,
        long.TryParse(etag?.Trim('"'), out var version) ? version : 0)
{
    public byte[] Document { get; } = document;
    public string? ETag { get; } = etag;
}

/// <summary>Das Profil ließ sich nicht schreiben; <see cref="Code"/> ist der HTTP-Status.</summary>
public class ProfileException(int code, string meldung) : InvalidOperationException(meldung)
{
    public int Code { get; } = code;
}

/// <summary>Das Profil wurde seit dem Lesen anderswo geändert (HTTP 412): neu lesen und wiederholen.</summary>
public sealed class ProfilKonfliktException(string meldung) : ProfileException(412, meldung);
