// Part of the broker stand-in (see Program.cs): accounts, sign-ins, codes and the human check, in memory.
using System.Buffers.Text;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElvaVik.Vermittlung;

/// <summary>Ein Konto der Vermittlung.</summary>
sealed class Konto
{
    public required string Email { get; init; }
    public string Name = "";
    /// <summary>PBKDF2 salt and hash; null for accounts that only sign in through Google or Microsoft.</summary>
    public byte[]? Salz, Hash;
    /// <summary>The sign-ins in force; a token whose id is missing here is revoked.</summary>
    public readonly HashSet<string> Sitzungen = [];
    public readonly DateTime Angelegt = DateTime.UtcNow;
    public bool MailBestaetigt, TelefonGeprueft;
    public string? Telefon;
    public Code? Kennwortcode, Mailcode, Telefoncode;
    public DateTime MailVersand, TelefonVersand;
    /// <summary>The HostIds of the devices claimed into the account.</summary>
    public readonly HashSet<string> Geraete = [];
    /// <summary>The account's profile document and its version (0 while there is none).</summary>
    public byte[]? Profil;
    public long Profilstand;
}

/// <summary>Ein verschickter Code mit Ablauf und Fehlversuchen.</summary>
sealed class Code(TimeSpan dauer)
{
    public string Wert { get; } = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    public DateTime Bis { get; } = DateTime.UtcNow + dauer;
    public int Fehlversuche;
}

enum Codepruefung { Richtig, Falsch, Abgelaufen, Gesperrt }

/// <summary>Konten, Anmeldungen, Codes und Mensch-Prüfungen. Callers hold the lock on it.</summary>
sealed partial class Kontenbuch(TextWriter ausgabe, TimeSpan gueltigkeit)
{
    /// <summary>Zero bits the human check's hash must start with.</summary>
    public const int Stellen = 12;
    public readonly Dictionary<string, Konto> Konten = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _aufgaben = [], _menschschluessel = [];
    private readonly byte[] _schluessel = RandomNumberGenerator.GetBytes(32);

    public void Drucke(string zeile)
    {
        lock (ausgabe) { ausgabe.WriteLine(zeile); ausgabe.Flush(); }
    }

    public static void SetzeKennwort(Konto konto, string kennwort)
    {
        konto.Salz = RandomNumberGenerator.GetBytes(16);
        konto.Hash = Hash(kennwort, konto.Salz);
    }

    public static bool KennwortStimmt(Konto konto, string? kennwort) =>
        konto.Hash is not null && kennwort is not null && CryptographicOperations.FixedTimeEquals(Hash(kennwort, konto.Salz!), konto.Hash);

    private static byte[] Hash(string kennwort, byte[] salz) =>
        Rfc2898DeriveBytes.Pbkdf2(kennwort, salz, 100_000, HashAlgorithmName.SHA256, 32);

    /// <summary>At least 12 characters with upper and lower case, a digit and another sign.</summary>
    public static bool KennwortStark(string? k) => k is { Length: >= 12 } && k.Any(char.IsUpper) && k.Any(char.IsLower)
        && k.Any(char.IsDigit) && k.Any(z => !char.IsLetterOrDigit(z));

    public string NeueSitzung(Konto konto)
    {
        var sitzung = Guid.NewGuid().ToString("N");
        konto.Sitzungen.Add(sitzung);
        return Ausweis(konto, sitzung);
    }

    /// <summary>A JWT (HS256) with the account, the sign-in id and the expiry.</summary>
    public string Ausweis(Konto konto, string sitzung)
    {
        var kopf = Base64Url.EncodeToString("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8);
        var rumpf = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = konto.Email, sid = sitzung, exp = DateTimeOffset.UtcNow.Add(gueltigkeit).ToUnixTimeSeconds()
        }));
        return kopf + "." + rumpf + "." + Signatur(kopf + "." + rumpf);
    }

    private string Signatur(string text) => Base64Url.EncodeToString(HMACSHA256.HashData(_schluessel, Encoding.ASCII.GetBytes(text)));

    /// <summary>The error code when the token is not in force, else null.</summary>
    public string? Pruefe(string? token, out Konto? konto, out string sitzung)
    {
        konto = null;
        sitzung = "";
        var teile = token?.Split('.');
        if (teile is not { Length: 3 } || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Signatur(teile[0] + "." + teile[1])), Encoding.ASCII.GetBytes(teile[2])))
            return "anmeldung-abgelaufen";
        using var rumpf = JsonDocument.Parse(Base64Url.DecodeFromChars(teile[1]));
        if (rumpf.RootElement.GetProperty("exp").GetInt64() < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return "anmeldung-abgelaufen";
        sitzung = rumpf.RootElement.GetProperty("sid").GetString()!;
        return Konten.TryGetValue(rumpf.RootElement.GetProperty("sub").GetString()!, out konto) && konto.Sitzungen.Contains(sitzung)
            ? null : "anmeldung-widerrufen";
    }

    /// <summary>"Sends" a code by printing it.</summary>
    public Code Sende(string art, string an, TimeSpan dauer)
    {
        var code = new Code(dauer);
        Drucke($"{art} für {an}: {code.Wert}");
        return code;
    }

    /// <summary>A right code is used up, and so is one after five wrong tries.</summary>
    public static Codepruefung Pruefe(ref Code? code, string? eingabe)
    {
        if (code is null || code.Bis < DateTime.UtcNow) { code = null; return Codepruefung.Abgelaufen; }
        if (code.Wert == eingabe?.Trim()) { code = null; return Codepruefung.Richtig; }
        if (++code.Fehlversuche < 5) return Codepruefung.Falsch;
        code = null;
        return Codepruefung.Gesperrt;
    }

    public string NeueAufgabe()
    {
        var aufgabe = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _aufgaben[aufgabe] = DateTime.UtcNow.AddMinutes(5);
        return aufgabe;
    }

    /// <summary>A key for a solved task: the SHA-256 of "aufgabe:zahl" starts with <see cref="Stellen"/> zero bits.</summary>
    public string? Loese(string? aufgabe, long zahl)
    {
        if (aufgabe is null || !_aufgaben.Remove(aufgabe, out var bis) || bis < DateTime.UtcNow) return null;
        var nullen = 0;
        foreach (var b in SHA256.HashData(Encoding.UTF8.GetBytes(aufgabe + ":" + zahl)))
        {
            nullen += b == 0 ? 8 : BitOperations.LeadingZeroCount((uint)b) - 24;
            if (b != 0) break;
        }
        if (nullen < Stellen) return null;
        var schluessel = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _menschschluessel[schluessel] = DateTime.UtcNow.AddMinutes(10);
        return schluessel;
    }

    /// <summary>Uses up a human-check key; the error code when it is missing, unknown or expired.</summary>
    public string? NimmMensch(string? schluessel) =>
        string.IsNullOrEmpty(schluessel) ? "mensch-fehlt"
        : !_menschschluessel.Remove(schluessel, out var bis) || bis < DateTime.UtcNow ? "mensch-abgelaufen" : null;
}
