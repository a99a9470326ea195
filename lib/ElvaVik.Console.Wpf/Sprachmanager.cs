using System.Globalization;
using System.Xml.Linq;

namespace ElvaVik.Console.Wpf;

/// <summary>
/// Die Texte der Oberfläche nach Schlüssel, aus den eingebetteten Wörterbüchern
/// <c>Texte.&lt;Sprache&gt;.xaml</c> (ResourceDictionary-Einträge mit x:Key).
/// </summary>
public static class Sprachmanager
{
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
    private static readonly Dictionary<string, Dictionary<string, string>> Geladen = new();

    /// <summary>
    /// Liefert das Kürzel der gewählten Sprache; das Programm verbindet es mit seiner
    /// Sprachwahl. Ohne sie gilt die Sprache der Oberflächenkultur.
    /// </summary>
    public static Func<string>? Sprachwahl { get; set; }

    /// <summary>Die Sprache der Texte und wie viele es sind, fürs Protokoll.</summary>
    public static string Stand
    {
        get
        {
            var kuerzel = Kuerzel();
            return kuerzel + ", " + Woerter(kuerzel).Count + " Texte";
        }
    }

    /// <summary>
    /// Der Text zum Schlüssel. Fehlt er in der Sprache, gilt der deutsche; ein unbekannter
    /// Schlüssel bleibt als &lt;Schlüssel&gt; sichtbar.
    /// </summary>
    public static string Text(string key)
        => Woerter(Kuerzel()).TryGetValue(key, out var wort) ? wort : "<" + key + ">";

    private static string Kuerzel()
    {
        var kuerzel = Sprachwahl?.Invoke() ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        if (typeof(Sprachmanager).Assembly.GetManifestResourceInfo(Name(kuerzel)) is not null) return kuerzel;
        // A language without its own dictionary gets the English texts.
        App.Protokoll?.Invoke("Keine Texte für „" + kuerzel + "“, Englisch gilt");
        return "en";
    }

    private static string Name(string kuerzel) => "ElvaVik.Console.Wpf.Texte." + kuerzel + ".xaml";

    private static Dictionary<string, string> Woerter(string kuerzel)
    {
        lock (Geladen)
        {
            if (Geladen.TryGetValue(kuerzel, out var worte)) return worte;
            // German is read first, so the chosen language overrides it key by key.
            worte = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var sprache in new[] { "de", kuerzel }.Distinct())
            {
                using var akte = typeof(Sprachmanager).Assembly.GetManifestResourceStream(Name(sprache))!;
                foreach (var eintrag in XDocument.Load(akte).Root!.Elements())
                    if (eintrag.Attribute(Xaml + "Key") is { } schluessel) worte[schluessel.Value] = eintrag.Value;
            }
            return Geladen[kuerzel] = worte;
        }
    }
}
