/*
 * Builds the desktop settings view: a header row, a fixed-width left column of section buttons,
 * and a scrollable content area for the selected section. DesktopEinstellungen maps
 * _einstellungenReiter to a position in DesktopAbschnitte, highlights that button and asks
 * DesktopEinstellungsinhalt for the content at that position. That content either reuses the phone
 * settings through FuegeEinstellungenAn or assembles desktop cards, each framed by DesktopKarte.
 * The language list, the scrolling credits and the storage-folder card keep their state in
 * closures and write shared members such as SpracheGewaehlt and Ablageordner. When Vorschau is
 * set, the language is not stored, the credits timer is not started and the folder buttons do
 * nothing.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>
    /// Desktop: links die Reiter der Einstellungsabschnitte, rechts der Inhalt
    /// des gewählten Abschnitts, darüber der Dialogkopf.
    /// </summary>
    Control DesktopEinstellungen()
    {
        // Array.IndexOf returns -1 when the tab value is not in DesktopAbschnitte. From here on
        // markiert indexes DesktopAbschnittNamen, DesktopAbschnittSymbole and
        // DesktopAbschnittHinweise, and it is also the section number given to
        // DesktopEinstellungsinhalt.
        int markiert = System.Array.IndexOf(DesktopAbschnitte, _einstellungenReiter);
        // Unbekannter Reiter: 8 und 9 landen auf Abschnitt 7, alles andere auf 0.
        if (markiert < 0)
            markiert = _einstellungenReiter is 8 or 9 ? 7 : 0;
        var navi = new StackPanel { Spacing = 4, Margin = new Thickness(10, 18) };
        for (int i = 0; i < DesktopAbschnitte.Length; i++)
        {
            // The loop variable is copied so each click handler keeps its own index; a lambda
            // capturing i itself would see the value left after the loop, which is past the end of
            // DesktopAbschnitte.
            int n = i;
            // A click reopens the settings with the section's tab value from DesktopAbschnitte,
            // not with the position i.
            var knopf = DesktopKnopf(Sprache.T(DesktopAbschnittNamen[i]), DesktopAbschnittSymbole[i], () => DesktopEinstellungenOeffnen(DesktopAbschnitte[n]));
            knopf.HorizontalAlignment = HorizontalAlignment.Stretch;
            knopf.HorizontalContentAlignment = HorizontalAlignment.Left;
            // Only the selected button gets the action colours; the others keep the look
            // DesktopKnopf gives them.
            if (i == markiert)
            {
                knopf.Background = Skin.Action;
                knopf.Foreground = Skin.OnAction;
                // Symbolpfade in der Schriftfarbe des markierten Reiters zeichnen.
                if (knopf.Content is Panel knopfinhalt)
                    foreach (var pfad in knopfinhalt.Children.OfType<global::Avalonia.Controls.Shapes.Path>())
                        pfad.Stroke = Skin.OnAction;
            }
            navi.Children.Add(knopf);
        }
        var aktuell = Sprache.T(DesktopAbschnittNamen[markiert]);
        // If a separate settings window exists, the close button closes it; without one, it calls
        // ReiterGewaehlt(0) instead.
        var kopf = DesktopDialogkopf(Sprache.T("Einstellungen"), () => { var f = _desktopEinstellungsfenster; if (f is not null) f.Close(); else ReiterGewaehlt(0); },
                                     DesktopText(DesktopAbschnittHinweise[markiert]));

        var inhalt = new StackPanel { Spacing = 18, Margin = new Thickness(24) };
        inhalt.Children.Add(Titel(aktuell));
        inhalt.Children.Add(DesktopEinstellungsinhalt(markiert));
        // The navigation column is fixed at 208 units wide, and the content column takes the
        // remaining width.
        var teile = new Grid { ColumnDefinitions = new ColumnDefinitions("208,*") };
        teile.Children.Add(new Border { Background = Skin.Panel, Child = new ScrollViewer { Content = navi } });
        var innen = new ScrollViewer { Content = inhalt };
        Grid.SetColumn(innen, 1);
        teile.Children.Add(innen);
        // The header stays in row 0, the default row, with automatic height, while the split view
        // fills the rest of the height in row 1.
        Grid.SetRow(teile, 1);
        return new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Background = Skin.Paper,
                          Children = { kopf, teile } };
    }

    /// <summary>Desktop: der Inhalt eines Einstellungsabschnitts.</summary>
    Control DesktopEinstellungsinhalt(int abschnitt)
    {
        var teile = new StackPanel { Spacing = 16 };
        // Adds the phone settings content of tab n.
        void FuegeReiterAn(int n) => FuegeEinstellungenAn(n, teile);
        // Sections map unevenly onto phone tabs: 0 to tab 0, 2 to tab 1 (plus tab 5 when
        // AppSymbolSetzen is set), 3 to tab 2, and 6 to tab 3. Sections 1, 4, 5 and 7 are built
        // from desktop cards, and any other number leaves the panel empty.
        switch (abschnitt)
        {
            case 0:
                FuegeReiterAn(0);
                teile.Children.Add(Abmeldeknopf());
                break;
            case 1: // Sprache
                // The start area is added only when DesktopStart is set.
                if (DesktopStart is not null)
                    teile.Children.Add(DesktopStartbereich());
                teile.Children.Add(DesktopSprachkarte());
                teile.Children.Add(DesktopKarte(Sprache.T("Benachrichtigungen"), "Hinweis", Benachrichtigungsbereich()));
                break;
            case 2:
                FuegeReiterAn(1);
                if (AppSymbolSetzen is not null)
                    FuegeReiterAn(5);
                break;
            case 3:
                FuegeReiterAn(2);
                break;
            case 4:
                teile.Children.Add(DesktopKarte(Sprache.T("Sitzung"), "Bildschirm", Werkzeugtext(DesktopText("T.Ein.Sitzung.Erklaerung"))));
                // The switch starts from AblageAbgleichAn, and each change is written through
                // SetzeSchalter under the key "ablage".
                teile.Children.Add(DesktopKarte(Sprache.T("Ablage"), "Ordner", Schalterzeile(Sprache.T("Zwischenablage automatisch abgleichen"), Sprache.T("Kopierter Text geht während einer Sitzung von selbst hin und her."), AblageAbgleichAn, an => SetzeSchalter("ablage", an))));
                teile.Children.Add(Lizenzbereich());
                break;
            case 5: // Ablage (Zielordner)
                teile.Children.Add(DesktopDateieinstellungen());
                break;
            case 6:
                FuegeReiterAn(3);
                break;
            case 7: // eine Seite: Ueber + Hilfe & Kontakt + Datenschutz + Lizenzen
                teile.Children.Add(DesktopKarte(DesktopText("T.Ein.Ueber"), "Hinweis", new StackPanel { Spacing = 10, Children = { new Border { Background = Skin.Brand, Padding = new Thickness(12), Child = DesktopMarke() }, Fusszeile() } }));
                teile.Children.Add(DesktopKarte(Sprache.T("Hilfe & Kontakt"), "Hilfe", Hilfebereich()));
                teile.Children.Add(DesktopKarte(Sprache.T("Datenschutz"), "Schloss", Datenschutzbereich()));
                teile.Children.Add(DesktopKarte(F("lizenzen"), "Hinweis", new StackPanel { Spacing = 10, Children = { Werkzeugtext(DesktopText("T.Ein.LizenzText")), Lizenzbereich() } }));
                teile.Children.Add(DesktopAbspann());
                break;
        }
        return teile;
    }

    /// <summary>
    /// Sprachwahl als Liste; sie schaltet ohne Neustart um (Vorschau: die gewählte
    /// Sprache wird nicht gemerkt). Namen unübersetzt.
    /// </summary>
    Control DesktopSprachkarte()
    {
        // Namen unübersetzt; '' steht für "wie das System".
        (string Code, string Name)[] sprachen = { ("", Sprache.T("Wie das System")), ("de", "Deutsch"), ("en", "English"), ("es", "Español"), ("fr", "Français"), ("it", "Italiano"), ("nl", "Nederlands"), ("pl", "Polski"), ("sv", "Svenska"), ("uk", "Українська"), ("wien", "Weanerisch") };
        // FindIndex returns -1 for a SpracheGewaehlt code that is not in the list, and Math.Max
        // turns that into entry 0, the system-default entry.
        var sprache = new ComboBox { ItemsSource = sprachen.Select(s => s.Name).ToArray(), MinHeight = 44, HorizontalAlignment = HorizontalAlignment.Stretch,
                                   SelectedIndex = Math.Max(0, Array.FindIndex(sprachen, s => s.Code == SpracheGewaehlt)) };
        AutomationProperties.SetName(sprache, Sprache.T("Sprache"));
        sprache.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the selection is cleared, which would otherwise index
            // outside the array.
            if (sprache.SelectedIndex < 0) return;
            string code = sprachen[sprache.SelectedIndex].Code;
            // Im Vorschaulauf bleibt die gewählte Sprache unangetastet.
            if (!Vorschau) SpracheGewaehlt = code;
            // Sprache.Neu changes what later Sprache.T calls return. The steps below rebuild the
            // header and the pages so they pick up the new texts.
            Sprache.Neu(code);
            // Den Avatar-Text aus seinem bisherigen Halter lösen, bevor der Kopf neu gebaut wird.
            if (_avatarText.Parent is ContentControl zi) zi.Content = null;
            Kopf();
            // The main window behind the settings window follows the new language too.
            if (_desktopEinstellungsfenster is not null) Zeige(_reiter);
            // Zeige(3) runs in every case, and it runs last, after any redraw of the main window's
            // current tab.
            Zeige(3);
        };
        return DesktopKarte(Sprache.T("Sprache"), "Hinweis", new StackPanel { Spacing = 12, Children = { Werkzeugtext(DesktopText("T.Ein.Sprache.Erklaerung")), sprache } });
    }

    /// <summary>
    /// T.Ueber.Abspann: Rollcredits unter der Marke — Idee, Abhängigkeiten, Dank
    /// (T.Abspann.*) — langsam von unten nach oben; Zeiger drauf hält an.
    /// </summary>
    Control DesktopAbspann()
    {
        (string Schluessel, string Wert)[] rollen = { ("T.Abspann.Idee", "Erika Beispiel · Musterdorf"),
            ("T.Abspann.Video", "OpenH264 Video Codec provided by Cisco Systems, Inc."),
            ("T.Abspann.Netz", "WebRTC · SIPSorcery · coturn"), ("T.Abspann.Oberflaeche", ".NET · Avalonia"),
            ("T.Abspann.Server", "ASP.NET Core · SignalR · SQLite"), ("T.Abspann.Bilder", "Android robot: Google, CC BY 3.0 · Tux: Larry Ewing, The GIMP"),
            ("T.Abspann.Dank", DesktopText("T.Abspann.Dank.Wer")) };
        // Each entry adds two centred lines: a small subtle caption looked up from its key, then
        // the larger value, with a 14-unit bottom margin between entries.
        var text = new StackPanel { Spacing = 8 };
        foreach (var (schluessel, wert) in rollen)
        {
            text.Children.Add(new TextBlock { Text = DesktopText(schluessel), Foreground = Skin.Subtle, FontSize = 12, TextAlignment = TextAlignment.Center });
            text.Children.Add(new TextBlock { Text = wert, Foreground = Skin.Ink, FontSize = 14, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
        }
        // Moving the text through a TranslateTransform shifts it on screen without a new layout
        // pass on each frame.
        var verschiebung = new global::Avalonia.Media.TranslateTransform(); text.RenderTransform = verschiebung;
        // The 180-unit-high canvas clips the text, so only the band inside it is visible.
        var buehne = new Canvas { Height = 180, ClipToBounds = true };
        buehne.Children.Add(text);
        // Breite erst, wenn die Bühne eine hat.
        buehne.SizeChanged += (_, e) => text.Width = e.NewSize.Width;
        // A 33 ms interval gives about 30 ticks per second.
        var uhr = new global::Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        var zeit = System.Diagnostics.Stopwatch.StartNew();
        double y = 54;
        uhr.Tick += (_, _) =>
        {
            // The stopwatch restarts on every tick, including paused ones, so resuming does not
            // jump. The 0.1 s cap limits a late tick to a 2.2-unit step.
            double dt = Math.Min(0.1, zeit.Elapsed.TotalSeconds); zeit.Restart();
            if (buehne.IsPointerOver || buehne.IsKeyboardFocusWithin) return; // Zeiger hält an, Tastatur auch (Barrierefreiheit)
            // The speed is 22 units per second, about 0.73 per tick. Starting at y = 54, text 400
            // units high has fully left the top after (54 + 400) / 22 ≈ 20.6 s and then starts
            // again at 54.
            y -= 22 * dt; if (y < -text.Bounds.Height) y = 54;
            verschiebung.Y = y;
        };
        // The timer runs only while the canvas is in the visual tree. Restarting the stopwatch
        // keeps the first dt from counting the time spent detached.
        buehne.AttachedToVisualTree += (_, _) => { zeit.Restart(); if (!Vorschau) uhr.Start(); };
        buehne.DetachedFromVisualTree += (_, _) => uhr.Stop();
        return DesktopKarte(DesktopText("T.Ueber.Abspann"), "Hinweis", buehne);
    }

    /// <summary>
    /// Desktop: eingerahmte Karte mit Symbol und Titel über dem Inhalt.
    /// </summary>
    static Border DesktopKarte(string titel, string symbol, Control inhalt)
    {
        // The title row holds a 20-unit symbol in the action colour with the wrapped title beside
        // it, and the content sits below; Karte adds the frame.
        var karte = new StackPanel { Spacing = 14, Children =
        {
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children =
            {
                DesktopSymbole.Zeichne(symbol, Skin.Action, 20),
                new TextBlock { Text = titel, Foreground = Skin.Ink, FontSize = 17, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
            } },
            inhalt,
        } };
        return Karte(karte);
    }

    /// <summary>
    /// Desktop: der Zielordner der Ablage — anzeigen, neu wählen und öffnen.
    /// </summary>
    Control DesktopDateieinstellungen()
    {
        // The text box is read-only, so the path changes only through the folder picker below.
        var pfad = new TextBox { Text = Ablageordner, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 44 };
        AutomationProperties.SetName(pfad, DesktopText("T.Ein.Zielordner"));
        var meldung = Werkzeugtext("");
        // The real handler is asynchronous and attached through Click, so DesktopKnopf gets an
        // empty action.
        var waehlen = DesktopKnopf(DesktopText("T.Ein.OrdnerWaehlen"), "Ordner", () => { });
        waehlen.Click += async (_, _) =>
        {
            var speicher = TopLevel.GetTopLevel(waehlen)?.StorageProvider;
            // Vorschau: kein Dialog, es wird nichts gespeichert.
            if (speicher is null || Vorschau) return;
            try
            {
                // With a single selection, FirstOrDefault yields null when the picker returns no
                // folder.
                var wahl = (await speicher.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = DesktopText("T.Ein.Zielordner"), AllowMultiple = false })).FirstOrDefault();
                // TryGetLocalPath yields null for a folder without a local file-system path, which
                // is then treated like a cancel.
                var ordner = wahl?.TryGetLocalPath();
                if (ordner is null) return;                                   // Dialog abgebrochen: nichts ändert sich
                // The chosen path is stored as plain text. The parent directory is created first
                // because File.WriteAllText does not create directories.
                var satzdatei = Einstellungsdatei("elvavik-ablageordner");
                Directory.CreateDirectory(Path.GetDirectoryName(satzdatei));
                File.WriteAllText(satzdatei, ordner);
                // Memory and the display change only after the file write succeeds, so a failed
                // write leaves the previous folder in place.
                Ablageordner = ordner;
                pfad.Text = ordner;
                meldung.Text = DesktopText("T.Ein.ZielordnerGespeichert");
            }
            catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException)
            {
                meldung.Text = Sprache.T("Nicht gespeichert: {0}", fehler.Message);
            }
        };
        var oeffnen = DesktopKnopf(DesktopText("T.Ein.OrdnerOeffnen"), "Ordner", () => { });
        oeffnen.Click += async (_, _) =>
        {
            var fenster = Vorschau ? null : TopLevel.GetTopLevel(oeffnen);
            if (fenster is null) return;                           // Vorschau startet nichts
            try
            {
                // Der Ordner wird angelegt, falls er noch fehlt; ein bestehender bleibt unverändert.
                Directory.CreateDirectory(Ablageordner);
                // A false result means the system could not open the folder; only a message is
                // shown.
                if (!await fenster.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(Ablageordner)))
                    meldung.Text = Sprache.T("Nicht möglich");
            }
            // Fehlt der Ordner oder kann das System nichts starten, kommt eine Ausnahme statt false.
            catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                meldung.Text = Sprache.T("Nicht möglich") + ": " + fehler.Message;
            }
        };
        return DesktopKarte(DesktopText("T.Ein.Dateien.Hinweis"), "Ordner", new StackPanel { Spacing = 12, Children = { pfad, waehlen, oeffnen, meldung } });
    }

    /// <summary>
    /// Builds a header row with the title, plus an optional hint, on the left and a 48×48 close
    /// button on the right that calls the given action.
    /// </summary>
    static Control DesktopDialogkopf(string titel, Action schliessen, string hinweis = null)
    {
        var schliessenKnopf = new Button { Content = "×", FontSize = 26, Width = 48, Height = 48,
                                           Padding = new Thickness(0), Background = Brushes.Transparent,
                                           Foreground = Skin.Ink, BorderThickness = new Thickness(0),
                                           HorizontalContentAlignment = HorizontalAlignment.Center,
                                           VerticalContentAlignment = VerticalAlignment.Center };
        // The button shows only "×", so the accessible name and the tooltip carry its meaning.
        AutomationProperties.SetName(schliessenKnopf, Sprache.T("Schließen"));
        ToolTip.SetTip(schliessenKnopf, Sprache.T("Schließen"));
        schliessenKnopf.Click += (_, _) => schliessen();
        var kopf = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = { Titel(titel) } };
        // Without a hint, only the title appears.
        if (hinweis is not null) kopf.Children.Add(Werkzeugtext(hinweis));
        var zeile = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(24, 12), ColumnSpacing = 16, Children = { kopf } };
        Grid.SetColumn(schliessenKnopf, 1);
        zeile.Children.Add(schliessenKnopf);
        return zeile;
    }
}
