/*
 * Builds the controls for the App's settings sections: on/off switches, switch rows with label and
 * explanation, a link button, notification, language, help and privacy panels, and the device edit
 * dialog. Schalter picks a CheckBox on desktop and a ToggleSwitch elsewhere, and Schalterzeile
 * wraps it with text and a callback. The language grid reads SpracheGewaehlt and writes it back,
 * then calls Sprache.Neu and Zeige(3). GeraetBearbeitungsfenster reads _katalog, _geraete and
 * Uebersicht.LeereGruppen, and updates _zuletztBearbeitet. It then hands the filled-in inputs to
 * GeraetSpeichern when Save is clicked.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using QRCoder;
using ElvaVik.Console.Wpf;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>
    /// Returns a CheckBox on desktop and a ToggleSwitch otherwise, so callers can treat both
    /// through the shared ToggleButton base.
    /// </summary>
    static ToggleButton Schalter(bool an)
    {
        if (Desktop)
        {
            var box = new CheckBox { IsChecked = an, Padding = new Thickness(0), MinWidth = 32 };
            // The theme brushes for the checked, pointer-over and pressed states are overridden in
            // the box's own Resources, so a checked box stays in Skin.Action in every state.
            foreach (var key in new[] { "CheckBoxCheckBackgroundFillChecked", "CheckBoxCheckBackgroundFillCheckedPointerOver", "CheckBoxCheckBackgroundFillCheckedPressed", "CheckBoxCheckBackgroundStrokeChecked", "CheckBoxCheckBackgroundStrokeCheckedPointerOver", "CheckBoxCheckBackgroundStrokeCheckedPressed" })
                box.Resources[key] = Skin.Action;
            foreach (var key in new[] { "CheckBoxCheckGlyphForegroundChecked", "CheckBoxCheckGlyphForegroundCheckedPointerOver", "CheckBoxCheckGlyphForegroundCheckedPressed" })
                box.Resources[key] = Skin.OnAction;
            return box;
        }
        // Empty OnContent and OffContent leave the switch without its on/off labels.
        var on = new ToggleSwitch { IsChecked = an, OnContent = "", OffContent = "" };
        foreach (var key in new[] { "ToggleSwitchFillOn", "ToggleSwitchFillOnPointerOver", "ToggleSwitchFillOnPressed" })
            on.Resources[key] = Skin.Action;
        foreach (var key in new[] { "ToggleSwitchKnobFillOn", "ToggleSwitchKnobFillOnPointerOver", "ToggleSwitchKnobFillOnPressed" })
            on.Resources[key] = Skin.OnAction;
        return on;
    }
    Control Schalterzeile(string text, string erklaerung, bool an, Action<bool> setze)
    {
        var schalter = Schalter(an);
        AutomationProperties.SetName(schalter, text);
        AutomationProperties.SetHelpText(schalter, erklaerung);
        schalter.VerticalAlignment = VerticalAlignment.Center;
        // The handler is attached after Schalter has set the initial state, so building the row
        // does not call setze. IsChecked is nullable, and "== true" reports an indeterminate state
        // as false.
        schalter.IsCheckedChanged += (_, _) => setze(schalter.IsChecked == true);
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            MinHeight = 52
        };
        var beschriftung = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        beschriftung.Children.Add(new TextBlock { Text = text, Foreground = Skin.Ink, FontSize = 16, TextWrapping = TextWrapping.Wrap });
        beschriftung.Children.Add(new TextBlock { Text = erklaerung, Foreground = Skin.Subtle, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        // The switch sits in the Auto column and the labels in the star column, so long text wraps
        // while the switch stays at the right edge.
        Grid.SetColumn(schalter, 1);
        grid.Children.Add(beschriftung);
        grid.Children.Add(schalter);
        return grid;
    }
    Control Verweisknopf(string text, string adresse)
    {
        var knopf = Knopf(text);
        knopf.HorizontalAlignment = HorizontalAlignment.Left;
        knopf.MinHeight = 52;
        knopf.Click += async (_, _) =>
        {
            // The lambda is async void, so errors are caught here. Examples are a malformed
            // adresse making new Uri throw, or a failing launch; they go to Protokoll if it is
            // set. Without a top level or launcher, the click does nothing.
            try
            {
                var launcher = TopLevel.GetTopLevel(knopf)?.Launcher;
                if (launcher is not null)
                    await launcher.LaunchUriAsync(new Uri(adresse));
            }
            catch (Exception ex)
            {
                Protokoll?.Invoke("Verweis: " + ex.Message);
            }
        };
        return knopf;
    }
    Control Benachrichtigungsbereich()
    {
        var panel = new StackPanel { Spacing = 16 };
        panel.Children.Add(Einstellungskarte(Schalterzeile(
            Sprache.T("Neue Chat-Nachricht anzeigen"),
            Sprache.T("Schreibt jemand am Zielrechner, erscheint die Nachricht oben in der Sitzung."),
            ChatHinweisAn,
            an => SetzeSchalter("chathinweis", an))));
        // When _konto is non-empty, the address is inserted into the {0} placeholder; otherwise a
        // generic account sentence is shown.
        panel.Children.Add(Einstellungskarte(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = Sprache.T("Schutzengel-Alarme"), Foreground = Skin.Ink, FontSize = 16 },
                new TextBlock { Text = _konto.Length > 0
                        ? Sprache.T("Alarme und Einladungen kommen per E-Mail an {0}.", _konto)
                        : Sprache.T("Alarme und Einladungen kommen per E-Mail an dein Konto."),
                    Foreground = Skin.Subtle, FontSize = 13, TextWrapping = TextWrapping.Wrap }
            }
        }));
        return panel;
    }
    Control Sprachbereich()
    {
        // Non-desktop gets one column with 52-unit rows. Desktop gets two columns with 44-unit
        // rows, below the desktop-start panel or, if DesktopStart is null, below an empty Border.
        if (!Desktop)
            return Sprachkarte(1, 52);
        var panel = new StackPanel { Spacing = 16 };
        panel.Children.Add(DesktopStart is not null ? DesktopStartbereich() : new Border());
        panel.Children.Add(Sprachkarte(2, 44));
        return panel;
    }
    /// <summary>
    /// "wien" has its own text key. Other codes are looked up by their position in Sprachcodes,
    /// within the name array for the current UI language Sprache.Kuerzel. An empty string means no
    /// translated name is known, and Sprachkarte then shows only the native name.
    /// </summary>
    static string Sprachname(string code)
    {
        if (code == "wien")
            return Sprachmanager.Text("T.Sprache.Name.wien");
        if (Sprachnamen.TryGetValue(Sprache.Kuerzel, out var namen))
        {
            var i = Array.IndexOf(Sprachcodes, code);
            if (i >= 0)
                return namen[i];
        }
        return "";
    }
    Control Sprachkarte(int spalten, double zeilenhoehe)
    {
        var raster = new Grid { RowSpacing = 2, ColumnSpacing = 8 };
        for (var i = 0; i < spalten; i++)
            raster.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        // Read once while building, to set the initial check; an empty code stands for the system
        // language.
        var gewaehlt = SpracheGewaehlt;
        var sprachen = new[]
        {
            ("", Sprache.T("Wie das System")),
            ("de", "Deutsch"), ("en", "English"),
            ("es", "Español"), ("fr", "Français"), ("it", "Italiano"),
            ("nl", "Nederlands"), ("pl", "Polski"), ("sv", "Svenska"),
            ("uk", "Українська"), ("wien", "Weanerisch")
        };
        for (var nr = 0; nr < sprachen.Length; nr++)
        {
            var (kuerzel, name) = sprachen[nr];
            var uebersetzterName = kuerzel.Length > 0 ? Sprachname(kuerzel) : "";
            object eintrag;
            // A second, smaller line with the name in the current UI language is shown only when
            // it exists and differs from the native name, ignoring case.
            if (uebersetzterName.Length > 0 && !string.Equals(uebersetzterName, name, StringComparison.CurrentCultureIgnoreCase))
            {
                eintrag = new StackPanel
                {
                    Spacing = 0,
                    Children =
                    {
                        new TextBlock { Text = name, FontSize = 16, Foreground = Skin.Ink },
                        new TextBlock { Text = uebersetzterName, FontSize = 13, Foreground = Skin.Subtle }
                    }
                };
            }
            else
            {
                eintrag = name;
            }
            // All entries share the group "Sprache", so checking one unchecks the rest.
            var wahl = new RadioButton { Content = eintrag, GroupName = "Sprache", IsChecked = gewaehlt == kuerzel,
                Foreground = Skin.Ink, FontSize = 16, MinHeight = zeilenhoehe, VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(wahl, uebersetzterName.Length > 0 ? $"{name}, {uebersetzterName}" : name);
            wahl.IsCheckedChanged += (_, _) =>
            {
                // Checking one button raises this event on the newly unchecked one too. That
                // event, and re-selecting the current language, are ignored here, so the language
                // is set only once per real change.
                if (wahl.IsChecked != true || SpracheGewaehlt == kuerzel)
                    return;
                SpracheGewaehlt = kuerzel;
                Sprache.Neu(kuerzel);
                Zeige(3);
            };
            // The system entry (nr 0) takes row 0 and spans all columns. With one column, entry nr
            // goes to row nr. With two columns, entries 1 to 10 fill five rows per column: nr 1
            // "de" goes to row 1, column 0; nr 6 "nl" to row 1, column 1; nr 10 "wien" to row 5,
            // column 1.
            var zeileIndex = kuerzel.Length == 0 ? 0 : spalten == 1 ? nr : 1 + (nr - 1) % 5;
            var spalte = kuerzel.Length == 0 || spalten == 1 ? 0 : (nr - 1) / 5;
            // Rows are created on demand until the target row index exists.
            while (raster.RowDefinitions.Count <= zeileIndex)
                raster.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(wahl, zeileIndex);
            Grid.SetColumn(wahl, spalte);
            if (kuerzel.Length == 0)
                Grid.SetColumnSpan(wahl, spalten);
            raster.Children.Add(wahl);
        }
        // Mobile puts the bare grid in a card; desktop adds a heading above it.
        if (!Desktop)
            return Einstellungskarte(raster);
        var desktopInhalt = new StackPanel { Spacing = 10 };
        desktopInhalt.Children.Add(new TextBlock { Text = Sprache.T("Sprache"), Foreground = Skin.Ink, FontSize = 17, FontWeight = FontWeight.SemiBold });
        desktopInhalt.Children.Add(raster);
        return Einstellungskarte(desktopInhalt);
    }
    // The steps with pictures, then the help online in the chosen language.
    Control Hilfebereich() => new StackPanel { Spacing = 16, Children = { Anleitungsschritte(), Verweisknopf(Sprache.T("Online ansehen"), Anleitung) } };
    Control Datenschutzbereich() => Datenschutztext();
    /// <summary>
    /// Opens the dialog without going straight to the removal question.
    /// </summary>
    void GeraetBearbeiten(Geraetezeile g, Control anker) => GeraetBearbeitungsfenster(g, anker, false);
    void GeraetBearbeitungsfenster(Geraetezeile g, Control anker, bool entfernenFragen)
    {
        // With entfernenFragen set, only the removal question is shown and no edit dialog is
        // built.
        if (entfernenFragen)
        {
            GeraetEntfernenFragen(g);
            return;
        }
        // && binds tighter than ||. The call returns outside preview when there is no catalog or
        // no HostId, or when the last opening was under 800 ms ago. For example, after an opening
        // at t, a call at t+0.5 s is ignored and one at t+0.9 s opens.
        if (!Vorschau && (_katalog is null || g.HostId.Length == 0) || DateTime.UtcNow - _zuletztBearbeitet < TimeSpan.FromMilliseconds(800))
            return;
        // The timestamp is updated only when the dialog really opens.
        _zuletztBearbeitet = DateTime.UtcNow;
        var favorit = Schalter(g.Favorit);
        // When a machine name is known, the box holds g.Name and shows the machine name as
        // placeholder; otherwise it starts empty with g.Name as placeholder.
        var name = new TextBox
        {
            Text = g.Rechnername.Length > 0 ? g.Name : "",
            PlaceholderText = g.Rechnername.Length > 0 ? g.Rechnername : g.Name,
            FontSize = 16,
            MinHeight = 44,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Collects the groups of all devices, the empty groups and this device's group, and drops
        // empty names. It then removes case-only duplicates, keeping the first spelling, sorts
        // them, and puts "" at index 0 for "no group". Example: "Keller", "büro", "Büro" become
        // "", "büro", "Keller".
        var gruppen = (_geraete ?? []).Select(x => x.Gruppe).Concat(Uebersicht.LeereGruppen).Append(g.Gruppe)
            .Where(x => x.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).Prepend("").ToArray();
        TextBlock Klein(string t) => new() { Text = t, Foreground = Skin.Subtle, FontSize = 13, Margin = new Thickness(0, 6, 0, 0) };
        // Index 0 is shown as the localized "Keine Gruppe". IndexOf compares exactly, and a -1
        // result is raised to 0 by Math.Max.
        var gruppe = new ComboBox { Name = "Geraetegruppe", ItemsSource = gruppen.Select(x => x.Length == 0 ? Sprache.T("Keine Gruppe") : x).ToArray(), SelectedIndex = Math.Max(0, Array.IndexOf(gruppen, g.Gruppe)), MinHeight = 48, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(gruppe, Sprache.T("Gruppe"));
        // Hidden at first; handed to GeraetSpeichern together with the inputs.
        var fehler = new TextBlock { IsVisible = false, Foreground = Skin.Warning, FontSize = 13, TextWrapping = TextWrapping.Wrap };
        var speichern = Knopf(Sprache.T("Speichern"));
        speichern.HorizontalAlignment = HorizontalAlignment.Left;
        speichern.MinHeight = 48;
        var entfernen = new Button
        {
            Background = Brushes.Transparent,
            Foreground = Skin.Danger,
            BorderBrush = Skin.Danger,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = 44,
            Margin = new Thickness(0, 14, 0, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    Symbol.Zeichne(DesktopSymbole.Pfade["Papierkorb"], Skin.Danger, 18, 1.6),
                    new TextBlock { Text = Sprache.T("Aus meinem Konto entfernen"), VerticalAlignment = VerticalAlignment.Center }
                }
            }
        };
        AutomationProperties.SetName(entfernen, Sprache.T("Aus meinem Konto entfernen"));
        var entfernenZeile = new StackPanel { Children = { entfernen }, IsVisible = g.HostId.Length > 0 || Vorschau };
        entfernen.Click += (_, _) => GeraetEntfernenFragen(g);
        var favoritZeile = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            MinHeight = 44,
            Children =
            {
                new TextBlock
                {
                    Text = Sprache.T("Favorit"),
                    Foreground = Skin.Ink,
                    FontSize = 16,
                    VerticalAlignment = VerticalAlignment.Center
                },
                favorit
            }
        };
        // The switch takes the Auto column at the right, next to its label.
        Grid.SetColumn(favorit, 1);
        var inhalt = new StackPanel
        {
            Spacing = 8,
            Width = Desktop ? 360 : 320,
            Children =
            {
                new TextBlock { Text = g.Name, Foreground = Skin.Action, FontSize = 22, FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = g.Info, IsVisible = g.Info.Length > 0, Foreground = Skin.Subtle, FontSize = 13,
                    TextWrapping = TextWrapping.Wrap },
                favoritZeile,
                Klein(Sprache.T("Eigener Name")), name,
                Klein(Sprache.T("Gruppe")), gruppe,
                fehler,
                speichern,
                entfernenZeile
            }
        };
        // Width is reset to NaN, which means automatic sizing, so the content fits its text up to
        // 520 units.
        inhalt.Width = double.NaN;
        inhalt.MaxWidth = 520;
        // The raw gruppen array is passed along with the ComboBox, whose items are only the
        // display labels.
        speichern.Click += (_, _) => GeraetSpeichern(g, speichern, fehler, name, gruppen, gruppe, favorit);
        Bearbeitungsfenster(inhalt, null);
    }
}
