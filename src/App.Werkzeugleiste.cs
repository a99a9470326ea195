/*
 * Builds the desktop toolbar for a remote session. Buttons are sorted by rank, their labels are
 * shortened, and they are handed to an overflow panel that has a "More" button. For buttons that
 * do not fit, a MenuFlyout either re-raises the button's click or loads its submenu when it opens.
 * Submenu loaders are kept per button in a static weak table, and both title shortening and the
 * overflow read that table. Every delayed action compares the session it captured with the current
 * `_sitzung` and does nothing if they differ. The file also has helpers for icon keywords, Mac
 * menu items, settings navigation, number and date formatting, and JSON string arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Console.Wpf;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>
    /// The desktop list state starts with the "alle" filter and an empty search string.
    /// </summary>
    private string _desktopFilter = "alle";
    private string _desktopSuche = "";
    private Border _desktopAktionen = new();
    private Border _desktopFuss = new();
    private Border _desktopInhalt = new();

    // Reiter der Einstellungsseite
    private int _einstellungenReiter = -1;

    private readonly object _anzeigeSchloss = new();
    private byte[] _anzeigePuffer = Array.Empty<byte>();
    private Border _seite = new() { Padding = new Thickness(16, 18, 16, 24) };
    private Border _leiste = new() { Background = Skin.Leiste };
    private Border _kopf = new()
    {
        Background = Skin.Brand, BorderBrush = Skin.BorderSoft,
        BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(16, 12)
    };
    private Border _rahmen = new() { Background = Skin.Paper };
    private string _konto = "";
    private Image _bild = new() { Stretch = Stretch.Uniform };
    /// <summary>
    /// The canvas is not hit-test visible, so pointer input goes through it to the image
    /// underneath.
    /// </summary>
    private Canvas _zeigerebene = new() { IsHitTestVisible = false };
    /// <summary>
    /// The arrow cursor is hidden at first and scaled to 0.8 around its tip, because the absolute
    /// origin (0,0) is the path's first point.
    /// </summary>
    private global::Avalonia.Controls.Shapes.Path _zeiger = new()
    {
        Data = Geometry.Parse("M0,0 L0,17 L4.6,12.9 L7.6,19.6 L10.4,18.4 L7.4,11.8 L13,11.8 Z"),
        Fill = Brushes.White, Stroke = Brushes.Black, StrokeThickness = 1.2, IsVisible = false,
        RenderTransform = new ScaleTransform(0.8, 0.8),
        RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute)
    };
    /// <summary>
    /// The screen list starts empty, with index 0 selected.
    /// </summary>
    private (IReadOnlyList<Fernsitzung.Bildschirm> Liste, int Gewaehlt) _bildschirme = (Array.Empty<Fernsitzung.Bildschirm>(), 0);
    private Ellipse _ring = new() { Width = 34, Height = 34, StrokeThickness = 2.5, IsVisible = false, IsHitTestVisible = false };
    private TextBlock _hinweisText = new() { FontSize = 11.5, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White };
    private TextBlock _uebText = new() { Foreground = Skin.Ink, FontSize = 13, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The bar runs from 0 to 1, so its value is a fraction, for example 0.25 for a quarter done.
    /// </summary>
    private ProgressBar _uebBalken = new() { Minimum = 0, Maximum = 1, Height = 6, MinHeight = 6, Foreground = Skin.Action };
    private Button _uebKnopf = new()
    {
        Content = Sprache.T("Abbrechen"), FontSize = 13, Padding = new Thickness(10, 4),
        VerticalAlignment = VerticalAlignment.Center
    };
    private TextBlock _avatarText = new()
    {
        Text = "?", Foreground = Skin.Action, FontSize = 16, FontWeight = FontWeight.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// All four modifier keys start in the Aus hold state.
    /// </summary>
    private Dictionary<int, Haltezustand> _haltetasten = new()
    {
        [Strg] = Haltezustand.Aus, [Alt] = Haltezustand.Aus, [Umschalt] = Haltezustand.Aus, [Win] = Haltezustand.Aus
    };
    private Dictionary<int, Button> _halteknoepfe = new();
    private Image _zeigerform = new() { IsHitTestVisible = false, IsVisible = false };
    private DateTime _letztePruefungUtc = DateTime.MinValue;
    private HashSet<int> _gedrueckteTasten = new();
    /// <summary>
    /// Weak keys mean an entry does not keep its control alive once nothing else refers to it.
    /// </summary>
    private System.Runtime.CompilerServices.ConditionalWeakTable<Control, object> _tastaturFenster = new();
    /// <summary>
    /// This is true only in preview, and only when the variable is exactly "1".
    /// </summary>
    private bool _telefonFehlt = Vorschau && Environment.GetEnvironmentVariable("ELVAVIK_TELEFONPFLICHT") == "1";
    private List<Window> _ausgabefenster = new();
    /// <summary>
    /// These are sample entries for preview mode with fixed public folder paths.
    /// </summary>
    private IReadOnlyList<EigenesWerkzeug> _eigeneVorschau =
    [
        new EigenesWerkzeug("Dokumente", "C:\\Users\\Public\\Documents", false, "windows"),
        new EigenesWerkzeug("Downloads", "C:\\Users\\Public\\Downloads", true, "windows")
    ];
    private List<(App Sitzung, TabItem Reiter, string HostId)> _desktopSitzungen = new();

    /// <summary>Der Anker für ein Werkzeug: sichtbar der Knopf selbst, sonst der Überlauf-Knopf.</summary>
    private static Control WerkzeugAnker(Button knopf)
        => knopf.IsVisible ? knopf : knopf.FindAncestorOfType<Werkzeugueberlauf>()?.Mehr ?? knopf;

    // ─── Seite: Datei holen ───────────
    private async Task<Ringseite> DateiRingAsync(Fernsitzung? sitzung, Action<string> melde)
    {
        // In preview without a session there is one sample file, and its action does nothing.
        if (sitzung is null && Vorschau)
            return new Ringseite(Sprache.T("Datei holen"), new[]
            {
                // Symbol: Dokument mit Ecke
                new Unterpunkt("Beispiel.txt", "M6,3 H14 L19,8 V21 H6 Z M14,3 V8 H19 M9.5,14.5 L12,12 L14.5,14.5 M12,12 V18",
                    () => { }, true, "Beispiel.txt · 2 KB")
            });
        // The page is empty when the session is missing, has been replaced by a newer one, or is
        // no longer open.
        if (sitzung is null || sitzung != _sitzung || !sitzung.IstOffen) return new Ringseite(Sprache.T("Datei holen"), Array.Empty<Unterpunkt>());
        // The listing runs on a thread pool thread so the UI thread does not wait for the device.
        var liste = await Task.Run(() => sitzung.Dateien.ListeAsync());
        // At most 30 files are shown. Each entry checks the session again at click time and starts
        // the download without awaiting it. The hint appears only when the list is empty, so 45
        // files give 30 entries and no hint.
        return new Ringseite(Sprache.T("Datei holen"),
            liste.Take(30).Select(d => new Unterpunkt(d.Name,
                "M6,3 H14 L19,8 V21 H6 Z M14,3 V8 H19 M9.5,14.5 L12,12 L14.5,14.5 M12,12 V18",
                () => { if (sitzung == _sitzung && sitzung.IstOffen) DateiHolenAsync(sitzung, d, melde); },
                true, $"{d.Name} · {Groesse(d.Groesse)}")).ToArray(),
            liste.Count == 0 ? Sprache.T("Der Austauschordner drüben ist leer") : null);
    }

    // ─── Symbole ───
    internal static string SymbolFuer(string id, string titel, string? kategorie = null)
    {
        // Id and title are matched together in lower case, and the first matching rule wins. For
        // example, "explorer-neustart" contains "neustart" and gets the restart icon, not the
        // folder icon.
        string h = (id + " " + titel).ToLowerInvariant();
        if (h.Contains("neustart") || h.Contains("restart") || h.Contains("reboot")) return SymNeustart;
        if (h.Contains("herunterfahr") || h.Contains("shutdown") || h.Contains("ausschalt")) return SymAusschalten;
        if (h.Contains("sperr") || h.Contains("lock")) return SymSperren;
        if (h.Contains("abmeld") || h.Contains("logoff") || h.Contains("logout") || h.Contains("benutzer")) return SymPerson;
        if (h.Contains("task")) return SymTaskmanager;
        if (h.Contains("explorer") || h.Contains("ordner") || h.Contains("folder")) return SymOrdner;
        if (h.Contains("bildschirm") || h.Contains("display")) return SymBildschirm;
        // The category is checked only after all keyword rules. Within "Netzwerk", any text
        // containing "ip", "dns" or "ping" gets SymNetzwerk, and everything else gets
        // SymNetzwerkplan.
        if (String.Equals(kategorie, "Netzwerk", StringComparison.OrdinalIgnoreCase))
            return h.Contains("ip") || h.Contains("dns") || h.Contains("ping")
                ? SymNetzwerk : SymNetzwerkplan;
        return SymWerkzeug;
    }

    // Werkzeugnamen für den schmalen Leistenknopf: eigene Abkürzungen, damit der Kopf nicht selbst umbricht.
    internal static string Kurztitel(string id, string titel) => id switch
    {
        "sperren" => Sprache.T("Sperren"), "benutzer-wechseln" => Sprache.T("Wechseln"), "abmelden" => Sprache.T("Abmelden"),
        "neustarten" => Sprache.T("Neustart"), "herunterfahren" => Sprache.T("Ausschalten"),
        "dns-leeren" => Sprache.T("DNS leeren"), "dns" => "DNS",
        "netz-anzeigen" or "netzverbindungen" => Sprache.T("Verbindungen"),
        "ip-intern" => Sprache.T("IP intern"), "ip-extern" => Sprache.T("IP extern"),
        "netz-test" => Sprache.T("Netztest"), "wlan" => Sprache.T("WLAN"),
        "netzlaufwerke" => Sprache.T("Laufwerke"), "taskmanager" => "Task-Manager",
        "programme-features" => Sprache.T("Programme"), "programme-last" => Sprache.T("Auslastung"),
        "standard-apps" => Sprache.T("Standard-Apps"), "geraete-manager" => Sprache.T("Geräte"),
        "dienste" => Sprache.T("Dienste"), "datentraeger" => Sprache.T("Datenträger"),
        "systeminfo" => Sprache.T("System"), "software-center" => Sprache.T("Software"),
        "speicherplatz" => Sprache.T("Speicher"), "ereignisse" => Sprache.T("Ereignisse"),
        "explorer-neustart" => "Explorer", "drucker-warteschlange" => Sprache.T("Drucker"),
        "explorer-pfad" => Sprache.T("Ordner"), "ordner-inhalt" => Sprache.T("Inhalt"),
        "benutzer" => Sprache.T("Benutzer"), "laufzeit" => Sprache.T("Laufzeit"), _ => titel
    };

    /// <summary>Jedem Knopf merken, was sein Untermenü anzeigt — der Überlauf und das letzte Untermenü leiten daraus die Auswahl ab.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, Func<Task<IReadOnlyList<Unterpunkt>>>> Untermenues = new();

    /// <summary>
    /// Registering again for the same button replaces the earlier loader.
    /// </summary>
    private static void MeldeUnterpunkte(Button werkzeug, Func<Task<IReadOnlyList<Unterpunkt>>> holen)
        => Untermenues.AddOrUpdate(werkzeug, holen);

    /// <summary>
    /// Returns a Werkzeugueberlauf that replaces the children of `bisher`. The panel that comes in
    /// is emptied and its buttons are moved into the overflow.
    /// </summary>
    private Panel DesktopWerkzeugzeile(Panel bisher)
    {
        // Eigene Werkzeuge des Servers bekommen ihren festen Platz in der Leiste.
        var eigene = Leistenknopf(SymbolWerkzeuge, Sprache.T("Eigene Werkzeuge"));
        // This name gives the custom tools button rank 11 in the ordering below.
        eigene.Name = "CustomMenue";
        // EigeneWerkzeugleiste lists the own path tools as a menu and fills the overflow.
        var eigeneLeiste = new EigeneWerkzeugleiste { app = this, eigene = eigene };
        // The loader is registered before the labels are shortened, so `Kuerze` also gives this
        // button a Tag.
        MeldeUnterpunkte(eigene, eigeneLeiste.LadePunkteAsync);
        eigene.Click += eigeneLeiste.EigeneClick;
        bisher.Children.Add(eigene);

        // Knöpfe holen und nach Rang ordnen — unbekannte Knöpfe fallen nach hinten statt vor die Systemstellen.
        var knoepfe = bisher.Children.OfType<Button>().OrderBy(b => DesktopWerkzeugRang(b.Name)).ToArray();
        // Kurze Namen für die schmale Menüleiste.
        foreach (var k in knoepfe)
            if (k.Content is Panel inhalt && inhalt.Children.OfType<TextBlock>().FirstOrDefault() is { } text)
            {
                // For ids listed in Kurztitel, the result does not depend on the current text.
                // Running this again after its own change therefore writes the same short title.
                // Unknown ids keep their text.
                void Kuerze()
                {
                    // Missing names or texts become empty strings, and an empty id falls through
                    // to the title.
                    text.Text = Kurztitel(k.Name ?? String.Empty, text.Text ?? String.Empty);
                    // The accessible name follows the shortened label, even when the label itself
                    // is hidden.
                    Barrierefreiheit.SetzeName(k, text.Text);
                    // Was in den Überlauf läuft, bringt seinen eigenen Titel mit.
                    // Only buttons with a registered submenu get the short title in Tag.
                    if (Untermenues.TryGetValue(k, out _)) k.Tag = text.Text;
                }
                // Applied once now. The handler below applies it again whenever the label text is
                // set later.
                Kuerze();
                text.PropertyChanged += (_, e) =>
                {
                    if (e.Property == TextBlock.TextProperty) Kuerze();
                };
                // Labels stay hidden except for SendCadButton, or when the text factor is larger
                // than Textfaktorgrenze.
                text.IsVisible = k.Name == "SendCadButton" || Barrierefreiheit.Textfaktor > Textfaktorgrenze;
                text.FontSize = 11.5;
                // Der Knopfinhalt steht mittig, damit Knöpfe verschiedener Höhe in der Leiste nicht verrutschen.
                k.VerticalContentAlignment = VerticalAlignment.Center;
            }

        // The buttons are taken off the old panel so they can be handed to the overflow panel; an
        // Avalonia control can have only one parent. The `knoepfe` array still holds them.
        bisher.Children.Clear();
        // The icon draws three dots.
        var mehr = Leistenknopf(
            "M3.5,12 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 Z M10.2,12 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 Z M16.9,12 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 Z",
            Sprache.T("Mehr"));
        // The overflow receives the buttons in rank order together with the "More" button.
        var panel = new Werkzeugueberlauf(knoepfe, mehr);
        // The overflow lists the buttons that did not fit, each with its submenus.
        eigeneLeiste.panel = panel;
        // `eigeneLeiste` gets the panel and the "More" button here, before their click handler is
        // attached.
        eigeneLeiste.mehr = mehr;
        mehr.Click += eigeneLeiste.MehrClick;
        return panel;
    }

    /// <summary>
    /// A lower rank places a button further forward. Unknown names get 90, which puts them after
    /// InfoMenue (14) and before SystemExtras (99). OrderBy is stable, so two unknown buttons keep
    /// their original order.
    /// </summary>
    internal static int DesktopWerkzeugRang(string? name) => name switch
    {
        "BildschirmKnoepfe" => 0, "DarstellungMenue" => 1, "FullscreenButton" => 2, "FotoButton" => 3,
        "SendCadButton" => 4, "FileTransferButton" => 5, "ChatButton" => 6, "VollbildExtras" => 8,
        "WerkzeugMenues" => 10, "CustomMenue" => 11, "NeustartButton" => 12, "SperrenButton" => 13, "InfoMenue" => 14,
        "SystemExtras" => 99, _ => 90
    };

    /// <summary>Der Überlauf als Avalonia-Flyout: jeder Eintrag trägt seine Untermenüs.</summary>
    internal MenuFlyout BaueWerkzeugueberlauf(IReadOnlyList<Button> knoepfe)
    {
        // Builds one menu entry per button, in the order of the list passed in.
        var menue = new MenuFlyout();
        // The session is captured when the menu is built, and clicks after a session change are
        // ignored.
        var sitzung = _sitzung;
        foreach (var knopf in knoepfe)
        {
            // The title is the first TextBlock inside a StackPanel, otherwise Content.ToString().
            // If neither gives text, "Mehr" is used.
            string titel = knopf.Content is StackPanel p1
                ? (p1.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? Sprache.T("Mehr"))
                : (knopf.Content?.ToString() ?? Sprache.T("Mehr"));
            // The entry is enabled exactly when the button is enabled at build time.
            var eintrag = new MenuItem { Header = titel, IsEnabled = knopf.IsEnabled };
            // Mehrzeilige Umbrüche trägt Avalonias Menü-Eintrag nicht - auf eine Zeile bringen.
            eintrag.Header = titel.Replace("\n", " ");
            // A button with a registered loader gets a submenu that loads on opening instead of a
            // click action.
            if (Untermenues.TryGetValue(knopf, out var holen))
            {
                // The loaded list is wrapped in a page without a hint, so an empty result shows
                // the default message.
                LadeBeimOeffnen(eintrag, async () => new Ringseite(titel, await holen(), null));
            }
            else
            {
                eintrag.Click += (_, _) =>
                {
                    // The entry passes the click on to the real button. It checks the button's
                    // current enabled state and the session at click time.
                    if (knopf.IsEnabled && sitzung == _sitzung)
                        knopf.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                };
            }
            menue.Items.Add(eintrag);
        }
        return menue;
    }

    /// <summary>Die Werkzeugliste kommt aus dem Gerät — beim ersten Öffnen trägt sie kurz den Platzhalter, dann erscheint sie.</summary>
    private void LadeBeimOeffnen(MenuItem eintrag, Func<Task<Ringseite>> holen)
    {
        // A disabled placeholder fills the submenu until the first load finishes, so the submenu
        // can open at all.
        var eintraege = eintrag.Items;
        var lade = new MenuItem { Header = Sprache.T("Werkzeuge werden geladen …"), IsEnabled = false };
        eintraege.Add(lade);
        // Each entry has its own counter. Every opening and every closing raises it, so a result
        // that arrives late can tell it is outdated.
        int generation = 0;
        // Geschlossen heißt verworfen — sonst überschriebe die frisch geöffnete Liste das Ergebnis der alten Abholung.
        eintrag.PropertyChanged += (_, e) =>
        {
            // Closing raises the counter, which makes a load still in flight discard its result.
            if (e.Property == MenuItem.IsSubMenuOpenProperty && !eintrag.IsSubMenuOpen) generation++;
        };
        eintrag.SubmenuOpened += async (_, e) =>
        {
            // Child entries raise SubmenuOpened as well, so only opening this entry's own submenu
            // triggers a load.
            if (e.Source != eintrag) return;               // nur das eigene Untermenü, nicht jede Ebene darunter
            // For example, opening sets the counter to 1. If the menu is closed (2) and opened
            // again (3) before the first load returns, the first result with version 1 is dropped.
            int version = ++generation;
            // The session in use when the menu opened is the one checked after loading and when an
            // item is clicked.
            var sitzung = _sitzung;
            try
            {
                var seite = await holen();
                // Geschlossen, verdrängt oder neue Sitzung — keine alten Knöpfe in die falsche Liste.
                if (version != generation || !eintrag.IsSubMenuOpen || sitzung != _sitzung) return;
                // Removes the placeholder or the previous list; each opening fetches the entries
                // again.
                eintrag.Items.Clear();
                foreach (var punkt in seite.Punkte)
                {
                    // The description is preferred over the title as the visible text.
                    var kind = new MenuItem { Header = punkt.Beschreibung ?? punkt.Titel, IsEnabled = punkt.Aktiv };
                    // Entries with children get the same lazy loading, one level deeper.
                    if (punkt.Kinder is { } ks) LadeBeimOeffnen(kind, ks);
                    else kind.Click += (_, _) => { if (sitzung == _sitzung) punkt.Tun(); };
                    eintrag.Items.Add(kind);
                }
                // If the list is empty, the page's own hint is shown, or a general message when
                // there is none.
                if (eintrag.Items.Count == 0)
                    eintrag.Items.Add(new MenuItem { Header = seite.Hinweis ?? Sprache.T("Keine Auswahl verfügbar."), IsEnabled = false });
            }
            catch (Exception)
            {
                // Gerät ausgefallen: das Untermenü darf nicht stumm stehenbleiben, der Helfer braucht eine Ansage.
                if (version != generation || !eintrag.IsSubMenuOpen) return;
                // On failure, the list is replaced by a disabled error entry so the submenu does
                // not stay on the loading text.
                eintrag.Items.Clear();
                eintrag.Items.Add(new MenuItem
                {
                    Header = Sprache.T("Werkzeuge konnten nicht geladen werden. Bitte erneut versuchen."),
                    IsEnabled = false
                });
            }
        };
    }

    /// <summary>Menütext für das Mac-Menü in der eingestellten Sprache.</summary>
    internal static string MenueText(string key)
        => MacMenueTexte.Text(Sprache.Kuerzel, key);

    /// <summary>Ein Eintrag im Mac-Menü; die Taste gilt zusammen mit Cmd.</summary>
    internal static NativeMenuItem MenuePunkt(string key, Action aktion, Key? taste = null, KeyModifiers zusatz = KeyModifiers.None)
    {
        // The key always counts together with Cmd (Meta) plus any extra modifiers. Without a key
        // there is no shortcut.
        var punkt = new NativeMenuItem { Header = MenueText(key) };
        punkt.Gesture = taste is { } t ? new KeyGesture(t, KeyModifiers.Meta | zusatz) : null;
        punkt.Click += (_, _) => aktion();
        return punkt;
    }

    /// <summary>Ein Eintrag im Mac-Menü mit festem Text.</summary>
    internal static NativeMenuItem MenuePunktText(string text, Action aktion, KeyGesture? taste = null)
    {
        // The gesture is taken as given, without adding Cmd.
        var punkt = new NativeMenuItem { Header = text, Gesture = taste };
        punkt.Click += (_, _) => aktion();
        return punkt;
    }

    /// <summary>
    /// Adds the settings content for index `n` to the given panel.
    /// </summary>
    private void FuegeEinstellungenAn(int n, Panel teile)
    {
        teile.Children.Add(Einstellungsinhalt(n));
    }

    /// <summary>Menüwahl: -1 meldet ab, 10 öffnet die eigene Seite, sonst den Reiter der Einstellungen.</summary>
    private async void OeffneEinstellungen(int n)
    {
        // async void: errors from logging out cannot reach the caller.
        if (n == -1)
        {
            await MeldeLokalAbAsync();
            return;
        }
        if (n == 10)
        {
            Zeige(7);
            return;
        }
        // The tab is stored before Zeige(3) is called.
        _einstellungenReiter = n;
        Zeige(3);
    }

    private static string FormatDouble(double value, CultureInfo kultur, int digits = 0)
    {
        // With 0 digits the format is a whole number. Otherwise "0.#" allows at most one decimal
        // place: 3.46 with one digit becomes "3.5", and 4.0 becomes "4".
        return Math.Round(value, digits).ToString(digits == 0 ? "0" : "0.#", kultur);
    }

    private static string FormatDate(DateTime time, CultureInfo kultur)
    {
        // Converts to local time, then writes the culture's short date and time. A value of kind
        // Local stays unchanged, and a value of kind Unspecified is treated as UTC.
        return time.ToLocalTime().ToString("g", kultur);
    }

    internal static string SprachText(string key)
        => Sprachmanager.Text(key);

    /// <summary>Systemfarben geändert: bei automatischem Schema neu anwenden.</summary>
    private void FarbenGeaendert(object? sender, PlatformColorValues werte)
    {
        // The schema is applied again on the UI thread, and only when it is set to automatic (the
        // default value).
        Dispatcher.UIThread.Post(() =>
        {
            if (_schema == default) WendeSchemaAn();
        });
    }

    /// <summary>Die nichtleeren Zeichenketten eines JSON-Arrays; alles andere ergibt eine leere Liste.</summary>
    internal static string[] Zeichenketten(JsonElement? wert)
    {
        // Null, or any JSON kind other than an array, gives an empty array.
        if (wert is not { ValueKind: JsonValueKind.Array } liste) return Array.Empty<string>();
        // Non-string elements and empty strings are removed, so ["a", 3, "", "b"] gives ["a",
        // "b"].
        return liste.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString()!)
            .Where(x => x.Length > 0)
            .ToArray();
    }
}
