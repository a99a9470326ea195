/*
 * Builds the connect page and the group editing UI for a partial App class. The connect page
 * offers an optional QR scan button that feeds NimmLinkAn, plus a manual ID field wired through
 * VerbindenMitKennung. GruppenAnschliessen hands GruppeMenueOeffnen and a new-group action to
 * Uebersicht, which then calls back into them. Every group action branches on Desktop: desktop
 * shows a flyout menu and an editing window, while other layouts open Gruppenfenster or swap the
 * page content. After a successful save, handlers close the editing window through
 * _bearbeitungsfensterZu and redraw with Zeige(0).
 */
namespace ElvaVik.Probe.Avalonia;

using global::Avalonia;
using global::Avalonia.Automation;
using global::Avalonia.Controls;
using global::Avalonia.Controls.ApplicationLifetimes;
using global::Avalonia.Input;
using global::Avalonia.Interactivity;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using global::Avalonia.Themes.Fluent;
using System.Text.Json.Nodes;

public sealed partial class App : Application
{
    /// <summary>
    /// The scan button, the shared hint and the separator are added only when QrScanner is set. The
    /// manual ID card is always added. _scannerErsatzweg switches the scan button to a smaller,
    /// horizontal layout.
    /// </summary>
    private Control Verbindenseite() {
        var seite = new StackPanel{ Spacing = 16 };
        seite.Children.Add(Titel(Sprache.T("Verbinden")));
        // The hint starts visible only in fallback mode. Later it also shows camera errors and
        // rejected codes, so the scan handler hides it before each attempt.
        var hinweis = new TextBlock { Foreground = Skin.Warning, FontSize = 13.5, TextWrapping = TextWrapping.Wrap,
            IsVisible = _scannerErsatzweg,
            Text = _scannerErsatzweg ? Sprache.T("QR-Scanner nicht verfügbar. Gib Kennung und Kopplungscode vom Gerät ein. Dafür brauchst du keine Google-Dienste.") : "" };
        // The delegate is read into a local once, so the click handler uses the scanner that
        // existed when the page was built.
        var scanner = QrScanner;
        TextBox kennung;
        if (scanner != null) {
            var knopf = new Button{ HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = Skin.Action, CornerRadius = new CornerRadius(18), Padding = new Thickness(16, _scannerErsatzweg ? 12 : 22), BorderThickness = new Thickness(0) };
            var inhalt = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Orientation = _scannerErsatzweg ? Orientation.Horizontal : Orientation.Vertical };
            inhalt.Children.Add(Symbol.Zeichne("M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H16.5 V16.5 H14 Z M17.5,17.5 H20 V20 H17.5 Z M14,19.5 H15.5 M19.5,14 V15.5", Skin.OnAction, _scannerErsatzweg ? 24 : 54, 2.2));
            inhalt.Children.Add(new TextBlock { Text = Sprache.T("QR-Code scannen"), FontSize = _scannerErsatzweg ? 16 : 20, FontWeight = FontWeight.SemiBold, Foreground = Skin.OnAction,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            inhalt.Children.Add(new TextBlock { IsVisible = !_scannerErsatzweg, Text = Sprache.T("Den Code zeigt der Rechner unter „Kennung anzeigen“."), FontSize = 13, Foreground = Skin.OnAction, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center });
            knopf.Content = inhalt;
            // Three outcomes end the handler early. ScannerNichtVerfuegbarException switches to
            // the fallback path via ZeigeScannerErsatzweg. Any other exception shows its message
            // in the hint.
            knopf.Click += async (_, _) => {
                hinweis.IsVisible = false;
                string? text;
                try { text = await scanner(); }
                catch (ScannerNichtVerfuegbarException) { ZeigeScannerErsatzweg(); return; }
                catch (Exception ex) { hinweis.Text = Sprache.T("Kamera nicht verfügbar: ") + ex.Message; hinweis.IsVisible = true; return; }
                // A null result ends the handler silently, without a hint. Only a non-null text
                // that NimmLinkAn rejects produces the "not an elvavik code" message.
                if (text == null) return;
                if (!NimmLinkAn(text)) {
                    hinweis.Text = Sprache.T("Das ist kein elvavik-Code. Den richtigen zeigt der Rechner unter „Kennung anzeigen“.");
                    hinweis.IsVisible = true;
                }
            };
            seite.Children.Add(knopf);
            seite.Children.Add(hinweis);
            // The three columns are line, label, line; the star columns split the leftover width
            // so the label stays centred.
            var trenner = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*"), Margin = new Thickness(0, 2) };
            // Spalte is not called here, so this line stays in the default column 0.
            trenner.Children.Add(new Border { Height = 1, Background = Skin.BorderSoft, VerticalAlignment = VerticalAlignment.Center });
            trenner.Children.Add(Spalte(new TextBlock { Text = Sprache.T("oder").ToUpper(System.Globalization.CultureInfo.CurrentUICulture), Foreground = Skin.Muted, FontSize = 16, FontWeight = FontWeight.SemiBold, LetterSpacing = 1.5,
                Margin = new Thickness(14, 0) }, 1));
            trenner.Children.Add(Spalte(new Border { Height = 1, Background = Skin.BorderSoft, VerticalAlignment = VerticalAlignment.Center }, 2));
            seite.Children.Add(trenner);
        }
        // The ID field is created after the scanner block, so it is placed below the scan button
        // and separator when those exist.
        kennung = Feld(Sprache.T("Kennung (9 Ziffern)"));
        seite.Children.Add(Karte(new StackPanel { Spacing = 12, Children = {
            new TextBlock{ Text = Sprache.T("Kennung eingeben"), Foreground = Skin.Ink, FontSize = 17, FontWeight = FontWeight.SemiBold },
            kennung,
            VerbindenMitKennung(kennung),
            new TextBlock{ Text = Sprache.T("Einmal verbinden braucht die Bestätigung am Gerät. Hinzufügen braucht den Schlüssel."),
                Foreground = Skin.Subtle, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Justify }
        } }));
        return seite;
    }

    /// <summary>
    /// Sets the Grid column attached property and returns the same control, so it can be used
    /// inline inside Children.Add.
    /// </summary>
    private static Control Spalte(Control c, int spalte) { Grid.SetColumn(c, spalte); return c; }

    /// <summary>
    /// With hervorgehoben set, the button is filled with the action colour, uses OnAction for text
    /// and icon, and has no border. Otherwise it shows as a bordered panel. Its minimum height
    /// comes from DesktopVerbindenRand.
    /// </summary>
    private static Button Blattknopf(string symbol, string titel, string unter, bool hervorgehoben)
    {
        var text = new StackPanel{ Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock{ Text = titel, FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = hervorgehoben ? Skin.OnAction : Skin.Ink });
        text.Children.Add(new TextBlock{ Text = unter, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Foreground = hervorgehoben ? Skin.OnAction : Skin.Subtle });
        var bild = Symbol.Zeichne(symbol, hervorgehoben ? Skin.OnAction : Skin.Action, 26, 1.8);
        bild.Margin = new Thickness(0, 0, 12, 0);
        // Docking the icon left lets the text stack, as the last DockPanel child, fill the
        // remaining width and wrap there.
        DockPanel.SetDock(bild, Dock.Left);
        return new Button{
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(14, 12), CornerRadius = new CornerRadius(12), MinHeight = DesktopVerbindenRand,
            Background = hervorgehoben ? Skin.Action : Skin.Panel, BorderBrush = Skin.Border, BorderThickness = new Thickness(hervorgehoben ? 0 : 1),
            Content = new DockPanel { Children = { bild, text } } };
    }

    /// <summary>
    /// Shows a one-off flyout above the anchor; text wraps at 280 pixels.
    /// </summary>
    private static void Kurzhinweis(Control anker, string text) =>
        new Flyout { Placement = PlacementMode.Top,
            Content = new TextBlock { Text = text, MaxWidth = 280, TextWrapping = TextWrapping.Wrap,
                                      Foreground = Skin.Ink, FontSize = 14 } }.ShowAt(anker);

    private void GruppenAnschliessen() {
        Uebersicht.GruppeMenue = GruppeMenueOeffnen;
        // Desktop uses its own new-group flow; other layouts open Gruppenfenster with null,
        // meaning no existing group.
        Uebersicht.NeueGruppe = () => { if (Desktop) DesktopNeueGruppe(); else Gruppenfenster(null); };
    }
    private void GruppeMenueOeffnen(string name, Control anker) {
        // Does nothing until the catalog is loaded, unless in preview mode.
        if (!Vorschau && _katalog == null) return;

        // Non-desktop layouts skip the menu and open the group window for this name directly.
        if (!Desktop) {
            Gruppenfenster(name);
            return;
        }

        var menue = new MenuFlyout();
        var umbenennen = new MenuItem { Header = DesktopText("T.Gruppe.Umbenennen"), FontSize = 15 };
        umbenennen.Click += (_, _) => GruppeUmbenennen(name);
        var loeschen = new MenuItem { Header = DesktopText("T.Gruppe.Loeschen"), FontSize = 15, Foreground = Skin.Danger };
        loeschen.Click += (_, _) => GruppeLoeschenFragen(name);
        var symbolAendern = new MenuItem { Header = DesktopText("T.Gruppe.SymbolAendern"), FontSize = 15 };
        symbolAendern.Click += (_, _) => GruppeSymbolWaehlen(name);
        // Items are added as rename, change symbol, delete, so the red delete entry is last.
        menue.Items.Add(umbenennen);
        menue.Items.Add(symbolAendern);
        menue.Items.Add(loeschen);
        menue.ShowAt(anker);
    }
    private void GruppeSymbolWaehlen(string name) {
        var fehler = Werkzeugtext("");
        var raster = new WrapPanel { Orientation = Orientation.Horizontal };
        // A group with no stored symbol counts as "Sym.Gruppe" for the selection highlight.
        var gewaehlt = Uebersicht.Gruppensymbole.TryGetValue(name, out var vorhanden) ? vorhanden : "Sym.Gruppe";
        foreach (var (wert, titelSchluessel) in GruppensymbolVorschlaege) {
            var titel = DesktopText(titelSchluessel);
            var knopf = new Button {
                Width = 92, Height = 84, Margin = new Thickness(0, 0, 8, 8), CornerRadius = new CornerRadius(10),
                Background = wert == gewaehlt ? Skin.Selected : Skin.Panel,
                BorderBrush = wert == gewaehlt ? Skin.Action : Skin.BorderSoft, BorderThickness = new Thickness(1),
                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                Content = new StackPanel{ Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center }.WithChildren(
                    Symbol.Zeichne(DesktopSymbole.Pfade[wert], wert == gewaehlt ? Skin.Action : Skin.Ink, 26, 1.7),
                    new TextBlock{ Text = titel, FontSize = 12, Foreground = Skin.Muted, TextAlignment = TextAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 84 })
            };
            AutomationProperties.SetName(knopf, titel);
            knopf.Click += async (_, _) => {
                // The whole grid is disabled while saving so a second click cannot start a
                // parallel save; finally re-enables it even after an error.
                raster.IsEnabled = false;
                try { await GruppensymbolSetzenAsync(name, wert); _bearbeitungsfensterZu?.Invoke(); Zeige(0); }
                catch (Exception ex) { fehler.Text = Sprache.T("Nicht gespeichert: {0}", ex.Message); }
                finally { raster.IsEnabled = true; }
            };
            raster.Children.Add(knopf);
        }
        // TrimEnd strips trailing spaces and ellipsis characters, so a menu label like "X …"
        // becomes the sheet title "X".
        ZeigeGruppenblatt(DesktopText("T.Gruppe.SymbolAendern").TrimEnd(' ', '…'), Werkzeugtext(DesktopText("T.Gruppe.Titel.Name").Replace("{0}", name)), raster, fehler);
    }
    private async Task GruppensymbolSetzenAsync(string name, string symbol) {
        // In preview without a catalog, only the in-memory map is replaced and nothing is written
        // to the profile.
        if (Vorschau && _katalog == null) {
            // Builds a new case-insensitive map from the old one with this entry set, then
            // replaces the property instead of changing the existing map.
            Uebersicht.Gruppensymbole = new(Uebersicht.Gruppensymbole, StringComparer.CurrentCultureIgnoreCase) { [name] = symbol };
            return;
        }
        await AendereProfilAsync(wurzel => {
            // Reuses whatever casing the profile already has for the key, and falls back to
            // "Gruppensymbole" when none exists.
            var schluessel = wurzel.Select(p => p.Key)
                                   .FirstOrDefault(k => string.Equals(k, "Gruppensymbole", StringComparison.OrdinalIgnoreCase))
                             ?? "Gruppensymbole";
            // A missing key, or a value that is not a JSON object, is replaced by a fresh empty
            // object.
            if (wurzel[schluessel] is not JsonObject symbole)
                wurzel[schluessel] = symbole = new JsonObject();
            // Finds an existing key that matches after trimming and ignoring case, so " Garten"
            // and "garten" do not end up as two entries. The old key is removed and the symbol is
            // stored under the current spelling.
            var alter = symbole.Select(p => p.Key)
                               .FirstOrDefault(k => string.Equals(k.Trim(), name.Trim(), StringComparison.CurrentCultureIgnoreCase));
            if (alter != null) symbole.Remove(alter);
            symbole[name] = symbol;
        });
        // Reached only after AendereProfilAsync completes. If it throws, the in-memory symbols
        // stay unchanged and the exception reaches the caller.
        Uebersicht.Gruppensymbole = new(Uebersicht.Gruppensymbole, StringComparer.CurrentCultureIgnoreCase) { [name] = symbol };
    }
    /// <summary>
    /// Renaming uses the same group window that is used for editing.
    /// </summary>
    private void GruppeUmbenennen(string alt) => Gruppenfenster(alt);
    private void GruppeLoeschenFragen(string name) {
        var frage = Werkzeugtext(DesktopText("T.Gruppe.Loeschen.Frage").Replace("{0}", name));
        var fehler = Werkzeugtext("");
        var ja = new Button { Content = DesktopText("T.Gruppe.Loeschen.Ja"), Background = Skin.Danger, Foreground = Skin.OnDanger, CornerRadius = new CornerRadius(10), MinHeight = 48, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        ja.Click += async (_, _) => { ja.IsEnabled = false;
            // After success the filter goes back to "alle", so the view does not stay on the
            // removed group. Then the editing window closes and the page redraws.
            try { await GruppeAendernAsync(name, null); _desktopFilter = "alle"; _bearbeitungsfensterZu?.Invoke(); Zeige(0); }
            catch (Exception ex) { fehler.Text = Sprache.T("Nicht gespeichert: {0}", ex.Message); } finally { ja.IsEnabled = true; } };
        ZeigeGruppenblatt(DesktopText("T.Gruppe.Loeschen"), frage, fehler, ja);
    }

    private void ZeigeGruppenblatt(string titel, params Control[] inhalt) {
        var spalte = new StackPanel { Spacing = 16 };
        // The back button is added only outside desktop, so on desktop Children[0] is the title.
        if (!Desktop) spalte.Children.Add(ZurueckZuGeraeten());
        spalte.Children.Add(Titel(titel));
        foreach (var zeile in inhalt) spalte.Children.Add(zeile);

        if (Desktop) {
            // Removes that title on desktop because Bearbeitungsfenster receives it separately.
            spalte.Children.Remove(spalte.Children[0]);
            Bearbeitungsfenster(spalte, titel);
            return;
        }

        _seite.Child = new Border { Margin = new Thickness(Desktop ? 24 : 16), MaxWidth = 640, Child = spalte };
    }
}
/// <summary>
/// An extension that adds controls in order and returns the panel, for use inside object
/// initializers.
/// </summary>
file static class SteuerungAufbauErweiterungen {
    public static StackPanel WithChildren(this StackPanel panel, params Control[] children) {
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }
}
