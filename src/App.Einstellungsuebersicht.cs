/*
 * Builds the settings overview and the controls that leave it. Mehrseite chooses among three
 * views: the desktop settings view, one settings subpage when _einstellungenReiter is between 0
 * and 9, or the overview. Uebersichtsseite gets its sizes from Uebersichtsmass.Waehle. It then
 * stacks a header, an account card and one Listengruppe list per group, either one under another
 * or side by side in star columns. Each row passes its Nummer to Grundseiten when clicked. The
 * sign-out button runs MeldeLokalAbAsync, which clears the session and shows page 0. The back
 * button sets the tab to -1 and shows page 3.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Avalonia;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>
    /// The checks run in order: desktop wins first, then a valid tab number, and any other value
    /// (such as -1) falls through to the overview. Areas up to 760 wide use the full width. Wider
    /// areas get a centered 680 column. The overview is measured with width 680 so its sizes match
    /// that column: an area of 1024x700 is passed on as 680x700.
    /// </summary>
    private Control Mehrseite()
    {
        if (Desktop) return DesktopEinstellungen();
        if (_einstellungenReiter is >= 0 and <= 9)
            return EinstellungenUnterseite(_einstellungenReiter);
        return new Anpassflaeche(_seite.Padding, flaeche =>
        {
            if (flaeche.Width <= 760) return Uebersichtsseite(flaeche);
            var spalte = new Border { Width = 680, HorizontalAlignment = HorizontalAlignment.Center };
            spalte.Child = Uebersichtsseite(flaeche.WithWidth(680));
            return spalte;
        });
    }

    /// <summary>
    /// Die Einstellungsseite: Gruppen von Zeilen mit farbigen Kacheln,
    /// je Gruppe eine gemeinsame Liste. Angemeldet kommt eine letzte
    /// Gruppe mit dem Abmelden hinzu.
    /// </summary>
    private Control Uebersichtsseite(Size flaeche)
    {
        var gruppen = Einstellungsgruppen();
        // Off the desktop only, the user counts as signed in when a catalog exists or
        // EinstellungenVoll is set.
        var angemeldet = !Desktop && (_katalog is not null || EinstellungenVoll);
        // Appends a one-row group whose Nummer is -1. Listengruppe treats a negative number as the
        // sign-out row and draws it with red text and no arrow.
        if (angemeldet) gruppen = [.. gruppen, new[]
        {
            new Einstellungspunkt(-1, Sprache.T("Abmelden"), ZeichenAbmelden, "#EF4444"),
        }];
        // Waehle receives the final group list, sign-out group included, so the column shares and
        // sizes already account for it.
        var m = Uebersichtsmass.Waehle(flaeche, gruppen, false);

        var spalte = new StackPanel { Spacing = m.Abstand };
        var version = new TextBlock
        {
            Text = Fassungsnummer(), Foreground = Skin.Subtle, FontSize = 13,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 2, 4),
        };
        DockPanel.SetDock(version, Dock.Right);
        var titel = Einstellungskopf(Sprache.T("Einstellungen"), zurueck: false, schrift: m.TitelSchrift);
        var kopf = new DockPanel { Children = { version, titel } };
        // A separate sign-out button is created only for the side-by-side layout, where it sits in
        // the header. The stacked layout relies on the sign-out row.
        var abmelden = angemeldet && m.Nebeneinander ? Abmeldeknopf() : null;
        if (abmelden is not null)
        {
            // If m.Abmelden is below 44, MinHeight wins in layout, so the button is never shorter
            // than 44. The margin is set to zero to drop the 8 top margin from Abmeldeknopf, which
            // keeps the button level with the header.
            abmelden.MinHeight = 44;
            abmelden.Height = m.Abmelden;
            abmelden.FontSize = m.AbmeldenSchrift;
            abmelden.Margin = new Thickness(0);
            abmelden.VerticalContentAlignment = VerticalAlignment.Center;
        }
        if (m.Nebeneinander)
        {
            // Der Abmeldeknopf steht rechts im Kopf.
            DockPanel.SetDock(version, Dock.Bottom);
            version.HorizontalAlignment = HorizontalAlignment.Left;
            // The header block sits in the first Auto column and the button in the last. The star
            // column between them takes up the remaining width.
            var kopfzeile = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = m.Abstand };
            kopf.VerticalAlignment = VerticalAlignment.Center;
            kopf.Margin = new Thickness(0, 0, 8, 0);
            kopfzeile.Children.Add(kopf);
            if (abmelden is not null)
            {
                Grid.SetColumn(abmelden, 2);
                kopfzeile.Children.Add(abmelden);
            }
            spalte.Children.Add(kopfzeile);
        }
        else spalte.Children.Add(kopf);
        // The account card opens tab 0 (sign-in method, e-mail confirmation), which has no row.
        var konto = new Wischknopf { Content = Kontokarte(m.Konto, m.KontoRand, m.NameSchrift, m.ArtSchrift), Background = Brushes.Transparent,
            Padding = new(0), BorderThickness = new(0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(konto, Sprache.T("Konto"));
        konto.Click += (_, _) => Grundseiten(0);
        spalte.Children.Add(konto);
        if (!m.Nebeneinander)
            foreach (var gruppe in gruppen)
                spalte.Children.Add(Listengruppe(gruppe, Grundseiten, null, zeilenhoehe: m.Zeile, symbol: m.Symbol, schrift: m.Schrift));
        else
        {
            // Adds one star column per group, weighted by m.Anteile, so Anteile needs at least one
            // entry per group. With shares [2, 1], the first group gets two thirds of the width
            // left after spacing.
            var reihe = new Grid { ColumnSpacing = m.Abstand };
            for (var i = 0; i < gruppen.Length; i++)
                reihe.ColumnDefinitions.Add(new ColumnDefinition(m.Anteile[i], GridUnitType.Star));
            for (var i = 0; i < gruppen.Length; i++)
            {
                var liste = Listengruppe(gruppen[i], Grundseiten, null, zeilenhoehe: m.Zeile, symbol: m.Symbol, schrift: m.Schrift);
                Grid.SetColumn(liste, i);
                reihe.Children.Add(liste);
            }
            spalte.Children.Add(reihe);
        }
        if (abmelden is not null && !m.Nebeneinander) spalte.Children.Add(abmelden);
        return spalte;
    }

    /// <summary>
    /// Measures the text with the list font at the current culture. Trailing spaces count toward
    /// the width.
    /// </summary>
    private static double Textbreite(string text, double groesse)
    {
        var tf = new FormattedText(
            text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, Listenschriftart, groesse, null);
        return tf.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// Die Kontokarte: Buchstabe in einem kreisrunden Bild, Name des
    /// Kontos und die Anmeldeart. Nicht angemeldet zeigt die Karte ein
    /// Fragezeichen und den Hinweis, dass niemand angemeldet ist.
    /// Bildgröße, Außenabstand und Schriften sind einstellbar.
    /// </summary>
    private Control Kontokarte(
        double bildgroesse = 54, double rand = 16, double nameSchrift = 17, double artSchrift = 13)
    {
        // Takes the first character of the trimmed account name, upper-cased invariantly. An empty
        // or whitespace-only name gives "?".
        var buchstabe = _konto.Trim() is { Length: > 0 } k
            ? char.ToUpperInvariant(k[0]).ToString() : "?";
        // Any unlisted value, including null, shows the plain "Konto" label.
        var art = Anmeldeart switch
        {
            "google" => Sprache.T("Angemeldet mit Google"),
            "microsoft" => Sprache.T("Angemeldet mit Microsoft"),
            "kennwort" => Sprache.T("Angemeldet mit E-Mail und Kennwort"),
            _ => Sprache.T("Konto"),
        };

        // The corner radius of half the size makes the tile a circle. The gap and the letter scale
        // with it: at size 54 the right margin is round(14.04) = 14 and the font is round(23.76) =
        // 24.
        var kreis = new Border
        {
            Width = bildgroesse, Height = bildgroesse, CornerRadius = new(bildgroesse / 2),
            Background = Skin.Action, Margin = new(0, 0, Math.Round(bildgroesse * 0.26), 0),
            Child = new TextBlock
            {
                Text = buchstabe, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = Math.Round(bildgroesse * 0.44), FontWeight = FontWeight.SemiBold,
                Foreground = Skin.OnAction,
            },
        };
        DockPanel.SetDock(kreis, Dock.Left);

        var text = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, Spacing = 2,
            Children =
            {
                new TextBlock
                {
                    Text = _konto.Length > 0 ? _konto : Sprache.T("nicht angemeldet"),
                    Foreground = Skin.Ink, FontSize = nameSchrift, FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
                new TextBlock
                {
                    Text = art, Foreground = Skin.Subtle, FontSize = artSchrift,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            },
        };

        var leiste = new DockPanel { Children = { kreis, text } };
        var karte = Einstellungskarte(leiste);
        // The vertical padding equals rand, but the horizontal padding never drops below 12: rand
        // 8 gives (12, 8).
        karte.Padding = new(Math.Max(rand, 12), rand);
        return karte;
    }

    /// <summary>
    /// Eine Gruppe der Liste: die Zeilen untereinander, gerundete Ecken
    /// um die gesamte Fläche. Die Trennlinien beginnen an der Schrift
    /// und laufen bis zum Rand.
    /// </summary>
    private static Control Listengruppe(
        Einstellungspunkt[] punkte, Action<int> oeffne, int? markiert,
        double? zeilenhoehe = null, double symbol = 30, double schrift = 18)
    {
        var gruppe = new StackPanel();
        // The divider indent is the row padding (16) plus the tile width plus the tile margin
        // (14), so dividers start where the text starts. With a 30 tile the indent is 60.
        var einzug = 16 + symbol + 14;
        // Rounds the group corners to 42% of the row height, clamped to 16..26; rows without a
        // fixed height use 56. Examples: 56 gives 23.52, rounded to 24; 40 gives 17; 70 is capped
        // at 26.
        var halbmesser = Math.Round(
            Math.Clamp((zeilenhoehe ?? 56) * 0.42, 16, 26));
        for (var i = 0; i < punkte.Length; i++)
        {
            var punkt = punkte[i];
            // Dividers go only between rows, never above the first row.
            if (i > 0)
                gruppe.Children.Add(new Border
                {
                    Height = 1, Background = Skin.BorderSoft,
                    Margin = new(einzug, 0, 0, 0),
                });
            // The tile corner is 23% of its size and the glyph 60% of it. A 30 tile gets corner 7,
            // glyph 18 and stroke max(1.6, 1.875) = 1.875. Farbe must be a string Color.Parse
            // accepts, such as "#EF4444".
            var kachel = new Border
            {
                Width = symbol, Height = symbol,
                CornerRadius = new(Math.Round(symbol * 0.23)),
                Background = new SolidColorBrush(Color.Parse(punkt.Farbe)),
                Margin = new(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = Kachelzeichen(punkt.Zeichen, Math.Round(symbol * 0.6),
                    Math.Max(1.6, symbol / 16)),
            };
            DockPanel.SetDock(kachel, Dock.Left);
            // A negative number marks the sign-out row: its text uses the danger color and its
            // arrow is hidden.
            var abmelden = punkt.Nummer < 0;
            var farbe = abmelden ? Skin.Danger : Skin.Ink;
            // The arrow size follows the font: 62% of 18 is 11.16, rounded to 11.
            var pfeil = Symbol.Zeichne(
                "M9.5,5.5 L15.5,12 L9.5,18.5", Skin.Subtle, Math.Round(schrift * 0.62), 2);
            pfeil.IsVisible = !abmelden;
            pfeil.Margin = new(8, 0, 0, 0);
            DockPanel.SetDock(pfeil, Dock.Right);
            // Up to Textfaktorgrenze the title is trimmed with an ellipsis. Above it, the Viewbox only
            // shrinks the title to fit and never enlarges it.
            var text = Barrierefreiheit.Textfaktor <= Textfaktorgrenze
                ? (Control)new TextBlock
                {
                    Text = punkt.Titel, FontSize = schrift, Foreground = farbe,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }
                : new Viewbox
                {
                    Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new TextBlock
                    {
                        Text = punkt.Titel, FontSize = schrift, Foreground = farbe,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.NoWrap,
                    },
                };
            var panel = new DockPanel();
            panel.Children.Add(kachel);
            panel.Children.Add(pfeil);
            panel.Children.Add(text);
            // Only the row whose Nummer equals markiert gets the selected background. A null
            // markiert highlights no row.
            var zeile = new Wischknopf
            {
                Background = markiert is { } m && m == punkt.Nummer
                    ? Skin.Selected : Brushes.Transparent,
                BorderThickness = new(0),
                Padding = new(16, KompakteZeilen ? 8 : 14, 16,
                     KompakteZeilen ? 8 : 14),
                CornerRadius = new(0),
                MinHeight = KompakteZeilen ? 52 : 64,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = panel,
            };
            // A fixed row height applies only up to Textfaktorgrenze. Above it the row keeps its minimum
            // height and padding so larger text can grow it. Compact rows are capped at 52.
            if (zeilenhoehe is { } hoehe)
            {
                // Vertical padding is removed and the content centered so the full fixed height
                // goes to the row. With compact rows, a height of 60 becomes 52.
                if (Barrierefreiheit.Textfaktor <= Textfaktorgrenze)
                {
                    zeile.MinHeight = 0;
                    zeile.Height = KompakteZeilen ? Math.Min(hoehe, 52) : hoehe;
                    zeile.Padding = new(16, 0, 16, 0);
                    zeile.VerticalContentAlignment = VerticalAlignment.Center;
                }
            }
            AutomationProperties.SetName(zeile, punkt.Titel);
            // Copies the number into a local so each click handler opens its own row.
            var nummer = punkt.Nummer;
            zeile.Click += (_, _) => oeffne(nummer);
            gruppe.Children.Add(zeile);
        }
        // ClipToBounds cuts the square row backgrounds, including the highlight, at the rounded
        // frame corners.
        var rahmen = new Border
        {
            Background = Skin.Panel,
            BorderThickness = new(0),
            CornerRadius = new(halbmesser),
            ClipToBounds = true, Child = gruppe,
        };
        return rahmen;
    }

    /// <summary>
    /// Ein weißes Zeichen aus Pfaddaten, auf die gewünschte Größe gebracht.
    /// </summary>
    private static Control Kachelzeichen(string daten, double groesse, double strich)
    {
        var geometrie = Geometry.Parse(daten);
        var gebiet = geometrie.Bounds;
        // Scales the path so its larger side becomes groesse. The 0.001 floor avoids dividing by
        // zero for empty or flat geometry. Bounds of 20x10 at size 18 give factor 0.9, so the path
        // is 18x9; neither side goes below 2.
        var faktor = groesse / Math.Max(0.001, Math.Max(gebiet.Width, gebiet.Height));
        return new global::Avalonia.Controls.Shapes.Path
        {
            Data = geometrie, Stroke = Brushes.White, StrokeThickness = strich,
            StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = Math.Max(2, gebiet.Width * faktor),
            Height = Math.Max(2, gebiet.Height * faktor),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    private Button Abmeldeknopf()
    {
        var zeile = new Button
        {
            Content = Sprache.T("Abmelden"), HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MinHeight = 56, FontSize = 17, FontWeight = FontWeight.SemiBold,
            CornerRadius = new(22), Background = Skin.Panel,
            Foreground = new SolidColorBrush(Color.Parse("#EF4444")),
            BorderThickness = new(0), Margin = new(0, 8, 0, 0),
        };
        // The handler awaits the full sign-out sequence.
        zeile.Click += async (_, _) => await MeldeLokalAbAsync();
        return zeile;
    }

    /// <summary>
    /// Meldet im Gerät ab: trennt die Verbindung, löscht den gespeicherten
    /// Ausweis, setzt den Sitzungszustand zurück und zeigt die Anmeldung.
    /// </summary>
    private async Task MeldeLokalAbAsync()
    {
        // Disconnects first, then writes null to the credential store and resets the session
        // fields. In preview mode the sign-in method is kept.
        await TrenneAsync();
        Ausweisablage?.Schreibe(null);
        if (!Vorschau) Anmeldeart = null;

        // Disposes the catalog before dropping the reference so it is not left alive after
        // sign-out.
        _katalog?.Dispose();
        _katalog = null;
        _geraete = null;
        _konto = "";
        _wartenderLink = null;
        _familienLinkWartet = false;
        // Resetting to -1 makes the next Mehrseite call build the overview instead of a subpage.
        _einstellungenReiter = -1;
        // On the desktop, this closes the settings window, clears the filter, search and
        // selection, and puts the main view back into the frame.
        if (Desktop)
        {
            _desktopEinstellungsfenster?.Close();
            _desktopFilter = "alle";
            _desktopSuche = "";
            _desktopAuswahl = null;
            _rahmen.Child = _hauptansicht;
        }
        Zeige(0);
    }

    /// <summary>
    /// Searches every group for the number. A number with no row, such as tab 0 for the account
    /// card, gets the "konto" text instead.
    /// </summary>
    private string Einstellungstitel(int nummer) =>
        Einstellungsgruppen().SelectMany(g => g)
            .FirstOrDefault(p => p.Nummer == nummer)?.Titel ?? F("konto");

    /// <summary>
    /// Der Rücksprung an der einzelnen Seite: ein schlichtes Pfeilzeichen
    /// und die Überschrift der Einstellungen.
    /// </summary>
    internal Button ZurueckZuEinstellungen()
    {
        var zeile = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 4,
                Children =
                {
                    new TextBlock { Text = "‹", FontSize = 30, FontWeight = FontWeight.SemiBold, Foreground = Skin.Action, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -4, 0, 0) },
                    new TextBlock { Text = Sprache.T("Einstellungen"), FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Skin.Action, VerticalAlignment = VerticalAlignment.Center },
                },
            },
            Background = Brushes.Transparent, BorderThickness = new(0),
            Padding = new(4, 6, 12, 6), MinHeight = 48,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(zeile, Sprache.T("Einstellungen"));
        // The tab is reset before Zeige(3) so that Mehrseite falls through to the overview.
        zeile.Click += (_, _) => { _einstellungenReiter = -1; Zeige(3); };
        return zeile;
    }
}
