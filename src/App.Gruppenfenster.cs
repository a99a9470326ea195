/*
 * Builds the group editor and the overlay that hosts edit forms, and applies group changes to the
 * JSON profile. The form in Gruppenfenster shares its state through a GruppenBearbeitung object,
 * which its symbol, pin, save and delete handlers all use. Renames and deletions go through
 * AendereProfilAsync or the static GruppenprofilAendern, which resolve profile keys
 * case-insensitively; GruppeAendernAsync then reloads the device list from the catalog.
 * Bearbeitungsfenster first closes any earlier overlay through _bearbeitungsfensterZu, then layers
 * the form over the disabled current view. On touch devices a single keyboard-hide button is
 * created once and repositioned whenever focus or the input pane changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using ElvaVik.Codec.Abstractions;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>„‹ Geräte" kehrt immer dorthin zurück – auch aus der Gruppenansicht.</summary>
    private Button ZurueckZuGeraeten()
    {
        var knopf = new Button
        {
            Content = "‹ " + Sprache.T("Geräte"), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = Skin.Action, FontSize = 18, FontWeight = FontWeight.SemiBold, Padding = new Thickness(4, 6, 12, 6),
            MinHeight = 48,
        };
        // Always shows view index 0, whatever view is open, so the group view never returns to
        // itself.
        knopf.Click += (_, _) => Zeige(0);
        return knopf;
    }

    /// <summary>Benennt eine Gruppe um oder entfernt sie (neu = null) in Geräten, Gruppenliste und Symbolen.</summary>
    private async Task GruppeAendernAsync(string alt, string? neu)
    {
        // Both conditions are needed: in preview with a catalog present, the profile is still
        // written below.
        if (Vorschau && _katalog == null)
        {   // Bild ohne Gerät: die vorhandenen Zeilen umhängen, kein Schreiben, kein Netz.
            // Matching rows get the new name, or an empty group on delete; a null list counts as
            // empty.
            _geraete = (_geraete ?? []).Select(g => NameGleich(g.Gruppe, alt) ? g with { Gruppe = neu ?? "" } : g).ToArray();
            return;
        }
        await AendereProfilAsync(wurzel =>
        {
            // Uses the key spelling the profile already has, so a profile holding "hosts" is
            // updated in place instead of gaining a second "Hosts" key; an absent key falls back
            // to the given name and reads as null.
            string Schluessel(string name) =>
                wurzel.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) ?? name;

            // Only string-valued Gruppe entries are compared; on delete neu is null, so the entry
            // becomes JSON null.
            if (wurzel[Schluessel("Hosts")] is JsonArray h)
                foreach (var host in h.OfType<JsonObject>())
                    if (host["Gruppe"] is JsonValue v && v.TryGetValue(out string? s) && NameGleich(s, alt)) host["Gruppe"] = neu;
            if (wurzel[Schluessel("Gruppen")] is JsonArray g)
            {
                // Drops null entries and the old name.
                var namen = g.Select(x => x?.GetValue<string>()).Where(x => x != null && !NameGleich(x!, alt)).Select(x => x!).ToList();
                // The new name is appended unless already present, so a rename moves the group to
                // the end: ["A","B","C"] with A→D gives ["B","C","D"], and renaming onto an
                // existing name leaves no duplicate.
                if (neu != null && !namen.Any(x => NameGleich(x, neu))) namen.Add(neu);
                wurzel[Schluessel("Gruppen")] = new JsonArray(namen.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
            }
            // A pinned group stays pinned under its new name; a deleted one leaves the (at most three) pins.
            if (wurzel[Schluessel("AppAngehefteteGruppen")] is JsonArray an)
                wurzel[Schluessel("AppAngehefteteGruppen")] = new JsonArray(an.Select(x => x?.GetValue<string>()).Select(x => NameGleich(x, alt) ? neu : x)
                    .Where(x => x != null).Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
            if (wurzel[Schluessel("Gruppensymbole")] is JsonObject sym)
            {
                // The symbol moves to the new key only when both a new name and a string value
                // exist; on delete it is simply removed.
                var alteSchluessel = sym.Select(p => p.Key).FirstOrDefault(k => NameGleich(k, alt));
                if (alteSchluessel != null)
                {
                    var wert = sym[alteSchluessel]?.GetValue<string>();
                    sym.Remove(alteSchluessel);
                    if (neu != null && wert != null) sym[neu] = wert;
                }
            }
        });
        // Danach den Stand neu laden, damit die Liste den eben geschriebenen Stand zeigt.
        if (_katalog is not { } katalog) return;
        var stand = await katalog.FetchAsync();
        var liste = await GeraetelisteAsync(katalog, stand);
        // The awaits may overlap a catalog switch; the reloaded list is kept only if the same
        // catalog is still current.
        if (katalog == _katalog) _geraete = liste;
    }

    /// <summary>
    /// Created once; a non-null value also marks the handlers as already attached.
    /// </summary>
    private Button? _tastaturZu;

    /// <summary>Knopf zum Ausblenden der Bildschirmtastatur; auf dem Rechner bleibt er aus.</summary>
    private void TastaturhilfeAnschliessen(TopLevel top)
    {
        // Guards against attaching handlers twice to the same TopLevel.
        if (Desktop || _tastaturZu != null) return;
        _tastaturZu = new Button
        {
            Name = "TastaturAusblenden", Width = 46, Height = 38, Padding = new Thickness(0),
            CornerRadius = new CornerRadius(10), Background = Skin.Panel, BorderBrush = Skin.BorderSoft, BorderThickness = new Thickness(1),
            IsVisible = false, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Content = Symbol.Zeichne("M5,8 H19 M7,12 H17 M9,16 L12,19 L15,16", Skin.Ink, 20, 1.7),
        };
        AutomationProperties.SetName(_tastaturZu, Sprache.T("Tastatur ausblenden"));
        _tastaturZu.Click += (_, e) => TastaturZuGedrueckt(top, e);
        // Placement is refreshed whenever the input pane opens or closes and whenever focus moves
        // inside the window.
        if (top.InputPane is { } scheibe)
            scheibe.StateChanged += (_, _) => TastaturZuSpaeterPlatzieren(top);
        top.GotFocus += (_, _) => TastaturZuSpaeterPlatzieren(top);
        // Escape acts only while the hide button is visible, and is then marked handled so it does
        // not reach other Escape handlers.
        top.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || _tastaturZu?.IsVisible != true) return;
            e.Handled = true;
            TastaturSchliessen(top);
        }, RoutingStrategies.Bubble);
        // Tunnel with handledEventsToo: every touch release in the window is seen, even one a
        // control already handled; Return in a one-line field closes the keyboard.
        var tasten = new Tastaturwache { app = this, top = top };
        top.AddHandler(InputElement.PointerReleasedEvent, tasten.BeiZeigerLosgelassen, RoutingStrategies.Tunnel, true);
        top.AddHandler(InputElement.KeyDownEvent, tasten.BeiTasteGedrueckt, RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Focusing the TopLevel takes focus away from the text field; if that is refused, the frame is
    /// made focusable and focused instead.
    /// </summary>
    private void FokusLoesen(TopLevel top)
    {
        if (top.Focus(NavigationMethod.Unspecified, KeyModifiers.None)) return;
        // Focusable stays true after this, so later calls can reuse the frame.
        _rahmen.Focusable = true;
        _rahmen.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }

    private void TastaturSchliessen(TopLevel top)
    {
        // Focus leaves the field first, then the hide button is hidden.
        FokusLoesen(top);
        if (_tastaturZu is { } k) k.IsVisible = false;
    }

    /// <summary>Fertig-Taste auf der Bildschirmtastatur.</summary>
    internal static void FertigTaste(TextBox feld) =>
        TextInputOptions.SetReturnKeyType(feld, TextInputReturnKeyType.Done);

    /// <summary>Gruppe anlegen oder umbenennen: Name, Symbol und Anheften wählen.</summary>
    private void Gruppenfenster(string? alt)
    {
        var name = Feld(Sprache.T("Gruppe"));
        name.Text = alt ?? "";
        // Matches the 80-character limit GruppenprofilAendern enforces on list entries.
        name.MaxLength = 80;
        // An existing group keeps its stored symbol; a new one, or a group without a symbol,
        // starts with "Sym.Gruppe".
        var symbol = alt is not null && Uebersicht.Gruppensymbole.TryGetValue(alt, out var vorhanden) ? vorhanden : "Sym.Gruppe";
        var pin = new CheckBox
        {
            Foreground = Skin.Ink, MinHeight = 32, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
            IsChecked = alt is not null && Uebersicht.AngehefteteGruppen.Contains(alt),
            IsEnabled = Uebersicht.AngehefteteGruppen.Count < 3 || (alt is not null && Uebersicht.AngehefteteGruppen.Contains(alt)),
        };
        AutomationProperties.SetName(pin, DesktopText("T.Gruppe.Anheften"));
        var pinText = new TextBlock { Text = DesktopText("T.Gruppe.Anheften"), Foreground = Skin.Ink, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var anheften = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), MinHeight = 48, ColumnSpacing = 8 };
        anheften.Children.Add(pin);
        Grid.SetColumn(pinText, 1);
        anheften.Children.Add(pinText);

        var symbole = new WrapPanel();
        var motive = new List<(Button b, string Sym)>();
        var fehler = Werkzeugtext("");
        var speichern = Knopf(Sprache.T("Speichern"));
        // One shared state object for all handlers, so symbol choice, pin state and the name stay
        // consistent on save.
        var bearbeitung = new GruppenBearbeitung { app = this, alt = alt, name = name, pin = pin, symbol = symbol, symbole = motive, speichern = speichern, fehler = fehler };
        pinText.PointerPressed += bearbeitung.PinAngetippt;
        // Each suggestion becomes a button; motive keeps the button with its symbol so the chosen
        // one can be highlighted.
        foreach (var (sym, titelSchluessel) in GruppensymbolVorschlaege)
        {
            var b = new Button
            {
                Width = 48, Height = 48, Margin = new Thickness(3), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                Content = Symbol.Zeichne(DesktopSymbole.Pfade[sym], Skin.Ink, 23, 1.5),
            };
            AutomationProperties.SetName(b, DesktopText(titelSchluessel));
            ToolTip.SetTip(b, DesktopText(titelSchluessel));
            b.Click += new SymbolWahl { sym = sym, bearbeitung = bearbeitung }.Gewaehlt;
            motive.Add((b, sym));
            symbole.Children.Add(b);
        }
        // Runs after all buttons exist, so the initial symbol is marked.
        bearbeitung.SymboleAuffrischen();
        // Initial state only; later updates come from NameGeaendert. An empty or whitespace name
        // keeps Save disabled.
        speichern.IsEnabled = !string.IsNullOrWhiteSpace(name.Text);
        name.TextChanged += bearbeitung.NameGeaendert;
        var inhalt = new StackPanel { Spacing = 12 };
        inhalt.Children.Add(Titel(alt == null ? DesktopText("T.Aktion.NeueGruppe") : Sprache.T("Gruppe")));
        inhalt.Children.Add(name);
        inhalt.Children.Add(symbole);
        inhalt.Children.Add(anheften);
        inhalt.Children.Add(fehler);
        inhalt.Children.Add(speichern);
        // Index 0 is the title because it was added first; the desktop overlay receives its own
        // title.
        if (Desktop) inhalt.Children.Remove(inhalt.Children[0]);
        // On desktop a new group gets no pin row; when editing, the row remains.
        if (Desktop && alt == null) inhalt.Children.Remove(anheften);
        speichern.Click += bearbeitung.SpeichernGeklickt;
        // Enter im Feld speichert wie der Knopf.
        name.KeyDown += bearbeitung.NameTasteGedrueckt;
        // Löschen nur für eine vorhandene Gruppe, mit Rückfrage.
        if (alt is not null)
        {
            // Deletion takes two steps: the first button hides itself and reveals this question
            // with the confirming button.
            var frage = new StackPanel { Spacing = 10, IsVisible = false };
            var ja = Knopf(DesktopText("T.Gruppe.Loeschen.Ja"));
            ja.Background = Skin.Danger;
            ja.Foreground = Skin.OnDanger;
            var loeschung = new GruppenLoeschung { ja = ja, frage = frage, bearbeitung = bearbeitung };
            ja.Click += loeschung.LoeschenGeklickt;
            // The placeholder {0} in the question is replaced by the current group name.
            frage.Children.Add(Werkzeugtext(DesktopText("T.Gruppe.Loeschen.Frage").Replace("{0}", alt)));
            frage.Children.Add(ja);
            var weg = Knopf(DesktopText("T.Gruppe.Loeschen"));
            weg.Background = Skin.Danger;
            weg.Foreground = Skin.OnDanger;
            weg.Click += (_, _) => { weg.IsVisible = false; frage.IsVisible = true; };
            inhalt.Children.Add(weg);
            inhalt.Children.Add(frage);
        }
        Bearbeitungsfenster(inhalt, alt == null ? DesktopText("T.Aktion.NeueGruppe") : Sprache.T("Gruppe"));
    }

    /// <summary>Ändert eine Gruppe im Profil: Geräte, Gruppenliste, Anheftung und Symbol.</summary>
    internal static void GruppenprofilAendern(JsonObject wurzel, string? alt, string? neu, string symbol, bool anheften)
    {
        // Same case-insensitive key resolution as in GruppeAendernAsync.
        string Schluessel(string name) =>
            wurzel.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) ?? name;

        var namen = (wurzel[Schluessel("Gruppen")] as JsonArray ?? []).Select(x => x?.GetValue<string>()).ToList();
        if (wurzel[Schluessel("Hosts")] is not JsonArray hosts) hosts = [];
        // Names in use come from both the group list and every host's Gruppe value.
        var inUse = namen.Concat(hosts.OfType<JsonObject>().Select(h => h["Gruppe"]?.GetValue<string>()));
        // The group's own old name is not a conflict, so saving under an unchanged name passes;
        // any other match throws.
        if (neu != null && inUse.Any(x => x != null && NameGleich(x, neu) && (alt == null || !NameGleich(x, alt)))) throw new InvalidOperationException(Sprache.T("Eine Gruppe mit diesem Namen existiert bereits."));
        if (alt != null)
        {
            // Hosts are matched with GruppeGleich here; on delete their group becomes null.
            foreach (var h in hosts.OfType<JsonObject>())
                if (GruppeGleich(h["Gruppe"]?.GetValue<string>(), alt)) h["Gruppe"] = neu;
        }
        // Rewrites one name list: removes the old name, adds the new one when belegt, then checks
        // limits before writing back.
        void Umsetzen(string schluessel, bool belegt, int max)
        {
            var liste = (wurzel[Schluessel(schluessel)] as JsonArray ?? []).Select(x => x?.GetValue<string>()).ToList();
            if (alt != null) liste = liste.Where(x => !NameGleich(x!, alt)).ToList();
            if (belegt && neu != null && !liste.Any(x => NameGleich(x!, neu))) liste.Add(neu);
            // Counts entries other than the new name: pins [A,B,C] plus D gives 3, which reaches
            // max and throws, while renaming A to D leaves B and C, count 2, and succeeds.
            if (max < int.MaxValue && belegt && neu != null && liste.Count(x => x != null && !NameGleich(x, neu)) >= max) throw new InvalidOperationException(Sprache.T("Es sind höchstens drei Gruppen anheftbar."));
            // Caps each list at 50 entries and each name at 80 characters.
            if (liste.Count > 50 || liste.Any(x => x == null || x.Length > 80)) throw new InvalidOperationException("groups überschreitet das zulässige Listenformat.");
            wurzel[Schluessel(schluessel)] = new JsonArray(liste.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
        }
        // The group list always gains the new name unless this is a delete.
        Umsetzen("Gruppen", neu != null, int.MaxValue);
        // The pin list gains it only when anheften is set; otherwise the old name is just removed,
        // which unpins the group.
        Umsetzen("AppAngehefteteGruppen", anheften, 3);
        var schl = Schluessel("Gruppensymbole");
        // A missing symbol map is created so the new symbol can always be stored.
        if (wurzel[schl] is not JsonObject sym) wurzel[schl] = sym = new JsonObject();
        if (alt != null)
        {
            var alteK = sym.Select(p => p.Key).FirstOrDefault(x => NameGleich(x, alt));
            if (alteK != null) sym.Remove(alteK);
        }
        // On delete no symbol key remains.
        if (neu != null) sym[neu] = symbol;
    }

    /// <summary>Zeigt ein Bearbeitungsformular als Überlagerung; nur das Formular selbst blättert.</summary>
    private void Bearbeitungsfenster(Control? inhalt, string? titel = null)
    {
        // While locked, no overlay opens.
        if (_gesperrt) return;
        // Überlagerung nicht nur ersetzen: ein altes Handle schließt sonst später den neuen Inhalt.
        _bearbeitungsfensterZu?.Invoke();
        // On desktop a separate editor handles the form and returns true; the mobile overlay below
        // is skipped.
        if (DesktopBearbeitungsfenster(inhalt, titel ?? Sprache.T("Geräte"))) return;
        Vibrieren?.Invoke(Spuerbar.Hinweis);
        var hintergrund = _rahmen.Child;
        // Remembers whether the background was enabled so closing can restore exactly that state.
        var hintergrundAktiv = hintergrund?.IsEnabled ?? false;
        if (hintergrund is not null) hintergrund.IsEnabled = false;
        // The background must leave the frame before it is added to the grid, since an Avalonia
        // control can have only one parent.
        _rahmen.Child = null;
        var lage = new Grid();
        if (hintergrund is not null) lage.Children.Add(hintergrund);
        var schliessen = new Button
        {
            Content = "×", FontSize = 30, MinWidth = 48, MinHeight = 48,
            HorizontalAlignment = HorizontalAlignment.Right, Background = Brushes.Transparent, Foreground = Skin.Ink,
        };
        AutomationProperties.SetName(schliessen, Sprache.T("Schließen"));
        var fenster = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), MaxWidth = 560 };
        fenster.Children.Add(schliessen);
        // Horizontal scrolling is disabled so the form wraps to the overlay width and scrolls only
        // vertically.
        var formular = new ScrollViewer { Content = inhalt, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(formular, 1);
        fenster.Children.Add(formular);
        // A translucent black layer (alpha 0x99, about 60%) dims the background view.
        var decke = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#99000000")), Padding = new Thickness(16),
            Child = new Border
            {
                Background = Skin.Panel, BorderBrush = Skin.BorderSoft, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18), Padding = new Thickness(16), MaxWidth = 592, MaxHeight = 720,
                VerticalAlignment = VerticalAlignment.Center, Child = fenster,
            },
        };
        lage.Children.Add(decke);
        // Die offene Bildschirmtastatur schiebt das Fenster nach oben.
        var top = TopLevel.GetTopLevel(_rahmen);
        // Closing unsubscribes the keyboard handler and hands the background back to the frame,
        // or to the lock screen when the app locked meanwhile.
        var ueberlage = new Bearbeitungsueberlage { decke = decke, top = top!, app = this, lage = lage, hintergrund = hintergrund, hintergrundAktiv = hintergrundAktiv };
        if (top?.InputPane is { } scheibe) scheibe.StateChanged += ueberlage.EingabeflaecheGeaendert;
        // Stored so the next overlay, or a lock, can close this one and give the background back.
        _bearbeitungsfensterZu = ueberlage.Schliessen;
        schliessen.Click += ueberlage.SchliessenGeklickt;
        // Escape closes only if no inner control already handled it: KeyDown skips handled keys.
        decke.KeyDown += ueberlage.TasteGedrueckt;
        _rahmen.Child = lage;
        // Focus starts on the close button, so keyboard and screen-reader users begin at a known
        // control.
        schliessen.Focus();
    }
}
