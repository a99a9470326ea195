using Avalonia.Media;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Das Farbschema der Oberfläche. Die Pinsel bleiben dieselben Objekte; beim
/// Umschalten ändert sich nur ihre Farbe, auf Wunsch mit Überblendung.
/// <see cref="Leiste"/> ist die Farbe der Navigationsleiste.
/// </summary>
public static class Skin
{
    /// <summary>Die wählbaren Schemata; ohne eigene Werte gilt das dunkle.</summary>
    public enum Schema { System, Hell, Dunkel, Tuerkis, HochkontrastDunkel, HochkontrastHell }

    /// <summary>Ob das dunkle Schema aktiv ist.</summary>
    public static bool IstDunkel { get; private set; } = true;

    public static Schema Aktuell { get; private set; } = Schema.Dunkel;

    /// <summary>Ein einfarbiger Pinsel aus einer Hex‑Farbe.</summary>
    private static SolidColorBrush B(string farbe) => new(Color.Parse(farbe));

    /// <summary>
    /// These start values equal the Dunkel row, so the interface is dark before the first Setze.
    /// The brush objects are never replaced, only recoloured, so views holding them follow every
    /// switch.
    /// </summary>
    public static readonly SolidColorBrush Paper        = B("#0B1220");
    public static readonly SolidColorBrush Panel        = B("#141D2C");
    public static readonly SolidColorBrush Brand        = B("#060C18");
    public static readonly SolidColorBrush Ink          = B("#F8FAFC");
    public static readonly SolidColorBrush Muted        = B("#D5DFEA");
    public static readonly SolidColorBrush Subtle       = B("#B8C5D6");
    public static readonly SolidColorBrush Border       = B("#3D4D64");
    public static readonly SolidColorBrush BorderSoft   = B("#26374E");
    public static readonly SolidColorBrush ControlBorder = B("#71849C");
    public static readonly SolidColorBrush Selected     = B("#123C45");
    public static readonly SolidColorBrush Action       = B("#22D3EE");
    public static readonly SolidColorBrush OnAction     = B("#08131F");
    public static readonly SolidColorBrush Success      = B("#34D399");
    public static readonly SolidColorBrush Warning      = B("#FBBF24");
    public static readonly SolidColorBrush Danger       = B("#FF7B8F");
    public static readonly SolidColorBrush OnDanger     = B("#08131F");
    public static readonly SolidColorBrush Favorit      = B("#FACC15");

    /// <summary>Die Navigationsleiste.</summary>
    public static readonly SolidColorBrush Leiste       = B("#060C18");

    /// <summary>
    /// Each row has 15 colours in the order of the pinsel array in Setze. ControlBorder, Danger and
    /// OnDanger are not in the table. Schema.System has no row and takes the Dunkel colours.
    /// </summary>
    private static readonly Dictionary<Schema, string[]> Werte = new()
    {
        //             Papier    Feld      Marke     Tinte     Gedämpft  Dezent    Rand      Randfein  Auswahl   Aktion    AufAktion Erfolg    Warnung   Favorit   Leiste
        [Schema.Dunkel] =
            ["#0B1220", "#141D2C", "#060C18", "#F8FAFC", "#D5DFEA", "#B8C5D6", "#3D4D64", "#26374E", "#123C45", "#22D3EE", "#08131F", "#34D399", "#FBBF24", "#FACC15", "#060C18"],
        [Schema.Hell] =
            ["#F2F5F8", "#FBFDFF", "#0B1220", "#0B1736", "#5D6880", "#5C6880", "#D5E0EB", "#E6EDF4", "#E1F1F0", "#066D68", "#FFFFFF", "#087453", "#895800", "#765700", "#FBFDFF"],
        [Schema.Tuerkis] =
            ["#EAF6F5", "#FBFEFE", "#04353A", "#06282C", "#426367", "#45656A", "#BEDFDD", "#D8EEED", "#CCEAE7", "#006560", "#FFFFFF", "#146B39", "#825500", "#745500", "#FBFEFE"],
        [Schema.HochkontrastDunkel] =
            ["#000000", "#000000", "#000000", "#FFFFFF", "#FFFFFF", "#E6E6E6", "#FFFFFF", "#BFBFBF", "#3A3A00", "#FFFF00", "#000000", "#3FFF3F", "#FFB000", "#FFFF00", "#000000"],
        [Schema.HochkontrastHell] =
            ["#FFFFFF", "#FFFFFF", "#000000", "#000000", "#000000", "#1A1A1A", "#000000", "#404040", "#CCE0FF", "#00007F", "#FFFFFF", "#005A00", "#6B3E00", "#5C4600", "#FFFFFF"],
    };

    /// <summary>
    /// Schaltet auf <paramref name="schema"/> um, indem die Farben der
    /// bestehenden Pinsel gesetzt werden; mit <paramref name="ueberblenden"/>
    /// gehen die Farben in 120 ms über.
    /// </summary>
    public static void Setze(Schema schema, bool ueberblenden = false)
    {
        if (!Werte.TryGetValue(schema, out var farben))
            farben = Werte[Schema.Dunkel];

        // This order must match the columns of Werte, since index i of one is read as index i of
        // the other.
        var pinsel = new[] { Paper, Panel, Brand, Ink, Muted, Subtle, Border,
            BorderSoft, Selected, Action, OnAction, Success, Warning, Favorit, Leiste };
        // Transitions go onto all 18 brushes before any colour changes, so the later ControlBorder
        // and Danger colours fade too. Without ueberblenden they are removed and the switch is
        // instant.
        foreach (var p in pinsel.Concat(new[] { ControlBorder, Danger, OnDanger }))
            p.Transitions = ueberblenden
                ? new global::Avalonia.Animation.Transitions { new global::Avalonia.Animation.ColorTransition
                    { Property = SolidColorBrush.ColorProperty, Duration = TimeSpan.FromMilliseconds(120) } }
                : null;
        for (var i = 0; i < pinsel.Length; i++)
            pinsel[i].Color = Color.Parse(farben[i]);

        // System and any value without a row are stored as Dunkel.
        Aktuell = Werte.ContainsKey(schema) ? schema : Schema.Dunkel;
        IstDunkel = Aktuell is Schema.Dunkel or Schema.HochkontrastDunkel;

        // Steuerrand und Gefahrfarben hängen vom Schema ab.
        ControlBorder.Color = Color.Parse(Aktuell switch
        {
            Schema.Hell => "#748198",
            Schema.Tuerkis => "#627F83",
            Schema.HochkontrastDunkel => "#FFFFFF",
            Schema.HochkontrastHell => "#000000",
            _ => "#71849C",
        });
        Danger.Color = Color.Parse(IstDunkel ? "#FF7B8F" : "#B02D40");
        OnDanger.Color = Color.Parse(IstDunkel ? "#08131F" : "#FFFFFF");
    }
}
