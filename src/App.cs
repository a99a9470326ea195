/*
 * Builds parts of the desktop interface of the Avalonia application: the guide, privacy and info
 * pages, the toolbar buttons, the three-row shell, the settings window, the account menu and, on
 * macOS, the native menu bar. The help pages draw their colours from `Skin` and their wording from
 * `Sprache.T`, while `DesktopText` looks up keys in text dictionaries loaded from resources of the
 * main program and caches them per language. Menu entries feed into the same few actions:
 * `DesktopEinstellungenOeffnen` opens or reuses one settings window, and `DesktopSchemaWaehlen`
 * pushes a colour scheme to this instance and to every open desktop session. The help pictures and
 * word lists are cached in shared dictionaries, so later calls reuse what was loaded first.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using ElvaVik.Codec.Abstractions;
using ElvaVik.DeviceDirectory;
using ElvaVik.Console.Wpf;
using QRCoder;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    private Control Anleitungsschritte()
    {
        // Collects the three guide steps as a flat list with four children per step: title, text,
        // picture and caption.
        StackPanel raster = new() { Name = "Anleitung0812", Spacing = 24 };
        // Chooses the picture set from the paper colour. Blue below 80 gives "Dunkel". Otherwise
        // green more than 8 above red gives "Tuerkis", so R=200, G=230, B=220 picks "Tuerkis".
        // Anything else gives "Hell".
        string bildart = Skin.Paper.Color.B < 80 ? "Dunkel" : Skin.Paper.Color.G > Skin.Paper.Color.R + 8 ? "Tuerkis" : "Hell";
        string[] schritte = { "geraete", "verbinden", "sitzung" };
        foreach (string name in schritte)
        {
            // A key such as "Dunkel-verbinden" names both the cache entry and the PNG asset. Each
            // picture is loaded only once per colour set and step.
            string schluessel = bildart + "-" + name;
            if (!Anleitungsbilder.TryGetValue(schluessel, out Bitmap? bild))
            {
                Anleitungsbilder[schluessel] = bild = new Bitmap(AssetLoader.Open(
                    new Uri($"avares://{typeof(App).Assembly.GetName().Name}/Assets/Hilfe/{schluessel}.png")));
            }
            (string titel, string text)[] fassungen =
            {
                ("Geräte", "Wähle ein bekanntes Gerät. Neue Geräte fügst du mit Kennung und Kopplungscode hinzu."),
                ("Verbinden", "Kennung und Kopplungscode stehen am anderen Gerät. Verbinde dich nur mit Zustimmung der Person dort."),
                ("Sitzung", "Öffne die Werkzeuge über die Lasche oben. Mit Trennen beendest du die Sitzung jederzeit."),
            };
            (string k, string b) = fassungen[Array.IndexOf(schritte, name)];
            // Every earlier step added four children, so Count / 4 + 1 gives the step number: 0
            // gives 1, 4 gives 2 and 8 gives 3. Adding or removing a child per step breaks this
            // numbering.
            raster.Children.Add(Hilfetext($"{raster.Children.Count / 4 + 1}. {Sprache.T(k)}", 19));
            raster.Children.Add(Hilfetext(Sprache.T(b), 16));
            Image bildkarte = new() { Source = bild, Height = 300, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
            // The picture gets the step title as its accessible name, so screen readers announce
            // something meaningful instead of an unnamed image.
            AutomationProperties.SetName(bildkarte, Sprache.T(k));
            raster.Children.Add(bildkarte);
            raster.Children.Add(Hilfetext(Sprache.T("Beispielansicht (Deutsch)"), 13));
        }
        return raster;
    }

    /// <summary>
    /// Reads the German policy text from an application asset in full. The stream and reader are
    /// disposed when the method returns, because the text has already been copied into the text
    /// block.
    /// </summary>
    private Control Datenschutztext()
    {
        using Stream akte = AssetLoader.Open(new Uri(
            "avares://" + typeof(App).Assembly.GetName().Name + "/Assets/Hilfe/datenschutz-original-de.txt"));
        using StreamReader leser = new(akte);
        SelectableTextBlock text = new() { Text = leser.ReadToEnd(), TextWrapping = TextWrapping.Wrap, Foreground = Skin.Ink, FontSize = 15, LineHeight = 23 };
        StackPanel seite = new() { Name = "Datenschutz0812", Spacing = 20 };
        seite.Children.Add(Hilfetext(Sprache.T("Bild, Eingaben, Dateien und Chat gehen verschlüsselt direkt zwischen den Geräten oder über unser Relais – wir sehen und speichern keine Inhalte. Für die Verbindung kennt die Vermittlung dein Konto und deine Geräte; Diagnosedaten sind pseudonym und werden nach 90 Tagen gelöscht."), 16));
        seite.Children.Add(Hilfetext(Sprache.T("Freigegebene Gerätebilder werden auf der Vermittlung gespeichert und nur zugeordneten Konten angezeigt. Ohne Freigabe zeigen wir ein allgemeines Plattformbild."), 16));
        seite.Children.Add(Verweisknopf(Sprache.T("Online ansehen"), Datenschutzseite));
        // The original policy text sits below the summary and the link, and it starts expanded.
        seite.Children.Add(new Expander { Header = Hilfetext(Sprache.T("Website-Datenschutzerklärung (Originaltext, Deutsch)"), 14), IsExpanded = true, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = text });
        return seite;
    }

    private Control Infobereich()
    {
        Verbindungsringe ringe = new() { Name = "InfoRinge", HorizontalAlignment = HorizontalAlignment.Center };
        // The preview shows a fixed frame of the rings. The live app waits until the rings are in
        // the visual tree and starts the progress 250 ms later, and this happens each time they
        // are attached.
        if (Vorschau) ringe.Standbild(100, 3, 1.2);
        else ringe.AttachedToVisualTree += (_, _) => global::Avalonia.Threading.DispatcherTimer.RunOnce(() => ringe.Fortschritt(100), TimeSpan.FromMilliseconds(250));
        TextBlock fassungText = Hilfetext(Fassungszeile(), 15);
        fassungText.Name = "Fassungszeile";
        fassungText.TextAlignment = TextAlignment.Center;
        TextBlock warnungStatus = Hilfetext(Sprache.T("Schutzengel warnen vertraute Personen bei einer Fernsitzung."), 15);
        warnungStatus.TextAlignment = TextAlignment.Center;
        StackPanel kopfbereich = new() { Spacing = 10 };
        kopfbereich.Children.Add(ringe);
        kopfbereich.Children.Add(new TextBlock { Text = "elvavik", FontSize = 27, FontWeight = FontWeight.SemiBold, Foreground = Skin.Ink, HorizontalAlignment = HorizontalAlignment.Center });
        kopfbereich.Children.Add(fassungText);
        kopfbereich.Children.Add(warnungStatus);
        // The shared desktop footer is renamed here so this page's copy can be found by its own
        // name.
        Control abspann = DesktopAbspann();
        abspann.Name = "InfoAbspann";
        StackPanel seite = new() { Name = "Info0812", Spacing = 16 };
        seite.Children.Add(kopfbereich);
        seite.Children.Add(Infoangaben());
        seite.Children.Add(Aktualisierungsinfo());
        seite.Children.Add(abspann);
        seite.Children.Add(ProblemMelden());
        seite.Children.Add(Verweisknopf(Sprache.T("Website"), "https://remote-help.example"));
        seite.Children.Add(Verweisknopf(Sprache.T("Datenschutz"), Datenschutzseite));
        seite.Children.Add(Lizenzbereich());
        return seite;
    }

    private Control Infoangaben()
    {
        string system;
        try
        {
            // The optional `Systembeschreibung` delegate takes precedence. If it is unset or
            // returns null, the runtime's OS description is used.
            system = Systembeschreibung?.Invoke() ?? RuntimeInformation.OSDescription;
        }
        catch (Exception)
        {
            // An exception from the delegate also falls back to the OS description, so the info
            // page still builds.
            system = RuntimeInformation.OSDescription;
        }
        StackPanel zeilen = new() { Name = "InfoAngaben", Spacing = 12 };
        foreach ((string k, string w) in new[]
        {
            (Sprache.T("Hersteller"), "Max Beispiel · Musterdorf, Österreich"),
            (Sprache.T("Kontakt"), "hallo@remote-help.example · remote-help.example"),
            (Sprache.T("Lizenz"), Sprache.T("Kostenlos für private und nicht kommerzielle Nutzung (PolyForm Noncommercial 1.0.0)")),
            (Sprache.T("Gerät und System"), system),
        })
        {
            // Each entry is a small grey label above a selectable value, so users can copy the
            // contact or system details.
            StackPanel zeile = new() { Spacing = 2 };
            zeile.Children.Add(new TextBlock { Text = k, Foreground = Skin.Subtle, FontSize = 12 });
            zeile.Children.Add(new SelectableTextBlock { Text = w, Foreground = Skin.Ink, FontSize = 15, TextWrapping = TextWrapping.Wrap });
            zeilen.Children.Add(zeile);
        }
        return Karte(zeilen);
    }

    internal static string DesktopText(string key)
    {
        // The cache is keyed by the current language code. A language switch builds a new set on
        // first use, and sets built earlier stay in the cache.
        if (!DesktopWortbuecher.TryGetValue(Sprache.Kuerzel, out Dictionary<string, string>? worte))
        {
            worte = new Dictionary<string, string>(StringComparer.Ordinal);
            var hauptprogramm = typeof(Sprachmanager).Assembly;
            // Hauptprogramm und Avalonia-Helfer verwenden denselben Wortindex.
            // Wechselt `Sprache.Kuerzel`, entsteht für die gewählte Sprache ein
            // eigener Satz; Deutsch bleibt als Rückweg geladen.
            foreach (string sprachkuerzel in new[] { "de", Sprache.Kuerzel }.Distinct())
            {
                // `Single` throws if no resource name, or more than one, ends with
                // ".Texte.<code>.xaml".
                string resource = hauptprogramm.GetManifestResourceNames().Single(n => n.EndsWith(".Texte." + sprachkuerzel + ".xaml", StringComparison.Ordinal));
                using Stream? akte = hauptprogramm.GetManifestResourceStream(resource);
                foreach (XElement eintrag in XDocument.Load(akte!).Root!.Elements())
                {
                    // Only top-level elements with an `x:Key` attribute become entries, keyed by
                    // that attribute with the element's text as value. Elements without a key are
                    // skipped.
                    XAttribute? schluessel = eintrag.Attribute(XName.Get("Key", "http://schemas.microsoft.com/winfx/2006/xaml"));
                    if (schluessel is not null) worte[schluessel.Value] = eintrag.Value;
                }
            }
            DesktopWortbuecher[Sprache.Kuerzel] = worte;
        }
        // Ein fehlender Schlüssel bleibt sichtbar als solcher. So fällt eine
        // vergessene Wortstelle auf, statt leerem Text vorzutäuschen.
        return worte.TryGetValue(key, out string? wort) ? wort : "<" + key + ">";
    }

    /// <summary>
    /// Quit hook for the macOS "Beenden" menu item. If it is null, choosing the item does nothing.
    /// </summary>
    public static Action? DesktopBeenden { get; set; }

    private void DesktopSchemaWaehlen(Skin.Schema schema)
    {
        // The flag is raised for the whole change and is cleared in `finally`, even if applying
        // the scheme throws.
        _desktopSkinwechsel = Desktop;
        try
        {
            // The preview only applies the scheme locally. Otherwise `SetzeSchema` handles the
            // change.
            if (Vorschau)
            {
                _schema = schema;
                WendeSchemaAn();
            }
            else
            {
                SetzeSchema(schema);
            }
            // Every other open desktop session gets the same scheme at once, so all windows stay
            // consistent.
            foreach ((App sitzung, _, _) in _desktopSitzungen)
            {
                sitzung._schema = schema;
                sitzung.WendeSchemaAn();
            }
        }
        finally
        {
            _desktopSkinwechsel = false;
        }
    }

    private void DesktopNativeMenue(Window fenster)
    {
        // Native menus are built only on macOS. Other platforms return without a menu.
        if (!OperatingSystem.IsMacOS()) return;
        // Builds a fresh menu each time and sets it on both the application and this window, which
        // replaces any earlier menu.
        void Einrichten()
        {
            NativeMenu menue = new();
            NativeMenu.SetMenu(Application.Current!, menue);
            NativeMenu.SetMenu(fenster, menue);
            NativeMenuItem programm = new(MenueText("DesktopProgramm"));
            programm.Menu = new NativeMenu();
            programm.Menu.Add(new NativeMenuItem(MenueText("DesktopBeenden")) { Command = new DesktopHintergrund.Menueaktion(() => DesktopBeenden?.Invoke()) });
            menue.Add(programm);
            NativeMenuItem konto = new(Sprache.T("Konto"));
            konto.Menu = new NativeMenu();
            konto.Menu.Add(new NativeMenuItem(MenueText("DesktopAbmelden")) { Command = new DesktopHintergrund.Menueaktion(() => _ = MeldeLokalAbAsync()) });
            menue.Add(konto);
            NativeMenuItem skinmenue = new(MenueText("SkinWechselnNameKurz"));
            skinmenue.Menu = new NativeMenu();
            // Only the two high-contrast schemes are offered here. Each item captures its own
            // scheme value from the loop.
            foreach ((Skin.Schema schema, string namensschluessel) in new[]
            {
                (Skin.Schema.HochkontrastDunkel, "DesktopSkinHochkontrastDunkel"),
                (Skin.Schema.HochkontrastHell, "DesktopSkinHochkontrastHell"),
            })
            {
                skinmenue.Menu.Add(new NativeMenuItem(MenueText(namensschluessel))
                {
                    Command = new DesktopHintergrund.Menueaktion(() => DesktopSchemaWaehlen(schema))
                });
            }
            // The skin help item and the help item both open the settings with tab 8, the same tab
            // `DesktopHilfe` uses.
            NativeMenuItem skinhilfe = new(MenueText("DesktopSkinwechselHilfe")) { Command = new DesktopHintergrund.Menueaktion(() => DesktopEinstellungenOeffnen(8)) };
            skinmenue.Menu.Add(skinhilfe);
            konto.Menu.Add(skinmenue);
            konto.Menu.Add(new NativeMenuItem(MenueText("DesktopHilfe")) { Command = new DesktopHintergrund.Menueaktion(() => DesktopEinstellungenOeffnen(8)) });
        }
        Einrichten();
        // The menu is rebuilt on every language change so its texts follow the language. The
        // handler is removed when the window closes, so the closed window gets no further
        // rebuilds.
        Sprache.Gewechselt += Einrichten;
        fenster.Closed += (_, _) => Sprache.Gewechselt -= Einrichten;
    }

    private static Image DesktopMarke() => new() { Source = DesktopLogo.Value, Height = 34, MaxWidth = 280, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>
    /// Applies to toolbar buttons built by `DesktopKnopf`. The height and padding always change,
    /// but symbols and text shrink only when the content is a `StackPanel`.
    /// </summary>
    private static void VerkleinereLeistenknopf(Button k)
    {
        // Leistenknöpfe bekommen eine einheitliche, niedrigere Höhe und kleinere Symbole.
        k.MinHeight = 38;
        k.Padding = new Thickness(9, 4);
        if (k.Content is not StackPanel symbolleiste) return;
        symbolleiste.Spacing = 7;
        foreach (Control c in symbolleiste.Children)
        {
            // Labels shrink to 13 pt, and path or viewbox symbols become 18×18. Other children
            // keep their size.
            if (c is TextBlock t) t.FontSize = 13;
            else if (c is global::Avalonia.Controls.Shapes.Path p) { p.Width = 18; p.Height = 18; }
            else if (c is Viewbox symbol) { symbol.Width = 18; symbol.Height = 18; }
        }
    }

    /// <summary>
    /// Without a tint the button uses the skin's ink colour. It draws the symbol first and then,
    /// unless `nurSymbol` is set, a wrapping label.
    /// </summary>
    private static Button DesktopKnopf(string titel, string symbol, Action tun, bool nurSymbol = false, IBrush? tinte = null, double symbolGroesse = 20, double minHoehe = 44, Thickness? polster = null, double? schrift = null)
    {
        tinte ??= Skin.Ink;
        StackPanel inhalt = new() { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        inhalt.Children.Add(DesktopSymbole.Zeichne(symbol, tinte, symbolGroesse));
        if (!nurSymbol)
        {
            TextBlock beschriftung = new() { Text = titel, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            if (schrift is { } gewaehlteGroesse) beschriftung.FontSize = gewaehlteGroesse;
            inhalt.Children.Add(beschriftung);
        }
        // `MinWidth` equals the minimum height, so an icon-only button is at least square, 44×44
        // by default.
        Button k = new() { Content = inhalt, MinHeight = minHoehe, MinWidth = minHoehe, Padding = polster ?? new(10, 6), Background = Brushes.Transparent, Foreground = tinte, BorderThickness = new(0), CornerRadius = new(6), VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center };
        k.Classes.Add("leiste");
        // The title is always used as accessible name and tooltip, so even an icon-only button is
        // announced and explained.
        AutomationProperties.SetName(k, titel);
        ToolTip.SetTip(k, titel);
        k.Click += (_, _) => tun();
        return k;
    }

    private Control DesktopHuelle()
    {
        // Padding on the page is removed so the shell reaches the window edges.
        _seite.Padding = new Thickness(0);
        Grid hulle = new()
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Background = Skin.Paper,
        };
        Grid.SetRow(_desktopAktionen, 0);
        hulle.Children.Add(_desktopAktionen);
        DockPanel kopfUndInhalt = new();
        // The sidebar is docked left and added before the content, so the content, as the last
        // child, fills the remaining space.
        DockPanel.SetDock(_leiste, Dock.Left);
        kopfUndInhalt.Children.Add(_leiste);
        kopfUndInhalt.Children.Add(_desktopInhalt);
        Grid.SetRow(kopfUndInhalt, 1);
        hulle.Children.Add(kopfUndInhalt);
        Grid.SetRow(_desktopFuss, 2);
        hulle.Children.Add(_desktopFuss);
        return hulle;
    }

    private void DesktopEinstellungenOeffnen(int nummer = -1)
    {
        // Returns without effect while navigation is locked. The tab number is stored only after
        // this check.
        if (!NavigationFreigegeben) return;
        _einstellungenReiter = nummer;
        _wartenderLink = null;
        // Ist das Fenster schon offen, wird sein Inhalt neu aufgebaut und es nach vorn geholt.
        if (_desktopEinstellungsfenster is { } bestehend)
        {
            bestehend.Content = DesktopEinstellungen();
            bestehend.Activate();
            return;
        }
        // The owning window is found from the tab host if there is one, otherwise from the frame.
        Visual? mutter = _desktopReiter ?? (Visual)_rahmen;
        if (TopLevel.GetTopLevel(mutter) is Window eigentuemer)
        {
            var fenster = DesktopNebenfenster(eigentuemer, Sprache.T("Einstellungen"), DesktopEinstellungen(), 900, 700);
            fenster.MinWidth = 760;
            _desktopEinstellungsfenster = fenster;
            // Clearing the field on close makes the next call create a new window instead of using
            // the closed one.
            fenster.Closed += (_, _) => _desktopEinstellungsfenster = null;
            fenster.Show(eigentuemer);
        }
        else Zeige(3);
    }

    private void DesktopHilfe()
    {
        DesktopEinstellungenOeffnen(8);
    }

    /// <summary>Kleines Kontomenü: oben das aktive Konto, darunter Konto,
    /// Einstellungen, Hilfe und Abmelden.</summary>
    internal MenuFlyout DesktopKontomenue()
    {
        MenuFlyout menue = new();
        Einstellungsmenue wahl = new() { menue = menue, app = this };
        // The first entry is disabled and only shows the account name. An empty name shows "nicht
        // angemeldet".
        menue.Items.Add(new MenuItem { Header = _konto.Length > 0 ? _konto : Sprache.T("nicht angemeldet"), IsEnabled = false });
        menue.Items.Add(new Separator());
        void Menuepunkt(string titel, string symbol, Action tun)
        {
            PathIcon icon = new() { Data = global::Avalonia.Media.Geometry.Parse(DesktopSymbole.Pfade[symbol]), Width = 18, Height = 18 };
            // Every entry first closes an open connection window and then runs its action.
            menue.Items.Add(new MenuItem { Header = titel, Icon = icon, Command = new DesktopHintergrund.Menueaktion(() => { _desktopVerbindungsfenster?.Close(); tun(); }) });
        }
        Menuepunkt(Sprache.T("Konto"), "Person", wahl.KontoOeffnen);
        Menuepunkt(Sprache.T("Einstellungen"), "Zahnrad", wahl.AlleEinstellungen);
        Menuepunkt(DesktopText("T.Aktion.Hilfe"), "Hilfe", wahl.HilfeOeffnen);
        menue.Items.Add(new Separator());
        Menuepunkt(Sprache.T("Abmelden"), "Schliessen", wahl.LokalAbmelden);
        return menue;
    }

}
