/*
 * Builds several settings-area views and keeps small preferences on disk. The device management
 * page sorts devices online-first. On desktop it lays them out as a striped six-column grid; on
 * phones it shows one card per device. Each device's update row is reached through a lookup over a
 * case-insensitive dictionary, and the same lookup is handed to the update panel. Other members
 * build a hidden unlock banner, the language and theme pickers, and the desktop start options
 * card. Preferences are files in the local application data folder: a switch is on unless its
 * "-aus" marker exists, and the chosen language code is stored as file content.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaAutomation = Avalonia.Automation.AutomationProperties;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App
{
    /// <summary>
    /// Builds the device list page from _geraete, choosing the grid or card layout by Desktop; both
    /// layouts share the title, the device count and the host update panel at the top.
    /// </summary>
    private Control Geraeteverwaltungsseite()
    {
        // A null device list is treated as empty, so the page still renders and the count reads
        // zero devices.
        var geraete = _geraete ?? Array.Empty<Geraetezeile>();
        var titel = Titel(Sprache.T("Geräteverwaltung"));
        var anzahl = new TextBlock
        {
            Text = Sprache.T("{0} Geräte", geraete.Count),
            Foreground = Skin.Subtle,
            FontSize = 14,
            Margin = new Thickness(0, 2, 0, 0)
        };

        // Status text for one device. When Uebersicht.ZuletztVerbunden is set and returns a time
        // for the host, that time is appended in local time using the current culture's short "g"
        // format; otherwise only Online or Offline is shown.
        static string Zustand(Geraetezeile g)
        {
            var text = g.Online ? Sprache.T("Online") : Sprache.T("Offline");
            var zuletzt = Uebersicht.ZuletztVerbunden?.Invoke(g.HostId);
            if (zuletzt.HasValue)
                text = text + " · " + Sprache.T("Zuletzt verbunden") + " "
                    + zuletzt.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            return text;
        }

        var ansicht = new StackPanel { Spacing = 12 };
        ansicht.Children.Add(new StackPanel { Children = { titel, anzahl } });
        // Keyed ignoring case, so host ids "AB12" and "ab12" resolve to the same update row.
        var standzeilen = new Dictionary<string, Hostupdatezeile>(StringComparer.OrdinalIgnoreCase);
        // A device's update row, made on first use, so the run may ask for hosts the list lacks.
        Hostupdatezeile Hostzeile(string hostId) => Standzeile(standzeilen, hostId);
        // The update panel receives the lookup function rather than a fixed list, so it can reach
        // rows by host id before the device rows below request them.
        ansicht.Children.Add(Hostaktualisierungen(Hostzeile));

        // Online zuerst, dann stabil nach Name.
        var sortiert = geraete
            .OrderByDescending(g => g.Online)
            .ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // Thin static wrapper so the cells and cards below can use a short name for Listentext.
        static TextBlock Text(string text, bool fett, IBrush? farbe) => Listentext(text, fett, farbe);

        // Symbol und Text nebeneinander, damit keine Angabe allein in Farbe oder Zeichnung steckt.
        Control MitSymbol(string pfad, IBrush farbe, TextBlock text) => new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { Symbol.Zeichne(pfad, farbe, 16, 1.5), text }
        };

        // The desktop branch returns at its end, so the card layout, the preview block and the
        // phone header below run only when Desktop is false.
        if (Desktop)
        {
            // Ein Tabellengitter: Kopf, dann eine Zeile je Gerät, streifenweise hinterlegt.
            var tabelle = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,1.2*,1.6*,0.9*,1.4*,2*"),
                RowSpacing = 0
            };
            // Six headers, matching the six column definitions above; the Fassung label is
            // formatted with an empty argument and trimmed, leaving the bare word without the
            // trailing space.
            var spalten = new[]
            {
                Sprache.T("Name"), Sprache.T("Kennung"), Sprache.T("Zustand"),
                Sprache.T("Fassung {0}", "").Trim(), Sprache.T("Aktualisierung"), Sprache.T("Hinweis")
            };
            // Adds one grid row: a full-width background band first, then the cells on top of it.
            // Because each call appends one RowDefinition, ids must be passed in order 0, 1, 2 and
            // so on for the rows to line up.
            void Zeile(int id, Control[] zellen, bool kopf)
            {
                tabelle.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                // The header gets the selected brush; data rows alternate by id, e.g. the first
                // device (id 1) is transparent and the second (id 2) uses the panel brush.
                var band = new Border
                {
                    Background = kopf ? Skin.Selected : id % 2 == 0 ? Skin.Panel : Brushes.Transparent,
                    BorderBrush = Skin.BorderSoft,
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                Grid.SetRow(band, id);
                Grid.SetColumnSpan(band, spalten.Length);
                // The band is added before the cells, so the cells draw over it.
                tabelle.Children.Add(band);
                for (int s = 0; s < zellen.Length; s++)
                {
                    zellen[s].Margin = new Thickness(12, 9);
                    Grid.SetRow(zellen[s], id);
                    Grid.SetColumn(zellen[s], s);
                    tabelle.Children.Add(zellen[s]);
                }
            }

            // Header row at index 0, which is why devices start at row index 1.
            Zeile(0, spalten.Select(s => (Control)Text(s, true, null)).ToArray(), kopf: true);
            for (int i = 0; i < sortiert.Length; i++)
            {
                var g = sortiert[i];
                // The update cell is an empty Panel when the device has no host id, so the Hinweis
                // text still lands in the sixth column. The Hinweis cell joins Qualitaet and Info
                // with " · ", skipping blank parts: Qualitaet "gut" with an empty Info yields just
                // "gut".
                Zeile(i + 1,
                [
                    Text(g.Name, true, null),
                    Text(Uebersicht.Gruppiert(g.Kennung), false, null),
                    Text(Zustand(g), false, g.Online ? Skin.Success : Skin.Subtle),
                    Text(g.Fassung, false, null),
                    g.HostId.Length > 0 ? Hostzeile(g.HostId).Ansicht : (Control)new Panel(),
                    Text(string.Join(" · ",
                        new[] { g.Qualitaet, g.Info }.Where(t => !string.IsNullOrWhiteSpace(t))),
                        false, g.QualitaetAuffaellig ? Skin.Warning : Skin.Muted)
                ], kopf: false);
            }

            // Clipping keeps the striped bands inside the rounded outer corners.
            ansicht.Children.Add(new Border
            {
                BorderBrush = Skin.BorderSoft, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                ClipToBounds = true,
                Child = tabelle
            });
            return ansicht;
        }

        // Card layout: one card per device, in the same sorted order as the table.
        foreach (var g in sortiert)
        {
            var karte = new StackPanel { Spacing = 5 };
            var name = Text(g.Name, true, null);
            name.FontSize = 16;
            var namenskopf = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    Uebersicht.Geraetevorschau(g, 56, 32, Stretch.Uniform),
                    name
                }
            };
            // Centres the name against the preview image beside it.
            name.VerticalAlignment = VerticalAlignment.Center;
            karte.Children.Add(namenskopf);
            karte.Children.Add(MitSymbol("M3.5,6.5 H20.5 V17.5 H3.5 Z M7.5,12 H15.5 M12.5,9 L15.5,12 L12.5,15",
                Skin.Muted, Text(Sprache.T("Kennung") + ": " + Uebersicht.Gruppiert(g.Kennung), false, Skin.Muted)));
            karte.Children.Add(MitSymbol(
                "M12,3.5 A8.5,8.5 0 1 1 11.99,3.5 Z M12,7.5 V12 L15,14",
                g.Online ? Skin.Success : Skin.Subtle, Text(Zustand(g), false,
                g.Online ? Skin.Success : Skin.Subtle)));
            // The version line is left out entirely when the device reports no version.
            if (g.Fassung.Length > 0)
                karte.Children.Add(MitSymbol(
                    "M5.6,4 H8.4 A1.6,1.6 0 0 1 10,5.6 V8.4 A1.6,1.6 0 0 1 8.4,10 H5.6 A1.6,1.6 0 0 1 4,8.4 V5.6 "
                    + "A1.6,1.6 0 0 1 5.6,4 Z M14,7 A3,3 0 1 0 20,7 A3,3 0 1 0 14,7 Z M5.6,14 H8.4 A1.6,1.6 0 0 1 "
                    + "10,15.6 V18.4 A1.6,1.6 0 0 1 8.4,20 H5.6 A1.6,1.6 0 0 1 4,18.4 V15.6 A1.6,1.6 0 0 1 5.6,14 Z "
                    + "M15.6,14 H18.4 A1.6,1.6 0 0 1 20,15.6 V18.4 A1.6,1.6 0 0 1 18.4,20 H15.6 A1.6,1.6 0 0 1 14,18.4 V15.6 A1.6,1.6 0 0 1 15.6,14 Z",
                    Skin.Muted, Text(Sprache.T("Fassung {0}", g.Fassung), false, Skin.Muted)));
            // Ein auffälliger Wert steht mit Schild und Text – Farbe allein trägt die Warnung nicht.
            var qualitaet = string.Join(" · ",
                new[] { g.Qualitaet, g.Info }.Where(t => !string.IsNullOrWhiteSpace(t)));
            // The line is shown only when Qualitaet or Info holds text; its shield and text turn
            // to the warning brush when the quality is flagged.
            if (qualitaet.Length > 0)
                karte.Children.Add(MitSymbol(
                    "M12,3 L19,6 V11 C19,15.5 16,19 12,21 C8,19 5,15.5 5,11 V6 Z M9.5,12 L11.3,13.8 L14.8,10.2",
                    g.QualitaetAuffaellig ? Skin.Warning : Skin.Subtle,
                    Text(qualitaet, false, g.QualitaetAuffaellig ? Skin.Warning : Skin.Subtle)));
            // Devices without a host id get no update row, matching the empty cell in the table.
            if (g.HostId.Length > 0)
                karte.Children.Add(Hostzeile(g.HostId).Ansicht);
            ansicht.Children.Add(Einstellungskarte(karte));
        }

        // This block runs only in preview mode with ELVAVIK_AKTUALISIERUNGSBILD set to exactly
        // "1", and only on phones, because the desktop branch has already returned.
        if (Vorschau && Environment.GetEnvironmentVariable("ELVAVIK_AKTUALISIERUNGSBILD") == "1")
        {
            // Zustände nur zur Darstellungsprobe.
            var staende = new[] { "Aktuell", "Bereit nach Sitzungsende", "Eigener Aktualisierungsweg", "Offline", "Nicht bestätigt" };
            // Advances only for online hosts, so those cycle through the first three states in
            // turn (first, second, third, then the first again) while offline hosts always show
            // "Offline".
            int zaehler = 0;
            foreach (var g in sortiert.Where(g => g.HostId.Length > 0))
                Hostzeile(g.HostId).Setze(g.Online ? staende[zaehler++ % 3] : "Offline", details: null);
        }

        // Auf dem Smartphone steht die Überschrift im festen Kopf.
        titel.IsVisible = Desktop;
        // The phone page is wrapped in a fixed header that carries the page heading, which is why
        // the in-list title was hidden just above.
        return Desktop ? ansicht : FesterEinstellungskopf(ansicht, Einstellungskopf(Sprache.T("Geräteverwaltung"), true, 24));
    }

    /// <summary>
    /// Builds the unlock banner hidden by default; the caller must set IsVisible to show it.
    /// Clicking the button invokes senden.
    /// </summary>
    private static Border Sperrschild(Action senden)
    {
        var schaltflaeche = new Button
        {
            Content = DesktopText("T.Sperrschild.Entsperren"),
            Background = Skin.Action,
            Foreground = Skin.OnAction,
            FontWeight = FontWeight.SemiBold,
            FontSize = 14,
            Padding = new Thickness(14, 8),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        ToolTip.SetTip(schaltflaeche, DesktopText("T.Sperrschild.Entsperren.Hinweis"));
        AvaloniaAutomation.SetName(schaltflaeche, DesktopText("T.Sperrschild.Entsperren"));
        schaltflaeche.Click += delegate { senden(); };
        // Docked right and added first, so the text stack, as the last child, fills the remaining
        // width to its left.
        DockPanel.SetDock(schaltflaeche, Dock.Right);
        return new Border
        {
            IsVisible = false,
            Background = Skin.Panel,
            BorderBrush = Skin.Action,
            BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(14, 8),
            Child = new DockPanel
            {
                Children =
                {
                    schaltflaeche,
                    new StackPanel
                    {
                        Spacing = 2,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = DesktopText("T.Sperrschild.Titel"),
                                Foreground = Skin.Ink,
                                FontSize = 14,
                                FontWeight = FontWeight.SemiBold
                            },
                            new TextBlock
                            {
                                Text = DesktopText("T.Sperrschild.Unterzeile"),
                                Foreground = Skin.Muted,
                                FontSize = 12.5,
                                TextWrapping = TextWrapping.Wrap
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds the language and theme pickers side by side; changing either applies it at once.
    /// </summary>
    private Control Anmeldeoptionen()
    {
        var sprachen = new[]
        {
            ("", Sprache.T("Wie das System")), ("de", "Deutsch"), ("en", "English"), ("es", "Español"),
            ("fr", "Français"), ("it", "Italiano"), ("nl", "Nederlands"), ("pl", "Polski"), ("sv", "Svenska"),
            ("uk", "Українська")
        };
        // An empty code means follow the system. An unknown stored code gives index -1 from
        // FindIndex, which Math.Max turns into 0, the system entry.
        var sprache = new ComboBox
        {
            ItemsSource = sprachen.Select(s => s.Item2).ToArray(),
            SelectedIndex = Math.Max(0, Array.FindIndex(sprachen, s => s.Item1 == SpracheGewaehlt)),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinHeight = 44,
            FontSize = 14
        };
        var themen = new[] { (Skin.Schema.System, Sprache.T("Wie das System")), (Skin.Schema.Hell, Sprache.T("Hell")), (Skin.Schema.Dunkel, Sprache.T("Dunkel")), (Skin.Schema.Tuerkis, Sprache.T("Türkis")) };
        var thema = new ComboBox
        {
            ItemsSource = themen.Select(t => t.Item2).ToArray(),
            SelectedIndex = Array.FindIndex(themen, t => t.Item1 == _schema),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinHeight = 44,
            FontSize = 14
        };
        AvaloniaAutomation.SetName(sprache, Sprache.T("Sprache"));
        AvaloniaAutomation.SetName(thema, Sprache.T("Darstellung"));
        // In preview mode the language is applied but not written to disk; Sprache.Neu switches
        // the texts before Zeige(-1) is called.
        sprache.SelectionChanged += delegate
        {
            if (sprache.SelectedIndex < 0)
                return;
            var k = sprachen[sprache.SelectedIndex].Item1;
            if (!Vorschau)
                SpracheGewaehlt = k;
            Sprache.Neu(k);
            Zeige(-1);
        };
        // On desktop the choice goes to DesktopSchemaWaehlen and nothing else. In preview only the
        // field is changed and applied, without calling SetzeSchema.
        thema.SelectionChanged += delegate
        {
            if (thema.SelectedIndex < 0)
                return;
            var schema = themen[thema.SelectedIndex].Item1;
            if (Desktop)
            {
                DesktopSchemaWaehlen(schema);
                return;
            }
            if (Vorschau)
            {
                _schema = schema;
                WendeSchemaAn();
            }
            else
                SetzeSchema(schema);
        };
        var sprachfeld = new StackPanel { Spacing = 4, Children = { Werkzeugtext(Sprache.T("Sprache")), sprache } };
        var themafeld = new StackPanel { Spacing = 4, Children = { Werkzeugtext(Sprache.T("Darstellung")), thema } };
        var zeile = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 10,
            Children = { sprachfeld, themafeld }
        };
        // The language field stays in column 0 by default; the theme field goes to the second of
        // the two equal columns.
        themafeld.SetValue(Grid.ColumnProperty, 1);

        return zeile;
    }

    /// <summary>
    /// Must be assigned before DesktopStartbereich runs, since that method reads its settings and
    /// error flag directly.
    /// </summary>
    public static IDesktopStartEinstellungen? DesktopStart { get; set; }

    /// <summary>
    /// Builds the card with the two start switches. Each switch reads and writes DesktopStart
    /// through the lambdas passed to it.
    /// </summary>
    private Control DesktopStartbereich()
    {
        var start = DesktopStart;
        var meldung = new TextBlock
        {
            Foreground = Skin.Warning,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        // Reflects the error flag only as it stands when the card is built; later failures are
        // shown through the switches, as noted below.
        meldung.IsVisible = start.Speicherfehler;
        meldung.Text = start.Speicherfehler
            ? Sprache.T("Die Starteinstellungen konnten nicht gelesen oder gespeichert werden. Bitte erneut versuchen.")
            : "";

        // Each switch shows a failed save in meldung.
        Control Startschalter(string titel, string info, Func<bool> lies, Action<bool> setze) => StarteinstellungZeile(meldung, titel, info, lies, setze);

        var bereich = new StackPanel { Spacing = 10 };
        bereich.Children.Add(new TextBlock
        {
            Text = Sprache.T("Start und Schließen"),
            Foreground = Skin.Ink,
            FontSize = 17,
            FontWeight = FontWeight.SemiBold
        });
        bereich.Children.Add(Startschalter(Sprache.T("Beim Anmelden starten"),
            Sprache.T("elvavik startet im Hintergrund, wenn du dich am Rechner anmeldest."),
            () => start.BeimAnmeldenStarten, an => start.BeimAnmeldenStarten = an));
        bereich.Children.Add(Startschalter(Sprache.T("Im Hintergrund weiterlaufen"),
            Sprache.T("Beim Schließen bleiben Schutzengel-Alarme aktiv. Beenden ist über das elvavik-Symbol möglich."),
            () => start.ImHintergrundWeiterlaufen, an => start.ImHintergrundWeiterlaufen = an));
        bereich.Children.Add(meldung);
        return Einstellungskarte(bereich);
    }

    /// <summary>
    /// Computed on every read from the current language code, so it follows a language change
    /// without a rebuild.
    /// </summary>
    private static string Anleitung => HilfeAdresse(Sprache.Kuerzel);

    /// <summary>
    /// Die Hilfeseite je Sprachzweig; Deutsch, Wien und ohne Kürzel führen zur gemeinsamen Seite.
    /// </summary>
    internal static string HilfeAdresse(string kuerzel) =>
        kuerzel is "de" or "wien" or "" ? "https://support.example/hilfe" : "https://support.example/" + kuerzel + "/hilfe";

    /// <summary>
    /// Marker files lie directly in the local application data folder, prefixed "elvavik-".
    /// </summary>
    private static string Schalterdatei(string name) => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "elvavik-" + name);

    /// <summary>
    /// Ob ein Schalter an ist: ohne die Datei „…-aus“ ist er an.
    /// </summary>
    private static bool SchalterAn(string name)
    {
        // The switch counts as on unless its "-aus" marker file exists; for example, "ablage" is
        // off only while the marker ending in "ablage-aus" is present.
        try
        {
            return !File.Exists(Schalterdatei(name + "-aus"));
        }
        catch (IOException)
        {
            // If the check fails with an I/O error, the switch is reported as on, its default.
            return true;
        }
    }

    /// <summary>
    /// Turning a switch on deletes its marker, and File.Delete does not throw when the file is
    /// already gone. Turning it off creates the folder if needed and writes the marker; its "aus"
    /// content is not read back, since only existence counts.
    /// </summary>
    private static void SetzeSchalter(string name, bool an)
    {
        try
        {
            var datei = Schalterdatei(name + "-aus");
            if (an)
                File.Delete(datei);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
                File.WriteAllText(datei, "aus");
            }
        }
        catch (IOException fehler)
        {
            // I/O errors are only logged, and only when Protokoll is set; the switch keeps its
            // previous state.
            Protokoll?.Invoke("Schalter " + name + ": " + fehler.Message);
        }
    }

    /// <summary>
    /// Both read the file system on each access, so a change by SetzeSchalter shows on the next
    /// read.
    /// </summary>
    private static bool ChatHinweisAn => SchalterAn("chathinweis");
    private static bool AblageAbgleichAn => SchalterAn("ablage");

    /// <summary>
    /// Die gewählte Sprache, in einer eigenen Schalterdatei abgelegt. Leer heißt wie das System.
    /// </summary>
    internal static string SpracheGewaehlt
    {
        get
        {
            try
            {
                // The stored code is trimmed, so a trailing newline in the file does not break the
                // match with the picker's codes.
                return File.Exists(Schalterdatei("sprache"))
                    ? File.ReadAllText(Schalterdatei("sprache")).Trim()
                    : "";
            }
            catch (IOException)
            {
                // An unreadable file falls back to the system language.
                return "";
            }
        }
        set
        {
            try
            {
                // Clearing the choice deletes the file, so the getter returns "" again.
                if (string.IsNullOrEmpty(value))
                    File.Delete(Schalterdatei("sprache"));
                else
                    File.WriteAllText(Schalterdatei("sprache"), value);
            }
            catch (IOException fehler)
            {
                // Write failures are logged when Protokoll is set; the previously stored language
                // stays in effect.
                Protokoll?.Invoke("Sprache: " + fehler.Message);
            }
        }
    }
}
