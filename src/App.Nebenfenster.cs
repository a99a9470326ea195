/*
 * Builds the desktop side windows and several pages of the app: a generic child window that closes
 * on Escape, an edit window and a connection-details window built on it, the device list with
 * search and a detail pane, a log page that shows the end of a log file, and the grouped settings
 * entries. DesktopDialoghoehe sizes each child window from the main window's height and the
 * screen's working area. The open edit and details windows are held in fields, so a second request
 * can reuse or replace them, and the edit window's Closed handler clears its fields. Row density
 * is read once from a settings file, then cached, and written back when it changes, except in
 * preview mode.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElvaVik.Probe;
namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>Erzeugt ein Nebenfenster zum Hauptfenster, das sich mit Escape schließt.</summary>
    private global::Avalonia.Controls.Window DesktopNebenfenster(global::Avalonia.Controls.Window haupt,
        string titel, global::Avalonia.Controls.Control inhalt, double breite = 592, double? hoehe = null)
    {
        // The working area is divided by Scaling to get device-independent units like ClientSize,
        // then 48 is taken off. Without a screen, the fallback is the client height, but at least
        // 600.
        var bildschirm = haupt.Screens.ScreenFromWindow(haupt);
        var platz = bildschirm != null ? bildschirm.WorkingArea.Height / bildschirm.Scaling - 48
            : Math.Max(600, haupt.ClientSize.Height);
        // With a 900 high main window, 1032 of room and no wish, the window gets 820 high, at
        // least 560 and at most 1032.
        var daten = DesktopDialoghoehe(haupt.ClientSize.Height, platz, hoehe);
        var fenster = new global::Avalonia.Controls.Window
        {
            Title = $"elvavik Support · {titel}",
            Width = breite, MinWidth = 480, MinHeight = daten.mindest,
            MaxHeight = daten.maxplatz, Height = daten.hoehe,
            Background = Skin.Paper, Content = inhalt, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The key is marked handled before closing, so Escape does not travel further in this
        // window.
        fenster.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            fenster.Close();
        };
        return fenster;
    }

    /// <summary>Höhe, Mindesthöhe und Höchsthöhe eines Nebenfensters aus der Höhe des Hauptfensters,
    /// dem Platz am Bildschirm und dem Wunschmaß.</summary>
    internal static (double hoehe, double mindest, double maxplatz) DesktopDialoghoehe(
        double haupt, double platz, double? wunsch)
    {
        // A room value that is NaN, infinite or not positive is replaced by 720. Because mindest
        // is min(560, verfuegbar), it never exceeds verfuegbar, so Math.Clamp never gets a minimum
        // above its maximum. Example: haupt 900, platz 500, no wish gives mindest 500 and
        // gewuenscht 820, which is clamped to 500.
        var verfuegbar = double.IsFinite(platz) && platz > 0 ? platz : 720.0;
        var mindest = Math.Min(560.0, verfuegbar);
        var gewuenscht = Math.Max(wunsch ?? 0,
            double.IsFinite(haupt) ? haupt - 80 : 560.0);
        return (Math.Clamp(gewuenscht, mindest, verfuegbar), mindest, verfuegbar);
    }

    /// <summary>Öffnet ein Bearbeitungsfenster am Desktop; ohne Desktop oder Hauptfenster false.</summary>
    private bool DesktopBearbeitungsfenster(global::Avalonia.Controls.Control inhalt, string titel)
    {
        // The host window is looked up from _desktopReiter when set, otherwise from _rahmen. The
        // method reports false when not on desktop or when that top level is not a Window.
        if (!Desktop || TopLevel.GetTopLevel(_desktopReiter ?? (Visual)_rahmen)
            is not global::Avalonia.Controls.Window haupt)
            return false;
        var gehalt = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Background = Skin.Paper };
        // The window is created before the header is added because the header's close action needs
        // the window reference.
        var fenster = DesktopNebenfenster(haupt, titel, gehalt);
        gehalt.Children.Add(DesktopDialogkopf(titel, () => fenster.Close()));
        var scroll = new global::Avalonia.Controls.ScrollViewer
        {
            Content = new Border { Padding = new Thickness(24, 0, 24, 24), Child = inhalt },
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scroll, 1); gehalt.Children.Add(scroll);
        _desktopBearbeitungsfenster = fenster;
        // The field holds this exact delegate instance. The Closed handler compares against it, so
        // closing an older window does not clear the fields of a newer edit window opened since.
        Action zu = () => fenster.Close();
        _bearbeitungsfensterZu = zu;
        fenster.Closed += (_, _) =>
        {
            if (_bearbeitungsfensterZu == zu) _bearbeitungsfensterZu = null;
            if (_desktopBearbeitungsfenster == fenster) _desktopBearbeitungsfenster = null;
        };
        fenster.Show(haupt);
        return true;
    }


    /// <summary>Menü zur Gruppenwahl eines Geräts; leere Gruppen stehen mit in der Liste.</summary>
    private MenuItem DesktopGruppenmenue(Geraetezeile g)
    {
        // The menu can be used in preview, or when a catalog is loaded and the device has a
        // non-empty HostId.
        var menue = new MenuItem { Header = Sprache.T("Gruppe"),
            Icon = Symbol.Zeichne(SymGruppe, Skin.Ink, 16, 1.7), IsEnabled = Vorschau || _katalog != null && g.HostId.Length > 0 };
        // The empty string stays first as the "no group" entry. The filter, case-insensitive
        // de-duplication and culture sort apply only to the empty groups and device groups that
        // follow it, so a name that differs only in case appears once, in its first spelling.
        foreach (var gruppe in new[] { "" }.Concat(Uebersicht.LeereGruppen
            .Concat((_geraete ?? Array.Empty<Geraetezeile>()).Select(x => x.Gruppe)).Where(n => n.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase)))
        {
            var punkt = new MenuItem { Header = gruppe.Length == 0 ? Sprache.T("Keine Gruppe") : gruppe,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = string.Equals(gruppe, g.Gruppe, StringComparison.CurrentCultureIgnoreCase) };
            punkt.Click += (_, _) => GruppeSetzen(menue, g, gruppe);
            menue.Items.Add(punkt);
        }
        return menue;
    }

    /// <summary>Öffnet die Verbindungsdetails am Desktop als Nebenfenster; ein schon offenes Fenster wird
    /// nur aktiviert. Die Werte werden jede Sekunde neu gelesen.</summary>
    private void DesktopVerbindungsdetails()
    {
        // Only one details window exists at a time. A second call just brings the open one to the
        // front.
        if (_desktopVerbindungsfenster is { } vorhanden)
        {
            vorhanden.Activate();
            return;
        }
        if (TopLevel.GetTopLevel(_rahmen) is not global::Avalonia.Controls.Window haupt) return;
        var gehalt = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        var fenster = DesktopNebenfenster(haupt, DesktopText("T.Details.Titel"), gehalt, 620);
        _desktopVerbindungsfenster = fenster;
        var inhalt = new StackPanel { Spacing = 14, Margin = new Thickness(24, 0, 24, 24) };
        // The helper object holds the window, the content panel, the app and a fresh Empfangsraten
        // measurement. The close action, timer tick and Closed handler all go through it.
        var d = new VerbindungsdetailsFenster { fenster = fenster, inhalt = inhalt, app = this, messung = new Empfangsraten() };
        gehalt.Children.Add(DesktopDialogkopf(DesktopText("T.Details.Titel"), d.Schliesse));

        var scroll = new global::Avalonia.Controls.ScrollViewer { Content = inhalt,
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Grid.SetRow(scroll, 1); gehalt.Children.Add(scroll);
        d.weg = d.Zeile(DesktopText("T.Details.Anbindung"));
        d.kandidaten = d.Zeile(Sprache.T("Netzwerkkandidaten"));
        d.rate = d.Zeile(Sprache.T("Empfangsrate"));
        d.fps = d.Zeile(Sprache.T("Empfangene Bilder"));
        d.aufloesung = d.Zeile(DesktopText("T.Details.Aufloesung"));
        d.codec = d.Zeile(Sprache.T("Bildformat"));
        d.dauer = d.Zeile(DesktopText("T.Verlaufdetail.Dauer"));
        d.luecken = d.Zeile(Sprache.T("Erkannte Paketlücken"));
        inhalt.Children.Add(Werkzeugtext(Sprache.T("Die Raten werden hier gemessen. Nicht verfügbare Werte bleiben offen.")));
        d.takt = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        d.takt.Tick += d.BeiTakt;
        fenster.Closed += d.BeiGeschlossen;
        // Values are filled once before Show, so the window does not open empty. Then the
        // one-second timer starts refreshing them.
        d.Aktualisiere();
        fenster.Show(haupt);
        d.takt.Start();
    }

    /// <summary>
    /// The filter selects online, offline, favourites or a group, and any other value keeps every
    /// device. For "gruppe:Büro", filter[7..] is "Büro", matched case-insensitively. A search
    /// matches the name case-insensitively, or the Kennung exactly after spaces are removed, so
    /// "123 456 789" finds "123456789". An empty search keeps all devices. The sequence is lazy and
    /// re-evaluates on each enumeration.
    /// </summary>
    internal static IEnumerable<Geraetezeile> DesktopGefiltert(IEnumerable<Geraetezeile> geraete,
        string filter, string suche)
        => geraete
            .Where(g => filter switch
            {
                "online" => g.Online,
                "offline" => !g.Online,
                "favoriten" => g.Favorit,
                _ when filter.StartsWith("gruppe:", StringComparison.Ordinal) =>
                    string.Equals(g.Gruppe, filter[7..], StringComparison.CurrentCultureIgnoreCase),
                _ => true
            })
            .Where(g => suche.Length == 0
                || g.Name.Contains(suche, StringComparison.CurrentCultureIgnoreCase)
                || g.Kennung.Contains(suche.Replace(" ", ""), StringComparison.Ordinal));

    /// <summary>
    /// Lays out the search field with its connect-by-ID action beside it and the scrolling list
    /// below, plus a detail border in the second column that starts hidden. Geraetelistenanzeige
    /// holds the shared rows, controls and handlers.
    /// </summary>
    private Control DesktopGeraeteliste()
    {
        var suche = Feld(Sprache.T("Gerät oder ID suchen")); suche.Text = _desktopSuche;
        var liste = new StackPanel { Spacing = 1 };
        var details = new Border { Name = "Geraetedetails", Background = Skin.Panel, Padding = new Thickness(18),
            BorderBrush = Skin.BorderSoft, BorderThickness = new Thickness(1, 0, 0, 0), IsVisible = false };
        var raster = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        var zeilen = new List<(Geraetezeile g, Aktionsflaeche a)>();
        var aktion = VerbindenMitKennung(suche);
        var anzeige = new Geraetelistenanzeige { app = this, zeilen = zeilen, liste = liste, details = details, suche = suche, aktion = aktion, raster = raster };
        suche.TextChanged += anzeige.SucheGeaendert;
        aktion.VerticalAlignment = VerticalAlignment.Top;
        var links = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        suche.MaxWidth = 420; suche.HorizontalAlignment = HorizontalAlignment.Left; suche.VerticalAlignment = VerticalAlignment.Top;
        links.Children.Add(suche);
        Grid.SetColumn(aktion, 1); links.Children.Add(aktion);
        links.RowDefinitions = new RowDefinitions("Auto,Auto"); links.RowSpacing = 8;
        var listenspalte = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 12 };
        listenspalte.Children.Add(links);
        listenspalte.SizeChanged += anzeige.ListengroesseGeaendert;
        listenspalte.Children.Add(new ScrollViewer { Content = liste });
        // Children[1] is the ScrollViewer just added, placed in the row that takes the remaining
        // height.
        Grid.SetRow(listenspalte.Children[1], 1);
        raster.Children.Add(listenspalte);
        Grid.SetColumn(details, 1);
        raster.Children.Add(details);
        raster.SizeChanged += (_, _) =>
        {
            if (raster.IsEffectivelyVisible != true || raster.ColumnDefinitions == null) return;
            // A width of 0, before layout has measured the grid, does not count as narrow.
            var schmal = raster.Bounds.Width > 0 && raster.Bounds.Width < BreiteSchmal;
            var offen = _desktopDetailsAn && _desktopAuswahl != null;
            // When the grid shrinks below BreiteSchmal while details are shown for a selected
            // device, details are switched off and redrawn, so the list keeps the narrow space.
            if (schmal && offen) { _desktopDetailsAn = false; anzeige.DetailsAnzeigen(); }
        };
        raster.SizeChanged += anzeige.RastergroesseGeaendert;
        anzeige.Anzeigen();
        return raster;
    }

    /// <summary>True, wenn die Quelle ein Knopf ist oder in einem Knopf liegt.</summary>
    private static bool IstKnopf(Control? quelle)
    {
        // Walks up through Parent until the chain ends, so a click on text or an icon inside a
        // Button still counts as the button.
        for (var ebene = quelle; ebene != null; ebene = ebene.Parent as Control)
            if (ebene is Button) return true;
        return false;
    }

    /// <summary>Breite des Verbinden-Felds: gemessene Textbreite plus Innenraum, mindestens 164 Pixel.</summary>
    internal static double DesktopVerbindenBreite
    {
        get
        {
            // Each read builds and measures a fresh TextBlock, so the width follows the current
            // language text. Example: a text 100.3 wide gives ceil 101 + 52 = 153, which is raised
            // to 164.
            var probe = new TextBlock { Text = Sprache.T("Einmal verbinden"), FontSize = 14, FontWeight = FontWeight.Normal };
            probe.Measure(global::Avalonia.Size.Infinity);
            return Math.Max(164, Math.Ceiling(probe.DesiredSize.Width) + 52);
        }
    }

    private void DesktopNeueGruppe()
    {
        // Nothing opens while navigation is not allowed.
        if (NavigationFreigegeben)
            Gruppenfenster(null);
    }

    public static string? DesktopProtokolldatei { get; set; }

    /// <summary>Die letzten Zeilen der Protokolldatei, gelesen aus höchstens ihren letzten 64 KiB.</summary>
    internal static async Task<string> LiesProtokollendeAsync(string? pfad, CancellationToken token)
    {
        // A null path or a missing file yields an empty string.
        if (pfad == null || !System.IO.File.Exists(pfad)) return "";
        // Sharing ReadWrite and Delete lets the process writing the log keep writing, or remove
        // the file, while it is read.
        await using var datei = new System.IO.FileStream(pfad, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.Asynchronous);
        var laenge = datei.Length;
        // For a 200000-byte file, reading starts at 134464 and takes the last 65536 bytes. A
        // 1000-byte file is read whole from 0.
        var versatz = Math.Max(0L, laenge - 65536L);
        datei.Seek(versatz, SeekOrigin.Begin);
        var puffer = new byte[65536];
        // With throwOnEndOfStream false, a file that shrank after Length was read returns fewer
        // bytes instead of throwing.
        var gelesen = await datei.ReadAtLeastAsync(puffer, (int)(laenge - versatz), false, token);
        var text = Encoding.UTF8.GetString(puffer, 0, gelesen);
        if (versatz > 0)
        {
            // Der erste abgeschnittene Abschnitt ist unvollständig und bleibt außen vor.
            var kopf = text.IndexOf('\n');
            // When the window holds no newline at all, nothing is shown, because every byte
            // belongs to the cut line.
            text = kopf >= 0 ? text[(kopf + 1)..] : "";
        }
        var zeilen = text.Split('\n');
        // Keeps at most ProtokollZeilen lines, taken from the end. A trailing newline counts as one
        // empty final element.
        return string.Join('\n', zeilen.Length <= ProtokollZeilen ? zeilen : zeilen[^ProtokollZeilen..]);
    }

    /// <summary>Die Protokollseite am Desktop mit Knöpfen zum Neuladen und Kopieren über dem Protokolltext.</summary>
    private Control DesktopProtokollseite()
    {
        var text = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            FontFamily = new FontFamily("Menlo, Consolas, DejaVu Sans Mono, monospace"),
            FontSize = 13, Padding = new Thickness(16), BorderThickness = new Thickness(1),
            BorderBrush = Skin.BorderSoft, CornerRadius = new CornerRadius(10), Background = Skin.Panel, Foreground = Skin.Ink,
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch
        };
        AutomationProperties.SetName(text, DesktopText("T.Weitere.Protokoll"));
        var status = Werkzeugtext("");
        // The button starts with an empty action. Reloading is wired through LadenClick further
        // down, once the view object exists.
        var laden = DesktopKnopf(DesktopText("T.Aktion.NeuLaden"), "Aktualisieren", () => { });
        var ansicht = new Protokollansicht { text = text, status = status, laden = laden };
        // Right-docked children line up from the right in the order added, so reload sits at the
        // far right, copy to its left, and the title fills the rest.
        var kopf = new DockPanel();
        DockPanel.SetDock(laden, Dock.Right); kopf.Children.Add(laden);
        var kopieren = DesktopKnopf(Sprache.T("Kopieren"), "Protokoll", ansicht.Kopiere);
        DockPanel.SetDock(kopieren, Dock.Right); kopf.Children.Add(kopieren);
        kopf.Children.Add(Titel(DesktopText("T.Weitere.Protokoll")));
        var werkzeuge = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), RowSpacing = 12,
            Margin = new Thickness(20) };
        werkzeuge.Children.Add(kopf);
        Grid.SetRow(status, 1); werkzeuge.Children.Add(status);
        Grid.SetRow(text, 2); werkzeuge.Children.Add(text);
        laden.Click += ansicht.LadenClick;
        // Each attach loads the log; detaching cancels a load still running, so the page does not
        // keep reading after it leaves the tree.
        werkzeuge.AttachedToVisualTree += ansicht.BeimAnhaengen;
        werkzeuge.DetachedFromVisualTree += ansicht.BeimAbhaengen;
        return werkzeuge;
    }

    private static Control SicherheitsSchalter(Control schalter)
    {
        var reihe = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
        reihe.Children.Add(Symbol.Zeichne(
            "M12,3 L19,6 V11 C19,15.5 16,19 12,21 C8,19 5,15.5 5,11 V6 Z M9.5,12 L11.3,13.8 L14.8,10.2", Skin.Action, 24, 1.7));
        Grid.SetColumn(schalter, 1); reihe.Children.Add(schalter);
        return reihe;
    }

    /// <summary>Zeigt den Hinweis zur Gerätesperre passend zum aktuellen Status; ohne Hinweis bleibt die Zeile verborgen.</summary>
    private void AktualisiereGeraetesperrhinweis()
    {
        // Without a hint control there is nothing to update.
        if (_geraetesperrhinweis == null) return;
        var status = Sperrbereitschaft.NichtVerfuegbar;
        // A missing delegate or one that throws leaves the status at NichtVerfuegbar.
        try { status = Geraetesperrstatus?.Invoke() ?? status; }
        catch (Exception) { }
        var hinweis = Geraetesperrregeln.Hinweis(status);
        _geraetesperrhinweis.Text = Sprache.T(hinweis);
        // An empty hint text hides the row.
        _geraetesperrhinweis.IsVisible = hinweis.Length > 0;
    }

    /// <summary>Titel und Hilfetext der Gerätesperre für Android oder Apple.</summary>
    internal static (string titel, string text) Geraetesperrtexte(bool android)
        => android
            ? (Sprache.T("Mit Fingerabdruck, Gesicht oder Gerätecode sperren"),
               Sprache.T("Beim Öffnen und bei jeder Rückkehr fragt elvavik nach Fingerabdruck, Gesicht oder Gerätecode."))
            : (Sprache.T("Mit Face ID oder Code sperren"),
               Sprache.T("Beim Öffnen und bei jeder Rückkehr fragt elvavik nach Face ID oder Gerätecode."));

    public static bool KompakteZeilen {
        // The setting is read on first access and cached in the nullable field. Later reads do not
        // touch the file.
        get => _kompakteZeilen ??= LiesZeilendichte();
    }

    /// <summary>Die gemerkte Wahl des Geräteeigentümers; die Umgebungsvariable gibt nur der Vorschau ihre Richtung.</summary>
    private static bool LiesZeilendichte()
    {
        // Preview ignores the file and goes by the environment variable only.
        if (Vorschau) return Environment.GetEnvironmentVariable("ELVAVIK_KOMPAKT") == "1";
        // Only the trimmed content "kompakt" means compact. A missing file raises
        // FileNotFoundException, which is an IOException, so it yields false.
        try { return System.IO.File.ReadAllText(Einstellungsdatei("elvavik-zeilendichte")).Trim() == "kompakt"; }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { return false; }
    }

    private void SetzeZeilendichte(bool kompakt)
    {
        // The cache changes first, so the session uses the new density even if saving fails. A
        // failed save is only logged, and the current tab is then redrawn.
        _kompakteZeilen = kompakt;
        if (!Vorschau) try { System.IO.File.WriteAllText(Einstellungsdatei("elvavik-zeilendichte"), kompakt ? "kompakt" : "normal"); }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { Protokoll?.Invoke($"Zeilendichte: {e.GetType().Name}"); }
        Zeige(_reiter);
    }

    /// <summary>Vorschauvariable, mit der die Einstellungen alle Punkte zeigen.</summary>
    private static bool EinstellungenVoll
        => Vorschau && Environment.GetEnvironmentVariable("ELVAVIK_EINSTELLUNGSVOLL") == "1";

    private Einstellungspunkt[][] Einstellungsgruppen()
    {
        var oben = new List<Einstellungspunkt> { new Einstellungspunkt(1, F("darstellung"), ZeichenDarstellung, "#8B5CF6") };
        if (AppSymbolSetzen != null || EinstellungenVoll)
            oben.Add(new Einstellungspunkt(5, Sprache.T("App-Symbol"), ZeichenAppSymbol, "#F59E0B"));
        if (Desktop && DesktopStart != null)
            oben.Insert(0, new Einstellungspunkt(7, Sprache.T("Allgemein"), ZeichenSprache, "#0EA5E9"));
        else
            oben.Add(new Einstellungspunkt(7, Sprache.T("Sprache"), ZeichenSprache, "#0EA5E9"));
        Einstellungspunkt[] verwaltung = Desktop
            ? Array.Empty<Einstellungspunkt>()
            : new[] { new Einstellungspunkt(10, Sprache.T("Geräteverwaltung"),
                "M2.5,5 H15 V13 H2.5 Z M6,17 H11.5 M8.7,13 V17 M17.5,8 H21.5 V18.5 H17.5 Z", "#0D9488") };
        var mitte = verwaltung.Concat(new[]
        {
            new Einstellungspunkt(6, Sprache.T("Benachrichtigungen"), ZeichenGlocke, "#F43F5E"),
            new Einstellungspunkt(2, F("sicherheit"),
                "M12,3 L19,6 V11 C19,15.5 16,19 12,21 C8,19 5,15.5 5,11 V6 Z M9.5,12 L11.3,13.8 L14.8,10.2", "#10B981"),
            new Einstellungspunkt(3, F("abschnitt"), ZeichenHerz, "#EF4444")
        }).ToArray();
        var unten = new[]
        {
            new Einstellungspunkt(8, Sprache.T("Hilfe & Kontakt"), ZeichenHilfe, "#6366F1"),
            new Einstellungspunkt(9, Sprache.T("Datenschutz"), ZeichenDatenschutz, "#7C8BA1"),
            new Einstellungspunkt(4, F("infoTab"), ZeichenInfo, "#3B82F6")
        };
        return new[] { oben.ToArray(), mitte, unten };
    }
}
