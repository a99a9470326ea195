using System.Globalization;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Die Sprache der Oberfläche: wählt die Sprache beim ersten Zugriff und
/// übersetzt die deutschen Texte über die Wörterbücher der Anwendung.
/// </summary>
public static partial class Sprache
{
    /// <summary>Die Sprachen, die zur Wahl stehen.</summary>
    public static readonly string[] Unterstuetzt = [ "de", "en", "es", "fr", "it", "nl", "pl", "sv", "uk", "wien" ];

    /// <summary>
    /// Null means no language has been chosen yet. Kuerzel then runs Waehle once and caches the
    /// result, and Neu resets the value to null to force a new choice.
    /// </summary>
    private static string _kuerzel;

    /// <summary>Wird gemeldet, wenn die Sprache wechselt.</summary>
    public static event Action Gewechselt;

    /// <summary>
    /// Liefert die Sprache des Betriebssystems, falls gesetzt. Ohne sie oder
    /// bei einem Fehler gilt die Sprache der aktuellen Oberflächenkultur.
    /// </summary>
    public static Func<string> Systemsprache { get; set; }

    /// <summary>Die aktive Sprache als ISO‑Kürzel; wird beim ersten Zugriff gewählt.</summary>
    public static string Kuerzel => _kuerzel ?? (_kuerzel = Waehle());

    /// <summary>
    /// Schaltet auf <paramref name="kuerzel"/> um; eine nicht unterstützte
    /// Sprache wird zu Englisch.
    /// </summary>
    public static void Setze(string kuerzel)
    {
        // Any code outside Unterstuetzt, null included, becomes "en" at once, so handlers of
        // Gewechselt already see the final value.
        _kuerzel = Unterstuetzt.Contains(kuerzel) ? kuerzel : "en";
        Gewechselt?.Invoke();
    }

    /// <summary>
    /// Schaltet auf <paramref name="kuerzel"/> um; bei einer nicht unterstützten
    /// Sprache wird beim nächsten Zugriff auf <see cref="Kuerzel"/> neu gewählt.
    /// </summary>
    public static void Neu(string kuerzel)
    {
        // Null instead of "en" makes the next read of Kuerzel run Waehle again. A handler that
        // reads Kuerzel therefore triggers that choice.
        _kuerzel = Unterstuetzt.Contains(kuerzel) ? kuerzel : null;
        Gewechselt?.Invoke();
    }

    private static string Waehle()
    {
        // The environment variable outranks the saved choice. The saved language is used only when
        // the variable is not set at all.
        var umgebung = Environment.GetEnvironmentVariable("ELVAVIK_SPRACHE");
        if (umgebung is null && App.SpracheGewaehlt is { Length: > 0 } festgelegt && Unterstuetzt.Contains(festgelegt))
            return festgelegt; // die gewählte Sprache, falls kein anderer Hinweis da ist
        string sprache = null;
        try { sprache = Systemsprache?.Invoke(); } catch { /* keine Systemsprache verfügbar */ }
        sprache ??= CultureInfo.CurrentUICulture.Name;
        // Only the part before the first '-' or '_' counts, lowercased. "de-AT" and "de_DE" give
        // "de", while "PT-BR" gives "pt", which is not supported and becomes "en". A set but
        // unsupported environment variable also ends in "en", not in the saved or system language.
        var kuerzel = (umgebung ?? sprache ?? "en").Split('-', '_')[0].ToLowerInvariant();
        return Unterstuetzt.Contains(kuerzel) ? kuerzel : "en";
    }

    /// <summary>
    /// Der deutsche Text in der aktiven Sprache. Fehlt er im Wörterbuch, gilt
    /// der englische, danach der deutsche Text.
    /// </summary>
    public static string T(string deutsch)
    {
        var kuerzel = Kuerzel;
        if (kuerzel == "wien")
            return Wienerisch.TryGetValue(deutsch, out var wien) ? wien : deutsch;
        if (kuerzel == "de") return deutsch;

        if (Tabelle(kuerzel) is { } tabelle && tabelle.TryGetValue(deutsch, out var text))
            return text;
        // For English itself, a missing entry goes straight to the German text.
        if (kuerzel != "en" && Englisch.TryGetValue(deutsch, out var und))
            return und; // eine Sprache ohne eigenen Eintrag fällt auf Englisch zurück
        return deutsch; // und vom Englischen aus weiter auf Deutsch
    }

    /// <summary>
    /// Der übersetzte Text mit eingefügten Werten, beispielsweise
    /// `T("Umstellung von {0} Mal", n)`.
    /// </summary>
    public static string T(string deutsch, params object[] werte)
        => string.Format(CultureInfo.CurrentCulture, T(deutsch), werte);

    /// <summary>Die Kultur für Datum, Zahl und Preis zur aktiven Sprache.</summary>
    public static CultureInfo Kultur => Kuerzel switch
    {
        "de" or "wien" => CultureInfo.GetCultureInfo("de-AT"),
        "en" => CultureInfo.GetCultureInfo("en-GB"),
        "es" => CultureInfo.GetCultureInfo("es-ES"),
        "fr" => CultureInfo.GetCultureInfo("fr-FR"),
        "it" => CultureInfo.GetCultureInfo("it-IT"),
        "nl" => CultureInfo.GetCultureInfo("nl-NL"),
        "pl" => CultureInfo.GetCultureInfo("pl-PL"),
        "sv" => CultureInfo.GetCultureInfo("sv-SE"),
        "uk" => CultureInfo.GetCultureInfo("uk-UA"),
        _ => CultureInfo.GetCultureInfo("en-GB"),
    };

    /// <summary>Das Wörterbuch zur Sprache, oder null, wenn es keines gibt.</summary>
    private static Dictionary<string, string> Tabelle(string kuerzel) => kuerzel switch
    {
        "en" => Englisch,
        "es" => Spanisch,
        "fr" => Franzoesisch,
        "it" => Italienisch,
        "nl" => Niederlaendisch,
        "pl" => Polnisch,
        "sv" => Schwedisch,
        "uk" => Ukrainisch,
        _ => null,
    };
}
