using System.Web;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Der Link, mit dem ein Gerät ins Konto kommt (QR-Code oder Link): seine neunstellige Kennung und
/// sein achtstelliger Kopplungscode.
/// </summary>
public static class Hinzufuegelink
{
    private const string Anfang = "elvavik://hinzufuegen?kennung=";

    /// <summary>The link for an ID and pairing code; spaces and dashes are left out, the code upper case.</summary>
    public static string Baue(string kennung, string code) =>
        Anfang + Nur(kennung, char.IsAsciiDigit) + "&code=" + Nur(code, char.IsAsciiLetterOrDigit).ToUpperInvariant();

    /// <summary>
    /// Reads a link as Baue makes it, scheme and name in any letter case; false unless it holds 9
    /// digits and an 8-character code.
    /// </summary>
    public static bool Lies(string link, out string kennung, out string code)
    {
        var teile = Uri.TryCreate(link.Trim(), UriKind.Absolute, out var adresse) && adresse.Scheme == "elvavik" && adresse.Host == "hinzufuegen"
            ? HttpUtility.ParseQueryString(adresse.Query) : null;
        kennung = Nur(teile?["kennung"], char.IsAsciiDigit);
        code = Nur(teile?["code"], char.IsAsciiLetterOrDigit).ToUpperInvariant();
        return kennung.Length == 9 && code.Length == 8;
    }

    private static string Nur(string? text, Func<char, bool> passt) => new((text ?? "").Where(passt).ToArray());
}
