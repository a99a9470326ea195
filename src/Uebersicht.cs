/*
 * Builds the device overview of an Avalonia client. It provides a side bar, a bottom navigation
 * bar in a normal form and a large-text form, and a page with filter chips, a search box and
 * device cards. Baue keeps the current filter and search text in local closures, and every chip
 * click, sort choice or search edit rebuilds the card list through the same routine. Cards can be
 * marked to reveal their connect button, swiped on touch to reveal remove or edit, or dragged by a
 * grip when the custom order can be saved. Callers configure behaviour beforehand through static
 * properties such as Vorschau, Bearbeiten, Entfernen and ReihenfolgeSpeichern, most of which are
 * read whenever cards are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Path = Avalonia.Controls.Shapes.Path;

namespace ElvaVik.Probe.Avalonia;

/// <summary>Geräteübersicht mit Filterleiste, Suche, Gerätekarten und Navigationsleisten.</summary>
public static class Uebersicht
{
    // So weit ragt die Verbinden-Kugel über die untere Leiste hinaus.
    internal const double KugelUeberstand = 30;
    // Ab diesem Textfaktor wird die große Leiste verwendet.
    internal const double GrosseLeisteAb = 2.2;
    // Die große Leiste hat keine überstehende Kugel.
    internal static double UntereLeisteUeberstand => Barrierefreiheit.Textfaktor > GrosseLeisteAb ? 0 : KugelUeberstand;
    /// <summary>
    /// Holds the single marked card of the whole overview, with its arrow and connect control, so
    /// that marking another card can restore this one. It is null while no card is marked.
    /// </summary>
    private static (Border Karte, Control Pfeil, Control Knopf)? _markiert;
    /// <summary>
    /// Cached result of Zeichenbild. It stays null when the asset could not be loaded.
    /// </summary>
    private static Bitmap? _zeichen;
    /// <summary>
    /// Set after the first lookup so that a missing asset is not searched for again.
    /// </summary>
    private static bool _zeichenGesucht;
    /// <summary>
    /// Limits the environment-variable preview in BearbeitenAnhaengen to one card per process.
    /// </summary>
    private static bool _bearbeitenbildGezeigt;
    /// <summary>
    /// Close action of the swipe row that is currently left open, so that touching another row can
    /// shut it first. It is null when no row is open.
    /// </summary>
    private static Action? _offeneWischzeile;
    /// <summary>
    /// Minimum width of the action revealed behind a swiped card.
    /// </summary>
    internal const double WischFeld = 88;
    /// <summary>
    /// Gap kept between the revealed action and the moved card. At offset 96 the action is max(88,
    /// 96 - 8) = 88 wide.
    /// </summary>
    internal const double WischLuecke = 8;
    /// <summary>
    /// Horizontal margin on each side of a bar label. GleicheBeschriftung subtracts twice this
    /// value, 10, from the column width.
    /// </summary>
    private const double BeschriftungRand = 5;

    /// <summary>9-stellige Kennung in drei Dreiergruppen.</summary>
    public static string Gruppiert(string kennung)
        => kennung.Length == 9 ? $"{kennung[..3]} {kennung[3..6]} {kennung[6..]}" : kennung;

    public static Control Seitenleiste(int aktiv, Action<int> waehle)
    {
        // Vertical list of navigation buttons. The whole list is returned inside a panel border
        // 220 wide.
        var leiste = new StackPanel { Spacing = 6, Margin = new Thickness(12, 18) };
        (int Nummer, string Text, string Zeichen)[] ziele =
        [
            (0, Sprache.T("Geräte"), "M2.5,5 H15 V13 H2.5 Z M6,17 H11.5 M8.7,13 V17 M17.5,8 H21.5 V18.5 H17.5 Z"),
            (1, Sprache.T("Verbinden"), "M4,12 H18 M13,6.5 L18.5,12 L13,17.5"),
            (2, Sprache.T("Verlauf"), "M12,3.5 A8.5,8.5 0 1 1 11.99,3.5 Z M12,7.5 V12 L15,14"),
            (3, Sprache.T("Einstellungen"), DesktopSymbole.Pfade["Zahnrad"])
        ];
        // Each target gets one full-width button. The button whose number equals aktiv is drawn
        // with the selected background and action colour, and a click passes its number to waehle.
        foreach (var (nummer, text, zeichen) in ziele)
        {
            // Ziel 5 zeigt statt des Zeichens die Schutzengel-Grafik.
            Control symbol = nummer == 5
                ? new Image { Source = new Bitmap(AssetLoader.Open(new Uri($"avares://{typeof(App).Assembly.GetName().Name}/Assets/schutzengel.png"))), Width = 24, Height = 24 }
                : Symbol.Zeichne(zeichen, nummer == aktiv ? Skin.Action : Skin.Muted, 24, 1.7);
            var inhalt = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12,
                Children = { symbol,
                    new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center } } };
            var flaeche = new Button
            {
                Content = inhalt, MinHeight = 44, HorizontalAlignment = HorizontalAlignment.Stretch,
                // Links ausgerichtet.
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 8),
                Background = nummer == aktiv ? Skin.Selected : Brushes.Transparent,
                Foreground = nummer == aktiv ? Skin.Action : Skin.Ink,
                CornerRadius = new CornerRadius(8)
            };
            // The button is named by its visible text for screen readers, because its content is
            // an icon plus text.
            AutomationProperties.SetName(flaeche, text);
            flaeche.Click += (_, _) => waehle(nummer);
            leiste.Children.Add(flaeche);
        }
        return new Border { Width = 220, Background = Skin.Panel, Child = leiste };
    }

    /// <summary>Die Geräteübersicht mit Filterleiste, Suche und Gerätekarten.</summary>
    public static Control Baue(IReadOnlyList<Geraetezeile> geraete, Action<Geraetezeile>? verbinden = null, Action? verwaltung = null)
    {
        // Card container that Bild clears and refills after every filter, search or sort change.
        var karten = new StackPanel { Spacing = 10 };

        // Bei großer Schrift brechen die Filter um, statt seitlich zu scrollen.
        bool umbrechen = Barrierefreiheit.Textfaktor > 1.4;
        // With large text a WrapPanel lets the chips flow onto further lines. Otherwise a single
        // StackPanel row is used and later placed in a horizontal scroll viewer.
        Panel chips = umbrechen
            ? new WrapPanel { Name = "Geraetefilter", Orientation = Orientation.Horizontal }
            : new StackPanel { Name = "Geraetefilter", Orientation = Orientation.Horizontal };
        // Shared state of the closures below. filter holds the active chip key ("alle", "online",
        // "offline", "favoriten", or "gruppe:" plus a name), and suche holds the trimmed search
        // text.
        string filter = "alle", suche = "";

        // Every chip is recorded here so that Markiere can recolour all of them when the filter
        // changes.
        var chipListe = new List<(string Schluessel, Border Rahmen, TextBlock Titel, TextBlock Zahl)>();
        // Creates one chip with a title and a count. Keys starting with "gruppe:" get a
        // normal-weight title and a group icon in the first grid column.
        void Chip(string schluessel, string text, int zahl)
        {
            var titel = new TextBlock { Text = text, FontWeight = schluessel.StartsWith("gruppe:", StringComparison.Ordinal) ? FontWeight.Normal : FontWeight.Bold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, TextWrapping = umbrechen ? TextWrapping.Wrap : TextWrapping.NoWrap };
            var zaehl = new TextBlock { Text = zahl.ToString(), FontSize = 13, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // When chips wrap, touch targets grow to 44 high and the spacing around them widens.
            var rahmen = new Aktionsflaeche
            {
                CornerRadius = new CornerRadius(20), MinHeight = umbrechen ? 44 : 40,
                Margin = new Thickness(0, 0, umbrechen ? 8 : 6, umbrechen ? 8 : 2), Padding = new Thickness(umbrechen ? 12 : 11, 5),
                BorderThickness = new Thickness(1),
                Child = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children = { titel, zaehl } }
            };
            // Column 0 stays empty unless a group icon is added below, so title and count sit in
            // the same columns in every chip.
            Grid.SetColumn(titel, 1);
            Grid.SetColumn(zaehl, 2);
            // Gruppen tragen ihr Wahlsymbol vorn in der ersten Spalte.
            if (schluessel.StartsWith("gruppe:", StringComparison.Ordinal)
                && rahmen.Child is Grid raster)
            {
                // The group name is the key without its "gruppe:" prefix. For example,
                // "gruppe:Büro" looks up the icon for "Büro".
                var gruppenzeichen = Symbol.Zeichne(GruppenPfad(schluessel["gruppe:".Length..]),
                    Skin.Muted, 16, 1.6);
                gruppenzeichen.Margin = new Thickness(0, 0, 6, 0);
                gruppenzeichen.VerticalAlignment = VerticalAlignment.Center;
                raster.Children.Add(gruppenzeichen);
            }
            // Selecting a chip stores its key, recolours all chips and rebuilds the cards, keeping
            // the current search applied.
            rahmen.Ausfuehren = () =>
            {
                filter = schluessel;
                Markiere();
                Bild();
            };
            AutomationProperties.SetName(rahmen, text);
            // A tap runs the same Ausfuehren action through Ausloesen.
            rahmen.Tapped += (_, _) => rahmen.Ausloesen();
            // Gruppen öffnen beim Rechtsklick ihr Menü.
            if (schluessel.StartsWith("gruppe:", StringComparison.Ordinal) && GruppeMenue is { } gruppeMenue)
                rahmen.ContextRequested += (_, e) =>
                {
                    // The request is marked handled so that it does not travel further up.
                    e.Handled = true;
                    gruppeMenue(schluessel["gruppe:".Length..], rahmen);
                };
            chipListe.Add((schluessel, rahmen, titel, zaehl));
            chips.Children.Add(rahmen);
        }
        // Highlights the chip whose key equals filter and resets all other chips. It is called
        // after each filter change and once after all chips exist.
        void Markiere()
        {
            foreach (var (schluessel, rahmen, titel, zaehl) in chipListe)
            {
                bool aktiv = schluessel == filter;
                rahmen.Background = aktiv ? Skin.Selected : Skin.Panel;
                rahmen.BorderBrush = aktiv ? Skin.Action : Skin.BorderSoft;
                titel.Foreground = aktiv ? Skin.Action : Skin.Muted;
                zaehl.Foreground = aktiv ? Skin.Action : Skin.Subtle;
            }
        }
        // Rebuilds the card list. Devices are first narrowed by the chip filter, then by the
        // search text, then ordered by Sortiert. A group filter compares names ignoring case. The
        // search matches names anywhere, ignoring case, and matches Kennung after removing spaces,
        // so typing "123 456" finds the Kennung "123456789" shown grouped. When Verschiebbar is
        // true, each card gets a drag grip.
        void Bild()
        {
            karten.Children.Clear();
            foreach (var g in Sortiert(geraete.Where(g => filter switch
            {
                "online" => g.Online,
                "offline" => !g.Online,
                "favoriten" => g.Favorit,
                _ when filter.StartsWith("gruppe:", StringComparison.Ordinal) => string.Equals(g.Gruppe, filter["gruppe:".Length..], StringComparison.CurrentCultureIgnoreCase),
                _ => true
            }).Where(g => suche.Length == 0 || g.Name.Contains(suche, StringComparison.OrdinalIgnoreCase) || g.Kennung.Contains(suche.Replace(" ", ""), StringComparison.Ordinal))))
                karten.Children.Add(Verschiebbar ? MitGriff(Karte(g, verbinden), g, karten) : Karte(g, verbinden));
        }
        // The "alle" chip comes first. The optional plus button for a new group follows it, then
        // the status chips, then one chip per group. All counts are taken from the list passed in.
        Chip("alle", Sprache.T("Alle"), geraete.Count);
        if (NeueGruppe is { } neueGruppe)
        {
            var plus = new Aktionsflaeche
            {
                CornerRadius = new CornerRadius(20), MinHeight = umbrechen ? 44 : 40,
                MinWidth = 44, Margin = new Thickness(0, 0, umbrechen ? 8 : 6, umbrechen ? 8 : 2),
                Padding = new Thickness(10, 5), BorderThickness = new Thickness(1),
                Background = Skin.Panel, BorderBrush = Skin.BorderSoft,
                Child = Symbol.Zeichne("M12,5 V19 M5,12 H19", Skin.Action, 18, 2)
            };
            plus.Ausfuehren = neueGruppe;
            plus.Tapped += (_, _) => plus.Ausloesen();
            AutomationProperties.SetName(plus, ElvaVik.Console.Wpf.Sprachmanager.Text("T.Aktion.NeueGruppe"));
            chips.Children.Add(plus);
        }
        Chip("online", Sprache.T("Online"), geraete.Count(g => g.Online));
        Chip("offline", Sprache.T("Offline"), geraete.Count(g => !g.Online));
        Chip("favoriten", Sprache.T("Favoriten"), geraete.Count(g => g.Favorit));
        foreach (var (gruppe, anzahl) in Gruppen(geraete))
            Chip("gruppe:" + gruppe, gruppe, anzahl);
        // Applies the initial highlight for the "alle" filter.
        Markiere();

        // Die Suche filtert nach Name und Kennung.
        var suchfeld = new TextBox
        {
            PlaceholderText = Sprache.T("Gerät oder ID suchen"), FontSize = 15, Background = Skin.Panel, BorderBrush = Skin.BorderSoft,
            Foreground = Skin.Ink, CornerRadius = new CornerRadius(10),
            Padding = new Thickness(40, 11, 12, 11), VerticalContentAlignment = VerticalAlignment.Center
        };
        // Die Lupe liegt über dem linken Innenrand des Textfelds.
        var lupe = Symbol.Zeichne("M10.5,4 A6.5,6.5 0 1 1 10.49,4 Z M15.5,15.5 L20.5,20.5", Skin.Subtle, 18, 1.7);
        lupe.HorizontalAlignment = HorizontalAlignment.Left;
        lupe.Margin = new Thickness(13, 0, 0, 0);
        // Not hit-testable, so taps on the magnifier reach the text box underneath.
        lupe.IsHitTestVisible = false;
        // Das Kreuz zum Leeren steckt rechts im Feld.
        var leeren = new Button
        {
            Content = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Background = Skin.Subtle, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Child = new Path { Data = Geometry.Parse("M8,8 L16,16 M16,8 L8,16"),
                    Stroke = Skin.Panel, StrokeThickness = 2.2, StrokeLineCap = PenLineCap.Round, Width = 24, Height = 24, Stretch = Stretch.None } },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(10, 0),
            MinWidth = 48, MinHeight = 44,
            VerticalAlignment = VerticalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center, IsVisible = false
        };
        AutomationProperties.SetName(leeren, Sprache.T("Suche löschen"));
        // Clearing the text raises TextChanged, which resets the search and rebuilds the cards.
        // Focus then returns to the box for the next entry.
        leeren.Click += (_, _) =>
        {
            suchfeld.Text = "";
            suchfeld.Focus();
        };
        suchfeld.InnerRightContent = leeren;
        // Trims the input, shows the clear button only while there is text, and rebuilds the list
        // on each change.
        suchfeld.TextChanged += (_, _) =>
        {
            suche = suchfeld.Text?.Trim() ?? "";
            leeren.IsVisible = suche.Length > 0;
            Bild();
        };

        // Fills the cards once with the initial filter "alle" and an empty search.
        Bild();
        // Bild is passed as the re-sort callback, so a new sort choice rebuilds the list with the
        // current filter and search.
        var kopf = GeraeteTitel(geraete.Count, Bild);
        var online = geraete.Count(g => g.Online);
        // With large text the wrapping chip panel is used directly. Otherwise the single chip row
        // scrolls sideways with a hidden scroll bar.
        Control chipLeiste = umbrechen
            ? chips
            : new ScrollViewer { Content = chips, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 0, 2) };
        // The magnifier is layered over the search box in the same cell.
        var suchzeile = new Panel { Children = { suchfeld, lupe } };
        // Starts in the narrow layout, with the title in row 0 and the search in row 1. anordnen
        // switches this once the width is known.
        var kopfzeile = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 14,
            Children = { kopf, suchzeile }
        };
        Grid.SetRow(suchzeile, 1);
        var seite = new StackPanel { Spacing = 14, Children = { kopfzeile,
            chipLeiste,
            ZaehlUndVerwaltung(Sprache.T("{0} erreichbar · {1} nicht erreichbar", online, geraete.Count - online), verwaltung),
            karten } };
        // Auf breiten Flächen steht die Suche neben dem Titel, sonst darunter.
        bool? warBreit = null;
        // Re-evaluates the header layout on every size change of the page.
        seite.SizeChanged += (_, _) => anordnen();
        void anordnen()
        {
            // Wide means at least 620 wide with a text factor of at most 1.4. In that case title
            // and search share one row in two equal columns, and the page spacing drops from 14 to
            // 6.
            bool breit = seite.Bounds.Width >= 620 && Barrierefreiheit.Textfaktor <= 1.4;
            // warBreit starts as null, so the first call always applies a layout. Later calls only
            // act when the width crosses the threshold.
            if (warBreit == breit) return;
            warBreit = breit;
            kopfzeile.ColumnDefinitions = new ColumnDefinitions(breit ? "*,*" : "*");
            kopfzeile.RowDefinitions = new RowDefinitions(breit ? "Auto" : "Auto,Auto");
            kopfzeile.ColumnSpacing = breit ? 24 : 0;
            Grid.SetRow(suchzeile, breit ? 0 : 1);
            Grid.SetColumn(suchzeile, breit ? 1 : 0);
            seite.Spacing = breit ? 6 : 14;
        }
        return seite;
    }

    /// <summary>Die Zählerzeile – mit der Geräteverwaltung als unauffälliger Schaltfläche.</summary>
    private static Control ZaehlUndVerwaltung(string zaehlung, Action? verwaltung)
    {
        var anzahl = new TextBlock { Text = zaehlung, Foreground = Skin.Subtle, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // The count text alone is returned when no management action is given.
        if (verwaltung is null) return anzahl;

        var knopf = new Button
        {
            Content = Sprache.T("Geräteverwaltung") + " ›", Foreground = Skin.Action,
            FontSize = 13, FontWeight = FontWeight.SemiBold, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(6, 2),
            MinHeight = 0, VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(knopf, Sprache.T("Geräteverwaltung"));
        knopf.Click += (_, _) => verwaltung();
        // Docked right, so the count text, added last, fills the rest of the row.
        DockPanel.SetDock(knopf, Dock.Right);

        return new DockPanel { Children = { knopf, anzahl } };
    }

    /// <summary>Aktueller Sortierschlüssel.</summary>
    internal static string Sortierung { get; set; } = "zuletzt";
    /// <summary>
    /// Also sets the order of the sort menu entries. GeraeteTitel pairs the menu items with this
    /// array by position.
    /// </summary>
    internal static readonly string[] Sortierungen = ["zuletzt", "name", "status", "eigene"];

    /// <summary>Leere Gruppen, angeheftete Gruppen und die Wahlsymbole der Gruppen – vom Anrufer gesetzt.</summary>
    public static IReadOnlyList<string> LeereGruppen { get; set; } = [];

    /// <summary>The groups with their device counts. Groups come from the devices plus LeereGruppen. Empty names are
    /// skipped, duplicates are merged ignoring case, and pinned groups come first, then alphabetical.</summary>
    internal static IEnumerable<(string Gruppe, int Anzahl)> Gruppen(IReadOnlyList<Geraetezeile> geraete) =>
        geraete.Select(g => g.Gruppe)
            .Concat(LeereGruppen).Where(g => g.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderByDescending(g => AngehefteteGruppen.Contains(g)).ThenBy(g => g, StringComparer.CurrentCultureIgnoreCase)
            .Select(gruppe => (gruppe, geraete.Count(g => string.Equals(g.Gruppe, gruppe, StringComparison.CurrentCultureIgnoreCase))));
    /// <summary>
    /// Pinned names sort before all others in Gruppen. For example, device groups "Büro" and "büro"
    /// plus the empty group "Lager", with "Lager" pinned, give ("Lager", 0) then ("Büro", 2).
    /// </summary>
    public static IReadOnlyList<string> AngehefteteGruppen { get; set; } = [];
    /// <summary>
    /// Maps a group name to a key of DesktopSymbole.Pfade. GruppenPfad falls back to the default
    /// group icon when either lookup fails.
    /// </summary>
    public static Dictionary<string, string> Gruppensymbole { get; set; }
        = new Dictionary<string, string>();

    /// <summary>Meldet eine neu gewählte Sortierung nach draußen.</summary>
    internal static Action<string>? SortierungMerken { get; set; }

    /// <summary>Speichert die von Hand neu geordnete Reihenfolge der sichtbaren Geräte.</summary>
    internal static Func<IReadOnlyList<string>, Task>? ReihenfolgeSpeichern { get; set; }

    /// <summary>Setzt die neu geordneten sichtbaren Geräte an die Stellen, an denen sichtbare Geräte
    /// standen; alle übrigen bleiben an ihrer Stelle, neue kommen ans Ende.</summary>
    internal static IReadOnlyList<string> NeueReihenfolge(
        IReadOnlyList<string> alle, IReadOnlyList<string> sichtbar)
    {
        // Visible ids are matched ignoring case. While walking alle, each slot that holds a
        // visible id takes the next id from sichtbar, so hidden devices keep their positions. For
        // example, alle [a, b, c, d] with sichtbar [d, b] gives [a, d, c, b].
        var stelle = new HashSet<string>(sichtbar, StringComparer.OrdinalIgnoreCase);
        var reihe = new List<string>(alle.Count + sichtbar.Count);
        int j = 0;
        foreach (string id in alle)
            reihe.Add(stelle.Contains(id) ? sichtbar[j++] : id);
        // Visible ids that are left over are appended unless they are already present. For
        // example, alle [a, b] with sichtbar [e, b] gives [a, e] from the loop and then [a, e, b].
        for (; j < sichtbar.Count; j++)
            if (!reihe.Contains(sichtbar[j], StringComparer.OrdinalIgnoreCase))
                reihe.Add(sichtbar[j]);
        return reihe;
    }

    /// <summary>Von Hand geordnet wird nur bei eigener Reihenfolge und wenn sie gespeichert werden kann.</summary>
    internal static bool Verschiebbar => Sortierung == "eigene" && ReihenfolgeSpeichern is not null;

    /// <summary>
    /// Any key other than "name", "status" or "eigene" falls to the last-connected order. Devices
    /// without a last-connect time, and all devices when ZuletztVerbunden is unset, sort as
    /// DateTime.MinValue. They end up behind those with a time, ordered by online state and then
    /// name.
    /// </summary>
    internal static IEnumerable<Geraetezeile> Sortiert(IEnumerable<Geraetezeile> liste) => Sortierung switch
    {
        // Nach Name.
        "name" => liste.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase),
        // Erreichbare zuerst, innerhalb davon nach Name.
        "status" => liste.OrderByDescending(g => g.Online).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase),
        // Von Hand festgelegte Reihenfolge, dann Name.
        "eigene" => liste.OrderBy(g => g.Reihe).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase),
        // Zuletzt verbunden zuerst, dann erreichbare, dann Name.
        _ => liste.OrderByDescending(g => ZuletztVerbunden?.Invoke(g.HostId) ?? DateTime.MinValue)
            .ThenByDescending(g => g.Online).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
    };

    /// <summary>
    /// Display text for a sort key. Unknown keys read as last connected, matching Sortiert.
    /// </summary>
    private static string Sortiertext(string s) => s switch
    {
        "name" => Sprache.T("Name"), "status" => Sprache.T("Status"), "eigene" => Sprache.T("Eigene Reihenfolge"), _ => Sprache.T("Zuletzt verbunden")
    };

    /// <summary>Der Geräte-Titel mit Anzahl und einer klickbaren Sortierwahl.</summary>
    private static Control GeraeteTitel(int anzahl, Action neuSortieren)
    {
        // A shorter title is used above text factor 1.4.
        var titel = new TextBlock { Text = Barrierefreiheit.Textfaktor > 1.4 ? Sprache.T("Geräte") : Sprache.T("Alle Geräte"), Foreground = Skin.Ink, FontSize = 24,
            FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        var menge = new TextBlock { Text = Sprache.T("{0} Geräte", anzahl), Foreground = Skin.Subtle, FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center };
        // Shows the current sort name with a down marker. It is updated in place when another
        // entry is chosen.
        var art = new TextBlock { Text = Sortiertext(Sortierung) + " ▾", Foreground = Skin.Action,
            FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        // The button's flyout is the sort menu. Its content is a WrapPanel, so count and sort name
        // can move onto two lines when space is short.
        var sortieren = new Button
        {
            Content = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 14, Children = { menge, art } },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(sortieren, Sprache.T("Sortierung") + ": " + Sortiertext(Sortierung));
        // Auch deaktiviert bleibt der Hintergrund durchsichtig.
        sortieren.Styles.Add(new Style(s => s.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>())
        { Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) } });
        // One entry per key in Sortierungen. The current key gets a check mark in front, the
        // others three spaces.
        var menue = new MenuFlyout();
        foreach (string wahl in Sortierungen)
        {
            var item = new MenuItem() { Header = (wahl == Sortierung ? "✓ " : "   ") + Sortiertext(wahl) };
            // Choosing an entry stores the key, reports it through SortierungMerken and updates
            // the label. It then rewrites every entry's check mark by pairing menu items with
            // Sortierungen in order, refreshes the screen-reader name, and finally calls
            // neuSortieren so that the list is rebuilt.
            item.Click += (_, _) => { Sortierung = wahl; SortierungMerken?.Invoke(wahl); art.Text = Sortiertext(wahl) + " ▾";
                foreach (var (i, s) in menue.Items.OfType<MenuItem>().Zip(Sortierungen))
                    i.Header = (s == wahl ? "✓ " : "   ") + Sortiertext(s);
                AutomationProperties.SetName(sortieren, Sprache.T("Sortierung") + ": " + Sortiertext(wahl));
                neuSortieren(); };
            menue.Items.Add(item);
        }
        sortieren.Flyout = menue;
        sortieren.HorizontalAlignment = HorizontalAlignment.Left;
        sortieren.Padding = new Thickness(0, 2);
        // Menge und Sortierung stehen unter der Überschrift.
        return new StackPanel { Spacing = 2,
            Children = { titel, sortieren } };
    }

    /// <summary>Bei großer Textskalierung steht die Verbindungstaste unter dem Namen statt rechts daneben.</summary>
    private static Panel Karteninhalt(Control symbol, Control verbinden, Control pfeil, Control text)
    {
        // DockPanel fills with its last child, so text is added last. In the normal layout the
        // symbol docks left (set by the caller), and connect and arrow dock right.
        if (Barrierefreiheit.Textfaktor <= 1.4)
            return new DockPanel { Children = { symbol, verbinden, pfeil, text } };
        // With large text the connect control is added first and docked to the bottom, so it spans
        // the full card width below symbol, arrow and text.
        DockPanel.SetDock(verbinden, Dock.Bottom);
        verbinden.Margin = new Thickness(0, 12, 0, 0);
        verbinden.HorizontalAlignment = HorizontalAlignment.Stretch;
        return new DockPanel { Children = { verbinden, symbol, pfeil, text } };
    }

    /// <summary>Liefert die zur Kennung gehörende Vorschau – null, solange es keine gibt.</summary>
    public static Func<string, IImage?>? Vorschau { get; set; }

    /// <summary>Gibt für den Host an, wann zuletzt zu ihm verbunden wurde.</summary>
    public static Func<string, DateTime?>? ZuletztVerbunden { get; set; }

    /// <summary>Schlanke Karten mit großem Vorschaubild statt der ausführlichen Angaben.</summary>
    public static bool Schlank { get; set; }

    /// <summary>
    /// Returns the relative age of a UTC time, truncated to whole units. For example, 59.9 minutes
    /// reads "vor 59 min" and 30 hours reads "gestern". From two days on, the local day and month
    /// are shown.
    /// </summary>
    private static string Vorhin(DateTime utc)
    {
        var abstand = DateTime.UtcNow - utc;
        if (abstand.TotalMinutes < 1) return Sprache.T("gerade eben");
        if (abstand.TotalHours < 1) return Sprache.T("vor {0} min", (int)abstand.TotalMinutes);
        if (abstand.TotalDays < 1) return Sprache.T("vor {0} h", (int)abstand.TotalHours);
        if (abstand.TotalDays < 2) return Sprache.T("gestern");
        return Sprache.T("am {0:d.M.}", utc.ToLocalTime());
    }

    /// <summary>Die Verbindungstaste – für nicht erreichbare Geräte nur ein Hinweistext.</summary>
    private static Control VerbindenKnopf(Geraetezeile g, Action<Geraetezeile>? verbinden)
    {
        Control knopf;
        // Only online devices with a connect callback get a real button. All other devices get a
        // hint text in the same slot.
        if (g.Online && verbinden != null)
        {
            var taste = new Button
            {
                Content = Sprache.T("Verbinden"), FontSize = 14, FontWeight = FontWeight.SemiBold,
                Foreground = Skin.OnAction, Background = Skin.Action,
                CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 8),
                VerticalAlignment = VerticalAlignment.Center
            };
            taste.Click += (_, e) =>
            {
                // Clearing _markiert before connecting means that a later mark does not try to
                // restore this card.
                e.Handled = true;
                _markiert = null;
                verbinden(g);
            };
            knopf = taste;
        }
        else
        {
            knopf = new TextBlock { Text = Sprache.T("Nicht erreichbar"), Foreground = Skin.Subtle, FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center };
        }
        // The name lets Markierbar find this control inside the card's DockPanel.
        knopf.Name = "verbindenKnopf";
        knopf.Margin = new Thickness(10, 0, 0, 0);
        // Hidden until the card is marked.
        knopf.IsVisible = false;
        DockPanel.SetDock(knopf, Dock.Right);
        return knopf;
    }

    /// <summary>Macht die Karte markierbar: statt des Pfeils erscheint die Verbindungstaste.</summary>
    private static void Markierbar(Border karte, Control pfeil)
    {
        // Relies on the card's child being the DockPanel from Karteninhalt, holding a control
        // named "verbindenKnopf". First throws otherwise.
        var knopf = ((DockPanel)karte.Child!).Children.First(c => c.Name == "verbindenKnopf");
        // Restores the previously marked card, unless it is this one. It then shows this card's
        // connect control in place of its arrow and records this card as the single marked card.
        void markiere()
        {
            if (_markiert is { Karte: var alt, Pfeil: var altP, Knopf: var altK })
            {
                if (alt == karte) return;
                alt.BorderBrush = Skin.BorderSoft;
                alt.Background = Skin.Panel;
                altP.IsVisible = true;
                altK.IsVisible = false;
            }
            karte.BorderBrush = Skin.Action;
            karte.Background = Skin.Selected;
            pfeil.IsVisible = false;
            knopf.IsVisible = true;
            _markiert = (karte, pfeil, knopf);
        }
        // Both a tap and the card's Ausfuehren action mark the card.
        karte.Tapped += (_, _) => markiere();
        if (karte is Aktionsflaeche zeile) zeile.Ausfuehren = markiere;
    }

    /// <summary>Das Zeichen aus den Assets; null, wenn es fehlt.</summary>
    internal static Bitmap? Zeichenbild()
    {
        // Only the first call tries to load the asset. Later calls return the cached bitmap or
        // null.
        if (_zeichenGesucht) return _zeichen;
        _zeichenGesucht = true;
        var name = typeof(Uebersicht).Assembly.GetName().Name;
        // Only a missing-file or invalid-operation exception is caught, leaving _zeichen null.
        // Other exceptions propagate.
        try { using var strom = AssetLoader.Open(new Uri($"avares://{name}/Assets/zeichen.png")); _zeichen = new Bitmap(strom); }
        catch (Exception e) when (e is FileNotFoundException or InvalidOperationException) { }
        return _zeichen;
    }

    /// <summary>Verlangt das Umbenennen eines Geräts.</summary>
    public static Action<Geraetezeile, Control>? Bearbeiten { get; set; }

    /// <summary>Fordert das Entfernen eines Geräts.</summary>
    public static Action<Geraetezeile, Control>? Entfernen { get; set; }

    /// <summary>Verlangt das Menü einer Gruppe.</summary>
    public static Action<string, Control>? GruppeMenue { get; set; }

    /// <summary>Legt eine leere Gruppe an.</summary>
    public static Action? NeueGruppe { get; set; }

    /// <summary>Das Wahlsymbol einer Gruppe, sonst das Standardsymbol.</summary>
    public static string GruppenPfad(string gruppe)
        => Gruppensymbole.TryGetValue(gruppe, out string? schluessel)
           && DesktopSymbole.Pfade.TryGetValue(schluessel, out string? pfad)
            ? pfad : DesktopSymbole.Pfade["Sym.Gruppe"];

    /// <summary>Das Kontextmenü einer Gerätekarte.</summary>
    public static Action<Geraetezeile, Control, Action<Geraetezeile>?>? Rechtsklick { get; set; }

    /// <summary>Richtung eines eindeutig waagrechten Wischens, sonst 0.</summary>
    internal static int Wischrichtung(double x, double y)
        => Math.Abs(x) >= 70 && Math.Abs(x) > Math.Abs(y) * 1.5 ? Math.Sign(x) : 0;

    /// <summary>Ein Wischen über mehr als die halbe Karte löst die Aktion sofort aus.</summary>
    internal static bool VollDurchgezogen(double x, double y, double breite)
        => Wischrichtung(x, y) != 0 && Math.Abs(x) >= Math.Max(140, breite * 0.55);

    /// <summary>Die Lage, in der eine losgelassene Karte stehen bleibt.</summary>
    internal static double WischRuhelage(double x)
        => Math.Abs(x) >= 44 ? Math.Sign(x) * 96 : 0;

    // Rechtsklick öffnet das Kontextmenü oder den Namensdialog. Mit Entfernen wird die Karte
    // wischbar: nach rechts entfernen, nach links bearbeiten.
    private static Control BearbeitenAnhaengen(Border karte, Geraetezeile g, Action<Geraetezeile>? verbinden = null)
    {
        // The card is returned unchanged when Bearbeiten is not set. It is also returned unchanged
        // when the device has no HostId, unless ELVAVIK_BEARBEITENBILD is "1" or "menue".
        if (Bearbeiten is null || (g.HostId.Length == 0
            && Environment.GetEnvironmentVariable("ELVAVIK_BEARBEITENBILD") is not ("1" or "menue")))
            return karte;
        // A context request is marked handled and triggers a vibration. It then shows the
        // Rechtsklick menu if one is set, or else the rename dialog through Bearbeiten.
        karte.ContextRequested += (_, e) =>
        {
            e.Handled = true;
            App.Vibrieren?.Invoke(App.Spuerbar.Deutlich);
            if (Rechtsklick is { } menue) menue(g, karte, verbinden);
            else Bearbeiten?.Invoke(g, karte);
        };
        // Without Entfernen the card itself is returned. With it, the card is wrapped in a swipe
        // layer.
        Control inhalt = karte;
        if (Entfernen is not null)
        {
            // The card moves through this transform while the action button stays in place beneath
            // it.
            var zug = new TranslateTransform();
            karte.RenderTransform = zug;
            // The action is the first child of the grid, so it sits under the card and appears as
            // the card slides away. It is aligned to whichever side the card uncovers.
            var aktion = new Button
            {
                IsVisible = false, Width = WischFeld, MinHeight = 48,
                Padding = new Thickness(4, 6), VerticalAlignment = VerticalAlignment.Stretch,
                CornerRadius = karte.CornerRadius, BorderThickness = new Thickness(1),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            aktion.Name = "GeraeteWischaktion";
            // Clipping keeps the moved card from drawing outside the row.
            var lagen = new Grid { ClipToBounds = true, Children = { aktion, karte } };
            // The wrapper takes over the card's screen-reader name.
            AutomationProperties.SetName(lagen, AutomationProperties.GetName(karte));
            // Swipe state shared by the handlers below: the start point and pointer id of the
            // current touch, and whether it became a horizontal drag. It also records the side
            // (right means remove), whether the full-swipe threshold is passed, the resting offset
            // (0 or ±96) and the offset at touch start.
            Point? start = null;
            int? finger = null;
            bool gezogen = false, loeschen = false, voll = false;
            double ruhe = 0, basis = 0;
            // Set to zuklappen below. Its identity is what _offeneWischzeile is compared against.
            Action? schliessen = null;

            // Recolours the action for the current side and state. A full swipe uses the solid
            // colour with the matching foreground; otherwise a 13 % tint with a 35 % border is
            // used. Remove uses danger colours and sits on the left; edit uses action colours and
            // sits on the right.
            void faerbe()
            {
                var farbe = loeschen ? Skin.Danger.Color : Skin.Action.Color;
                var zeichen = voll ? (loeschen ? Skin.OnDanger : Skin.OnAction) : loeschen ? Skin.Danger : Skin.Action;
                var worte = loeschen ? Sprache.T("Entfernen") : Sprache.T("Bearbeiten");
                aktion.Background = voll ? new SolidColorBrush(farbe) : new SolidColorBrush(farbe, 0.13);
                aktion.BorderBrush = new SolidColorBrush(farbe, voll ? 1 : 0.35);
                aktion.Foreground = zeichen;
                aktion.Content = new StackPanel
                {
                    Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center,
                    Children = {
                        Symbol.Zeichne(DesktopSymbole.Pfade[loeschen ? "Papierkorb" : "Stift"], zeichen, 18, 1.4),
                        new TextBlock { Text = worte, Foreground = zeichen, FontSize = 12.5,
                            TextWrapping = TextWrapping.Wrap, MaxWidth = 82, TextAlignment = TextAlignment.Center }
                    }
                };
                aktion.HorizontalAlignment = loeschen ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                AutomationProperties.SetName(aktion, worte);
            }

            // Beim Ziehen folgt die Karte direkt, beim Einrasten gleitet sie weich.
            void versetze(double x, bool weich)
            {
                // A 160 ms transition is set only for snapping; during a drag it is removed so
                // that the card tracks the finger. The action widens with the offset but never
                // drops below WischFeld.
                zug.Transitions = weich ? [new DoubleTransition { Property = TranslateTransform.XProperty, Duration = TimeSpan.FromMilliseconds(160) }] : null;
                zug.X = x;
                aktion.Width = Math.Max(WischFeld, Math.Abs(x) - WischLuecke);
            }

            // Resets all touch state, clears the full look, slides the card back and hides the
            // action. It clears _offeneWischzeile only when this row is the open one.
            void zuklappen()
            {
                start = null;
                finger = null;
                gezogen = false;
                ruhe = 0;
                if (voll)
                {
                    voll = false;
                    faerbe();
                }
                versetze(0, true);
                aktion.IsVisible = false;
                if (_offeneWischzeile == schliessen) _offeneWischzeile = null;
            }

            // Closes the row first, then calls Entfernen for a right swipe or Bearbeiten for a
            // left one.
            void loesen()
            {
                bool loesche = loeschen;
                zuklappen();
                _offeneWischzeile = null;
                if (loesche) Entfernen?.Invoke(g, karte);
                else Bearbeiten?.Invoke(g, karte);
            }
            schliessen = zuklappen;
            // Tapping the revealed action performs it, with a different vibration value for remove
            // and for edit.
            aktion.Click += (_, e) => { e.Handled = true; App.Vibrieren?.Invoke(loeschen ? 2 : 0); loesen(); };

            // Tunnel handlers that include handled events see the pointer before the card's own
            // handlers. Mouse input is ignored here, so a mouse uses the context request instead.
            // A second finger is ignored while one is being tracked.
            lagen.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            {
                if (e.Pointer.Type == PointerType.Mouse || finger is not null) return;
                // A press on the visible action is left alone so that its Click can run.
                if (aktion.IsVisible && new Rect(aktion.Bounds.Size).Contains(e.GetPosition(aktion))) return;
                // Eine offene Karte schließt sich bei der nächsten Berührung.
                if (ruhe != 0) { zuklappen(); e.PreventGestureRecognition(); e.Handled = true; return; }
                // Eine andere offene Karte wird geschlossen.
                if (_offeneWischzeile is { } offen && offen != schliessen)
                {
                    offen();
                    _offeneWischzeile = null;
                }
                // The drag starts from the current resting offset, and any running snap transition
                // is dropped.
                start = e.GetPosition(null);
                finger = e.Pointer.Id;
                gezogen = false;
                basis = ruhe;
                zug.Transitions = null;
            }, RoutingStrategies.Tunnel, true);
            lagen.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
            {
                // Ignores moves of other pointers, and moves after the gesture was abandoned.
                if (start is not { } punkt || finger != e.Pointer.Id) return;
                double dx = e.GetPosition(null).X - punkt.X;
                double dy = e.GetPosition(null).Y - punkt.Y;
                // A mostly vertical move of more than 8 before dragging has started abandons the
                // swipe, so the list can scroll.
                if (!gezogen && Math.Abs(dy) > 8 && Math.Abs(dy) >= Math.Abs(dx))
                {
                    start = null;
                    finger = null;
                    return;
                }
                // Das Ziehen setzt ein eindeutig waagrechtes Wischen voraus.
                if (!gezogen && (Math.Abs(dx) < 8 || Math.Abs(dx) <= Math.Abs(dy) * 1.5)) return;
                // Once dragging starts, gesture recognition is suppressed and the pointer is
                // captured, so the row keeps receiving moves outside its bounds.
                gezogen = true;
                e.PreventGestureRecognition();
                e.Handled = true;
                if (!Equals(e.Pointer.Captured, lagen)) e.Pointer.Capture(lagen);
                // The offset is clamped to the row width minus 16, but never below 96. For
                // example, a row 360 wide allows ±344.
                double grenze = Math.Max(96, lagen.Bounds.Width - 16);
                double x = Math.Clamp(basis + dx, -grenze, grenze);
                // A full swipe is a clearly horizontal swipe that reaches max(140, 55 % of the
                // width). In a row 360 wide, x = 200 with dy = 20 qualifies, since 200 ≥ 198 and
                // 200 > 30.
                bool ganz = VollDurchgezogen(x, dy, lagen.Bounds.Width);
                // Recolouring happens only when visibility, side or full state changes. Crossing
                // into the full state vibrates once.
                if (!aktion.IsVisible || loeschen != x > 0 || voll != ganz)
                {
                    if (ganz && !voll) App.Vibrieren?.Invoke(x > 0 ? 2 : 0);
                    loeschen = x > 0;
                    voll = ganz;
                    faerbe();
                }
                aktion.IsVisible = x != 0;
                versetze(x, false);
            }, RoutingStrategies.Tunnel, true);
            lagen.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
            {
                // On release the capture is dropped. If no drag happened, the touch is left to
                // normal tap handling.
                if (start is not { } punkt || finger != e.Pointer.Id) return;
                double dx = e.GetPosition(null).X - punkt.X;
                double dy = e.GetPosition(null).Y - punkt.Y;
                start = null;
                finger = null;
                if (Equals(e.Pointer.Captured, lagen)) e.Pointer.Capture(null);
                if (!gezogen) return;
                e.PreventGestureRecognition();
                e.Handled = true;
                // The unclamped offset decides. A full swipe performs the action at once.
                // Otherwise WischRuhelage snaps to ±96 when the offset is at least 44 from zero: x
                // = -50 rests open at -96 showing edit, while x = 30 closes.
                double x = basis + dx;
                if (VollDurchgezogen(x, dy, lagen.Bounds.Width))
                {
                    loesen();
                    return;
                }
                gezogen = false;
                ruhe = WischRuhelage(x);
                if (ruhe == 0)
                {
                    zuklappen();
                    return;
                }
                // Snapping clears any full look and sets the side to the resting direction.
                if (loeschen != ruhe > 0 || voll)
                {
                    loeschen = ruhe > 0;
                    voll = false;
                    faerbe();
                }
                aktion.IsVisible = true;
                versetze(ruhe, true);
                // This row becomes the open one, so the next touch elsewhere closes it.
                _offeneWischzeile = schliessen;
            }, RoutingStrategies.Tunnel, true);
            lagen.AddHandler(InputElement.PointerCaptureLostEvent, (_, e) =>
            {
                // Only a lost capture of this row during a tracked touch matters here. The card
                // then returns to its resting offset or closes.
                if (finger is null || !ReferenceEquals(e.Source, lagen)) return;
                start = null;
                finger = null;
                gezogen = false;
                if (ruhe == 0) zuklappen();
                else versetze(ruhe, true);
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            inhalt = lagen;
        }
        // ELVAVIK_BEARBEITENBILD öffnet das Menü oder den Dialog einmal kurz nach dem Einhängen.
        Action? spaeterAufruf = null;
        // _bearbeitenbildGezeigt is static, so only the first card that qualifies schedules the
        // delayed call. Both branches share spaeterAufruf through ??=.
        if (Environment.GetEnvironmentVariable("ELVAVIK_BEARBEITENBILD") == "menue" && !_bearbeitenbildGezeigt
            && Rechtsklick is { } probe)
        {
            _bearbeitenbildGezeigt = true;
            // Runs the delayed call 900 ms after each attach to the visual tree. The delegate is
            // built once and then reused.
            karte.AttachedToVisualTree += (_, _) => DispatcherTimer.RunOnce(
                spaeterAufruf ??= () => probe(g, karte, verbinden ?? (_ => { })), TimeSpan.FromMilliseconds(900));
        }
        if (Environment.GetEnvironmentVariable("ELVAVIK_BEARBEITENBILD") == "1" && !_bearbeitenbildGezeigt)
        {
            _bearbeitenbildGezeigt = true;
            karte.AttachedToVisualTree += (_, _) => DispatcherTimer.RunOnce(
                spaeterAufruf ??= () => Bearbeiten?.Invoke(g, karte), TimeSpan.FromMilliseconds(900));
        }
        // Returns either the card or the swipe wrapper, so callers must place the returned control
        // rather than the card.
        return inhalt;
    }

    /// <summary>Das Vorschaubild des Geräts, ersatzweise das Bild seiner Plattform.</summary>
    internal static Control Geraetevorschau(Geraetezeile g, double breite = 112, double hoehe = 70, Stretch streckung = Stretch.UniformToFill)
    {
        Control vorschau;
        // A live preview from Vorschau, keyed by HostId, fills a black frame with the requested
        // stretch. Without one, the platform image is shown uniformly on the panel colour. Offline
        // devices are dimmed to 55 %.
        if (Vorschau?.Invoke(g.HostId) is { } bild)
        {
            vorschau = new Border
            {
                Width = breite, Height = hoehe, CornerRadius = new CornerRadius(10), ClipToBounds = true,
                Background = Brushes.Black, BorderBrush = Skin.BorderSoft, BorderThickness = new Thickness(1),
                Child = new Image { Source = bild, Stretch = streckung, Opacity = g.Online ? 1 : 0.55 }
            };
        }
        else
        {
            vorschau = new Border
            {
                Width = breite, Height = hoehe, CornerRadius = new CornerRadius(10), ClipToBounds = true,
                Background = Skin.Panel, BorderBrush = Skin.BorderSoft, BorderThickness = new Thickness(1),
                Child = new Image { Source = Geraeteplattformbild.Fuer(g), Stretch = Stretch.Uniform, Opacity = g.Online ? 1 : 0.55 }
            };
        }
        vorschau.Name = "Geraetevorschau";
        // Not hit-testable, so taps land on the card.
        vorschau.IsHitTestVisible = false;
        return vorschau;
    }

    /// <summary>Die schlanke Karte mit großem Vorschaubild und Statuspunkt.</summary>
    private static Control SchlankeKarte(Geraetezeile g, Action<Geraetezeile>? verbinden)
    {
        var vorschau = Geraetevorschau(g, 112, 70, Stretch.UniformToFill);
        // A small status dot that overlaps the preview's lower right corner by 4 through negative
        // margins.
        var punkt = new Border
        {
            Width = 14, Height = 14, CornerRadius = new CornerRadius(7),
            Background = g.Online ? Skin.Success : Skin.Subtle,
            BorderBrush = Skin.Panel, BorderThickness = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -4, -4)
        };
        var bild = new Panel { Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center,
            Children = { vorschau, punkt } };
        DockPanel.SetDock(bild, Dock.Left);
        // Offline devices show their Zustand text with the first letter upper-cased, so "an seit
        // 11 h" becomes "An seit 11 h". An empty Zustand falls back to "Offline".
        string zustand = g.Online ? Sprache.T("Online")
            : g.Zustand.Length > 0 ? char.ToUpperInvariant(g.Zustand[0]) + g.Zustand[1..] : Sprache.T("Offline");
        var stapel = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        stapel.Children.Add(new TextBlock { Text = g.Name, Foreground = Skin.Ink, FontSize = 18.5,
            FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        stapel.Children.Add(new TextBlock { Text = zustand, Foreground = g.Online ? Skin.Success : Skin.Subtle,
            FontSize = 14.5, TextWrapping = TextWrapping.Wrap });
        // The last-connect line appears only when ZuletztVerbunden returns a value for this host.
        if (ZuletztVerbunden?.Invoke(g.HostId) is { } zuletzt)
        {
            // Benannt, damit Prüfskripte den Zeitstempel finden.
            var letzte = new TextBlock { Name = "ZuletztVerbunden", Text = Vorhin(zuletzt) + Sprache.T(" verbunden"), FontSize = 12,
                Foreground = Skin.Subtle, HorizontalAlignment = HorizontalAlignment.Right,
                TextAlignment = TextAlignment.Right, TextWrapping = TextWrapping.Wrap };
            stapel.Children.Add(letzte);
        }
        var pfeil = Symbol.Zeichne("M9,5.5 L15.5,12 L9,18.5", Skin.Subtle, 16, 1.7);
        pfeil.Margin = new Thickness(10, 0, 0, 0);
        pfeil.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(pfeil, Dock.Right);
        // Compact rows reduce the vertical padding from 16 to 8.
        var karte = new Aktionsflaeche
        {
            Background = Skin.Panel, BorderBrush = Skin.BorderSoft, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, App.KompakteZeilen ? 8 : 16),
            Child = Karteninhalt(bild, VerbindenKnopf(g, verbinden), pfeil, stapel)
        };
        // The screen-reader name joins the device name and the grouped Kennung.
        AutomationProperties.SetName(karte, g.Name + " · " + Gruppiert(g.Kennung));
        // Marking is wired only when there is a connect callback; without one the card has no
        // button to reveal.
        if (verbinden is not null) Markierbar(karte, pfeil);
        return BearbeitenAnhaengen(karte, g, verbinden);
    }

    /// <summary>Setzt einen Griff an die Karte, mit dem sie sich in der Liste verschieben lässt.</summary>
    private static Control MitGriff(Control karte, Geraetezeile g, StackPanel karten)
    {
        // Six dots in three rows and two columns form the grip symbol.
        var punkte = new Canvas { Width = 10, Height = 16, IsHitTestVisible = false };
        for (int reihe = 0; reihe < 3; reihe++)
            for (int spalte = 0; spalte < 2; spalte++)
            {
                var punkt = new Ellipse { Width = 3.2, Height = 3.2, Fill = Skin.Subtle };
                Canvas.SetLeft(punkt, spalte * 5.5);
                Canvas.SetTop(punkt, reihe * 5.8);
                punkte.Children.Add(punkt);
            }
        // Sits over the card's top right corner in the same grid cell.
        var griff = new Border
        {
            Name = "Verschiebegriff", Width = 40, Height = 36, Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(6), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 2, 0),
            Padding = new Thickness(15, 10), Cursor = new Cursor(StandardCursorType.SizeAll), Child = punkte
        };
        AutomationProperties.SetName(griff, Sprache.T("Verschieben") + ": " + g.Name);
        ToolTip.SetTip(griff, Sprache.T("Verschieben"));
        // Tag carries the HostId. loslassen reads the Tags of all rows to collect the new visible
        // order.
        var zeile = new Grid { Tag = g.HostId, Children = { karte, griff } };
        // Offsets the row while dragging, so it follows the pointer between swaps.
        var versatz = new TranslateTransform();
        zeile.RenderTransform = versatz;
        double? startY = null;
        bool bewegt = false;

        // Pressing the grip records the start position and captures the pointer. It also lifts the
        // row above its neighbours with slight transparency.
        griff.PointerPressed += (_, e) =>
        {
            startY = e.GetPosition(karten).Y;
            bewegt = false;
            e.Pointer.Capture(griff);
            e.Handled = true;
            zeile.ZIndex = 1;
            zeile.Opacity = 0.92;
        };
        griff.PointerMoved += (_, e) =>
        {
            if (startY is not { } anfang) return;
            var versatzY = e.GetPosition(karten).Y - anfang;
            int index = karten.Children.IndexOf(zeile);
            // Die Karte wechselt den Platz, sobald sie halb über die Nachbarkarte gezogen ist.
            if (versatzY > 0 && index < karten.Children.Count - 1
                && karten.Children[index + 1] is { } darunter
                && versatzY > darunter.Bounds.Height / 2)
            {
                // After a swap, the start shifts by the neighbour's height plus the spacing, so
                // the offset stays relative to the new slot. For example, with an 80-high
                // neighbour and spacing 10, a drag of 45 swaps, moves the start by 90 and leaves
                // an offset of -45.
                karten.Children.Move(index, index + 1);
                double hoehe = darunter.Bounds.Height + karten.Spacing;
                startY = anfang + hoehe;
                versatzY -= hoehe;
                bewegt = true;
            }
            else if (versatzY < 0 && index > 0
                && karten.Children[index - 1] is { } darueber
                && -versatzY > darueber.Bounds.Height / 2)
            {
                karten.Children.Move(index, index - 1);
                double hoehe = darueber.Bounds.Height + karten.Spacing;
                startY = anfang - hoehe;
                versatzY += hoehe;
                bewegt = true;
            }
            versatz.Y = versatzY;
            e.Handled = true;
        };
        // Ends the drag only once: the startY check stops release and capture loss from both
        // running it. The row snaps into its slot, and the order is saved only if the drag swapped
        // at least once.
        async void loslassen()
        {
            if (startY is null) return;
            startY = null;
            versatz.Y = 0;
            zeile.ZIndex = 0;
            zeile.Opacity = 1;
            if (!bewegt || ReihenfolgeSpeichern is not { } speichern) return;
            // Nur die sichtbaren Geräte in ihrer neuen Reihenfolge.
            var sichtbar = karten.Children.OfType<Control>()
                .Select(c => c.Tag as string).OfType<string>().Where(id => id.Length > 0).ToArray();
            // A failing save is swallowed, and the list stays as it is on screen.
            try { await speichern(sichtbar); }
            catch (Exception) { }
        }
        griff.PointerReleased += (_, e) =>
        {
            e.Pointer.Capture(null);
            e.Handled = true;
            loslassen();
        };
        griff.PointerCaptureLost += (_, _) => loslassen();
        return zeile;
    }

    /// <summary>Die ausführliche Gerätekarte.</summary>
    private static Control Karte(Geraetezeile g, Action<Geraetezeile>? verbinden)
    {
        // The slim card replaces this layout entirely when Schlank is set.
        if (Schlank) return SchlankeKarte(g, verbinden);
        // The header docks the Kennung and an optional star to the right. The name, added last,
        // fills the rest and is trimmed with an ellipsis.
        var kopf = new DockPanel();
        kopf.Children.Add(Rechts(new TextBlock { Text = Gruppiert(g.Kennung), Foreground = Skin.Muted, FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) }));
        if (g.Favorit)
        {
            var stern = Symbol.Zeichne("M12,3.5 L14.6,8.8 L20.4,9.6 L16.2,13.7 L17.2,19.5 L12,16.8 L6.8,19.5 L7.8,13.7 L3.6,9.6 L9.4,8.8 Z", Skin.Favorit, 13, 1.5);
            stern.Margin = new Thickness(6, 0, 0, 0);
            kopf.Children.Add(Rechts(stern));
        }
        kopf.Children.Add(new TextBlock { Text = g.Name, Foreground = Skin.Ink, FontSize = 16.5,
            FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        var text = new StackPanel { Spacing = 3, Children = { kopf } };
        // The Rechnername line appears only when one is set.
        if (g.Rechnername.Length > 0)
            text.Children.Add(new TextBlock { Text = g.Rechnername, Foreground = Skin.Subtle, FontSize = 13 });
        text.Children.Add(new TextBlock { Text = Sprache.T("{0} · {1} · Unbeaufsichtigt", g.Fassung, g.Zustand),
            Foreground = Skin.Muted, FontSize = 13.5, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
        // The quality line switches to the warning colour when QualitaetAuffaellig is set.
        text.Children.Add(new TextBlock { Text = g.Qualitaet, FontSize = 13.5, TextWrapping = TextWrapping.Wrap,
            Foreground = g.QualitaetAuffaellig ? Skin.Warning : Skin.Subtle });
        // A smaller preview with uniform stretch than the slim card's.
        var vorschau = Geraetevorschau(g, 64, 36, Stretch.Uniform);
        vorschau.VerticalAlignment = VerticalAlignment.Top;
        vorschau.Margin = new Thickness(0, 1, 14, 0);
        DockPanel.SetDock(vorschau, Dock.Left);
        var pfeil = Symbol.Zeichne("M9,5.5 L15.5,12 L9,18.5", Skin.Subtle, 16, 1.7);
        pfeil.Margin = new Thickness(10, 0, 0, 0);
        DockPanel.SetDock(pfeil, Dock.Right);
        // Compact rows reduce the vertical padding from 13 to 7.
        var karte = new Aktionsflaeche
        {
            Background = Skin.Panel, BorderBrush = Skin.BorderSoft, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, App.KompakteZeilen ? 7 : 13, 12, App.KompakteZeilen ? 7 : 13),
            Child = Karteninhalt(vorschau, VerbindenKnopf(g, verbinden), pfeil, text)
        };
        AutomationProperties.SetName(karte, g.Name + " · " + Gruppiert(g.Kennung));
        if (verbinden is not null) Markierbar(karte, pfeil);
        return BearbeitenAnhaengen(karte, g, verbinden);
    }

    /// <summary>Die untere Navigationsleiste, wahlweise mit überstehender Verbinden-Kugel.</summary>
    public static Control Leiste(int aktiv, Action<int> waehle, bool mitFreigabe = false, Action<Control>? kugel = null, bool bedienbar = true)
    {
        // Above GrosseLeisteAb the tile layout is used, which has no protruding ball.
        // UntereLeisteUeberstand reports 0 for that case.
        if (Barrierefreiheit.Textfaktor > GrosseLeisteAb)
            return GrosseLeiste(aktiv, waehle, mitFreigabe, kugel, bedienbar);
        // A disabled bar highlights no target.
        if (!bedienbar) aktiv = -1;
        // -1 steht für den Platz der Kugel.
        int[] ziele = kugel != null
            ? (mitFreigabe ? new[] { 0, 2, -1, 4, 3 } : new[] { 0, 2, -1, 3 })
            : (mitFreigabe ? new[] { 0, 1, 2, 4, 3 } : new[] { 0, 1, 2, 3 });
        // The devices and settings columns are 1.4 times as wide as the others. For example, with
        // the ball and without sharing, [0, 2, -1, 3] gives "1.4*,*,*,1.4*".
        string spalten = string.Join(",", ziele.Select(n => n is 0 or 3 ? "1.4*" : "*"));
        static string Text(int n) => n switch
        {
            0 => Sprache.T("Geräte"),
            1 => Sprache.T("Verbinden"),
            2 => Sprache.T("Verlauf"),
            4 => Sprache.T("Freigeben"),
            _ => Sprache.T("Einstellungen")
        };
        static string Zeichen(int n) => n switch
        {
            0 => "M2.5,5 H15 V13 H2.5 Z M6,17 H11.5 M8.7,13 V17 M17.5,8 H21.5 V18.5 H17.5 Z",
            1 => "M4,12 H18 M13,6.5 L18.5,12 L13,17.5",
            2 => "M12,3.5 A8.5,8.5 0 1 1 11.99,3.5 Z M12,7.5 V12 L15,14",
            4 => "M2.5,4.5 H14 V12.5 H2.5 Z M10,9.5 H21.5 V17.5 H10 Z M13.5,20.5 H18",
            _ => DesktopSymbole.Pfade["Zahnrad"]
        };
        var raster = new Grid { ColumnDefinitions = new ColumnDefinitions(spalten) };
        // Labels registered for shared scaling, each with the column it sits in.
        var gruppe = new List<(TextBlock Block, ScaleTransform Masz, int Spalte)>();
        GleicheBeschriftung(raster, gruppe);
        Border? kugelknopf = null;
        // Each target adds exactly one child to raster, so the current child count is the target's
        // column index.
        foreach (int nummer in ziele)
        {
            // In the bar, the ball slot holds only a label. The ball itself goes into the overlay
            // built afterwards.
            if (nummer == -1)
            {
                var platz = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Background = Brushes.Transparent };
                // The label counts as active when aktiv is 1, the Verbinden target.
                var beschriftung = new TextBlock
                {
                    Text = Sprache.T("Verbinden"), Foreground = aktiv == 1 ? Skin.Action : Skin.Subtle, FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontWeight = aktiv == 1 ? FontWeight.SemiBold : FontWeight.Normal
                };
                platz.Children.Add(Beschriftung(beschriftung, gruppe, raster.Children.Count));
                Grid.SetColumn(platz, raster.Children.Count);
                raster.Children.Add(platz);
                // The top margin is -KugelUeberstand, which also tells callers how far the
                // ball reaches above the bar.
                var anker = new Aktionsflaeche
                {
                    Width = 62, Height = 62, CornerRadius = new CornerRadius(31),
                    Background = bedienbar ? Skin.Action : Skin.Subtle, BorderBrush = Skin.Paper,
                    BorderThickness = new Thickness(5), HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -KugelUeberstand, 0, 0),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = Symbol.Zeichne("M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H16.5 V16.5 H14 Z M17.5,17.5 H20 V20 H17.5 Z M14,19.5 H15.5 M19.5,14 V15.5", Skin.OnAction, 26, 2)
                };
                kugelknopf = anker;
                // The ball calls kugel only when the bar is usable, passing the ball control.
                void oeffne()
                {
                    if (bedienbar) kugel!(anker);
                }
                anker.Ausfuehren = oeffne;
                AutomationProperties.SetName(anker, Sprache.T("Verbinden"));
                anker.IsEnabled = bedienbar;
                anker.Tapped += (_, _) => oeffne();
                // Tapping the label below the ball does the same.
                platz.Tapped += (_, _) => oeffne();
            }
            else
            {
                var farbe = nummer == aktiv ? Skin.Action : Skin.Subtle;
                var inhalt = new StackPanel
                {
                    Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, Background = Brushes.Transparent,
                    Children =
                    {
                        new Border
                        {
                            Width = 56, Height = 30, CornerRadius = new CornerRadius(15),
                            Background = nummer == aktiv ? Skin.Selected : Brushes.Transparent,
                            Child = Symbol.Zeichne(Zeichen(nummer), farbe, 22, 1.7)
                        },
                        Beschriftung(new TextBlock
                        {
                            Text = Text(nummer), Foreground = farbe, FontSize = 12, TextAlignment = TextAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            FontWeight = nummer == aktiv ? FontWeight.SemiBold : FontWeight.Normal
                        }, gruppe, raster.Children.Count)
                    }
                };
                var navigation = new Aktionsflaeche
                {
                    Child = inhalt, MinHeight = 52, IsEnabled = bedienbar,
                    Ausfuehren = () => waehle(nummer), Background = Brushes.Transparent
                };
                AutomationProperties.SetName(navigation, Text(nummer));
                navigation.Tapped += (_, _) => navigation.Ausloesen();
                Grid.SetColumn(navigation, raster.Children.Count);
                raster.Children.Add(navigation);
            }
        }
        var leiste = new Border
        {
            Background = Skin.Leiste, BorderBrush = Skin.BorderSoft, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(8, 10, 8, 8), Child = raster
        };
        leiste.IsEnabled = bedienbar;
        leiste.Opacity = bedienbar ? 1 : 0.45;
        // Without a ball, the plain bar is returned.
        if (kugelknopf is null) return leiste;
        // Die Kugel liegt in einer eigenen Ebene, damit sie über den oberen Rand ragen kann.
        var oben = new Grid { ColumnDefinitions = new ColumnDefinitions(spalten), Margin = new Thickness(8, 0), ClipToBounds = false };
        foreach (int nummer in ziele)
        {
            Control platz = nummer == -1 ? kugelknopf : new Panel { IsHitTestVisible = false };
            Grid.SetColumn(platz, oben.Children.Count);
            oben.Children.Add(platz);
        }
        oben.Opacity = bedienbar ? 1 : 0.45;
        // The overlay is added after the bar so it draws on top. Neither layer clips, which lets
        // the ball rise KugelUeberstand above the bar.
        return new Panel { ClipToBounds = false, IsEnabled = bedienbar, Children = { leiste, oben } };
    }

    /// <summary>Eine einzeilige Beschriftung, die bei Platzmangel verkleinert wird.</summary>
    private static Control Beschriftung(TextBlock text, List<(TextBlock Block, ScaleTransform Masz, int Spalte)>? gruppe = null, int spalte = 0)
    {
        // Labels never wrap; they shrink instead.
        text.TextWrapping = TextWrapping.NoWrap;
        Control inhalt = text;
        // With a group, the label also gets a shared ScaleTransform, so GleicheBeschriftung can
        // scale all labels of the bar alike.
        if (gruppe != null)
        {
            var masz = new ScaleTransform(1, 1);
            gruppe.Add((text, masz, spalte));
            inhalt = new LayoutTransformControl { LayoutTransform = masz, Child = text };
        }
        // The Viewbox only shrinks, never enlarges, so a single label that is too long fits its
        // cell even before the shared scale applies.
        return new Viewbox
        {
            Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(BeschriftungRand, 0),
            Child = inhalt
        };
    }

    /// <summary>Der kleinste Maßstab, bei dem jede Beschriftung in ihre Spalte passt – höchstens 1.</summary>
    internal static double GemeinsamerMassstab(IEnumerable<(double Breite, double Platz)> beschriftungen)
    {
        // Pairs with a zero width or zero space are skipped. For example, (60, 45) and (40, 50)
        // give min(1, 0.75, 1.25) = 0.75.
        double massstab = 1;
        foreach (var (breite, platz) in beschriftungen)
            if (breite > 0 && platz > 0)
                massstab = Math.Min(massstab, platz / breite);
        return massstab;
    }

    /// <summary>Skaliert alle Beschriftungen einer Gruppe gleich, sobald sich das Layout ändert.</summary>
    private static void GleicheBeschriftung(Grid raster, List<(TextBlock Block, ScaleTransform Masz, int Spalte)> gruppe)
    {
        // Runs after every layout pass, and writes a new scale only when it differs by more than
        // 0.001, so an unchanged result triggers no further layout.
        raster.LayoutUpdated += (_, _) =>
        {
            if (raster.Bounds.Width <= 0) return;
            double massstab = GemeinsamerMassstab(
                gruppe.Select(g =>
                {
                    // Natural width of the text in its font, measured without the current scale.
                    double satzbreite = new TextLayout(g.Block.Text ?? "",
                        new Typeface(g.Block.FontFamily, g.Block.FontStyle, g.Block.FontWeight),
                        g.Block.FontSize, null).WidthIncludingTrailingWhitespace;
                    // The available space is the column's actual width minus both label margins.
                    // An unknown column gives -10 and is skipped.
                    double spalte = g.Spalte < raster.ColumnDefinitions.Count ? raster.ColumnDefinitions[g.Spalte].ActualWidth : 0;
                    return (satzbreite, spalte - 10);
                }));
            foreach (var (_, masz, _) in gruppe)
                if (Math.Abs(masz.ScaleX - massstab) > 0.001) { masz.ScaleX = massstab; masz.ScaleY = massstab; }
        };
    }

    /// <summary>Die Leiste für große Schrift: Kacheln in mehreren Reihen.</summary>
    private static Control GrosseLeiste(int aktiv, Action<int> waehle, bool mitFreigabe, Action<Control>? kugel, bool bedienbar)
    {
        // The same targets as Leiste, with Verbinden always present as a tile.
        int[] reihenfolge = mitFreigabe ? [0, 2, 1, 4, 3] : [0, 2, 1, 3];
        var raster = new UniformGrid { Columns = 3 };
        // Three tiles per row, or all tiles in one row once the bar is at least 700 wide.
        raster.SizeChanged += (_, _) =>
        {
            int n = raster.Bounds.Width >= 700 ? reihenfolge.Length : 3;
            if (raster.Columns != n) raster.Columns = n;
        };
        foreach (int nummer in reihenfolge)
        {
            string text = nummer switch
            {
                0 => Sprache.T("Geräte"),
                1 => Sprache.T("Verbinden"),
                2 => Sprache.T("Verlauf"),
                4 => Sprache.T("Freigeben"),
                _ => Sprache.T("Einstellungen")
            };
            // The Verbinden tile uses the ball's symbol when a ball callback exists.
            string zeichen = nummer switch
            {
                0 => "M2.5,5 H15 V13 H2.5 Z M6,17 H11.5 M8.7,13 V17 M17.5,8 H21.5 V18.5 H17.5 Z",
                1 => kugel == null
                    ? "M4,12 H18 M13,6.5 L18.5,12 L13,17.5"
                    : "M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H16.5 V16.5 H14 Z M17.5,17.5 H20 V20 H17.5 Z M14,19.5 H15.5 M19.5,14 V15.5",
                2 => "M12,3.5 A8.5,8.5 0 1 1 11.99,3.5 Z M12,7.5 V12 L15,14",
                4 => "M2.5,4.5 H14 V12.5 H2.5 Z M10,9.5 H21.5 V17.5 H10 Z M13.5,20.5 H18",
                _ => DesktopSymbole.Pfade["Zahnrad"]
            };
            var farbe = aktiv == nummer ? Skin.Action : Skin.Subtle;
            var knopf = new Aktionsflaeche
            {
                MinHeight = 74, Padding = new Thickness(2, 5), IsEnabled = bedienbar,
                Background = aktiv == nummer ? Skin.Selected : Brushes.Transparent,
                CornerRadius = new CornerRadius(10),
                Child = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        Symbol.Zeichne(zeichen, farbe, 24, 1.7),
                        new TextBlock { Text = text, FontSize = 12, Foreground = farbe,
                            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center }
                    }
                }
            };
            knopf.Ausfuehren = () =>
            {
                // With a ball callback, the Verbinden tile calls it with the tile instead of
                // navigating.
                if (nummer == 1 && kugel != null)
                {
                    kugel(knopf);
                    return;
                }
                waehle(nummer);
            };
            knopf.Tapped += (_, _) => knopf.Ausloesen();
            AutomationProperties.SetName(knopf, text);
            raster.Children.Add(knopf);
        }
        var leiste = new Border
        {
            Background = Skin.Leiste, Padding = new Thickness(4), Child = raster,
            BorderBrush = Skin.BorderSoft, BorderThickness = new Thickness(0, 1, 0, 0)
        };
        leiste.IsEnabled = bedienbar;
        leiste.Opacity = bedienbar ? 1 : 0.45;
        return leiste;
    }

    /// <summary>Drei waagrechte Punkte.</summary>
    private static Control Punkte(IBrush farbe)
        => new Path
        {
            Data = Geometry.Parse("M3.5,12 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 Z M10.2,12 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 Z M16.9,12 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 Z"),
            Fill = farbe, Width = 20, Height = 20, Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };

    /// <summary>Dockt das Element rechts an.</summary>
    public static Control Rechts(Control c)
    {
        // Returns the same control, so it can be docked inline while being added.
        DockPanel.SetDock(c, Dock.Right);
        return c;
    }

    /// <summary>Beispielgeräte für Vorschau und Bildschirmfotos.</summary>
    public static IReadOnlyList<Geraetezeile> Beispiel { get; } =
    [
        new Geraetezeile("Erika Muster (Musterstadt, 1)", "DESKTOP-BSP0001", "100000001", "1.2.190", "an seit 20 Tagen", true, true, "Langsam · Verlust bis 6,2 %", true, true, "", "", "", int.MaxValue),
        new Geraetezeile("XYWKS11", "", "100000002", "1.2.198", "an seit 11 h", true, false, Sprache.T("Noch keine Messung"), false, true, "", "", "", int.MaxValue),
        new Geraetezeile("Mac Mini Büro", "DESKTOP-BSP0002", "100000003", "1.2.194", "an seit 19 Tagen", true, false, "Langsam · Nur 2,9 Bilder/s", true, true, "", "", "", int.MaxValue),
        new Geraetezeile("DEV-TEST-WIN", "", "100000004", "1.2.194", "an seit 7 Tagen", true, false, Sprache.T("Noch keine Messung"), false, false, "", "", "", int.MaxValue),
        new Geraetezeile("XYSRV01 (Zweigstelle)", "XYSRV01", "100000005", "1.2.194", "an seit 34 Tagen", true, false, Sprache.T("Noch keine Messung"), false, false, "", "", "", int.MaxValue),
        new Geraetezeile("Laptop (LTE)", "MUSTER-LAPTOP", "100000006", "1.2.194", "an seit 22 h", true, true, "Langsam · Verlust bis 2,5 %, nur 4 Bilder/s", true, false, "", "", "", int.MaxValue),
        new Geraetezeile("Surface (Zweigstelle)", "DESKTOP-BSP0003", "100000007", "1.2.190", Sprache.T("noch nie gemeldet"), false, true, "Langsam · Nur 3,1 Bilder/s", true, false, "", "", "", int.MaxValue),
        new Geraetezeile("Surface Pro 4", "DESKTOP-BSP0004", "100000008", "1.2.194", "an seit 22 Tagen", true, true, Sprache.T("Noch keine Messung"), false, false, "", "", "", int.MaxValue)
    ];
}
