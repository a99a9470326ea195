using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Der Rahmen des Programms: Zustand, Konstanten und kleine Glieder von Start, Reitern, Kopf und
/// Menüs.
/// </summary>
public sealed partial class App : global::Avalonia.Application
{
    /// <summary>Base URL of the broker, without a trailing slash, from ELVAVIK_VERMITTLUNG.</summary>
    internal static string Vermittlung { get; set; } =
        (Environment.GetEnvironmentVariable("ELVAVIK_VERMITTLUNG") ?? "").TrimEnd('/');

    // Windows virtual-key codes of the modifier keys, as the session sends them.
    private const int Strg = 0x11, Alt = 0x12, Umschalt = 0x10, Win = 0x5B;

    // Font of the whole interface; Programm registers Inter with WithInterFont.
    private const string Schrift = "fonts:Inter#Inter";

    // Text factor up to which labels stay hidden and rows compact.
    private const double Textfaktorgrenze = 1.4;

    // Row height of the start switches and connect rows and the side room of the own-tool form.
    internal const double DesktopVerbindenRand = 64;

    // The tabs sit on Paper, so their ink follows the scheme. The header buttons sit on Brand,
    // which is dark in every scheme.
    private static IBrush DesktopKopfTinte => Skin.Ink;
    private static readonly IBrush DesktopKopfGedaempft = new SolidColorBrush(Color.Parse("#B8C5D6"));
    private static readonly Lazy<Bitmap> DesktopLogo = new(LadeLogo);

    // Page shown by Zeige; -1 while signed out.
    private int _reiter;
    private Skin.Schema _schema;
    private FluentTheme? _fluent;
    // Raised while the desktop header switches the scheme, so WendeSchemaAn fades the colours.
    private bool _desktopSkinwechsel;
    private Control? _hauptansicht;
    private ScrollViewer? _mobileSeitenrolle;
    private Button? _kontoknopf;
    private Button? _darstellungsknopf;
    private TabControl? _desktopReiter;
    private TabItem? _desktopUebersicht;
    private Control? _desktopKopfreiter;
    private bool _desktopLeisteKlein;
    private Window? _desktopEinstellungsfenster;
    private Window? _desktopVerbindungsfenster;
    // Desktop settings sections, in the order DesktopEinstellungsinhalt numbers its cases: the
    // settings tab each opens (Sitzung and Ablage have none on the phone, so they take 11 and 12),
    // the name for Sprache.T, the DesktopSymbole key and the DesktopText key of the hint.
    private static readonly int[] DesktopAbschnitte = [0, 7, 1, 2, 11, 12, 3, 4];
    private static readonly string[] DesktopAbschnittNamen = ["Konto", "Allgemein", "Darstellung", "Sicherheit", "Sitzung", "Ablage", "Familie", "Über"];
    private static readonly string[] DesktopAbschnittSymbole = ["Person", "Zahnrad", "Palette", "Schloss", "Bildschirm", "Ordner", "Schutzengel", "Hinweis"];
    private static readonly string[] DesktopAbschnittHinweise = ["T.Abschnitt.Konto.Hinweis", "T.Abschnitt.Allgemein.Hinweis",
        "T.Abschnitt.Darstellung.Hinweis", "T.Abschnitt.Sicherheit.Hinweis", "T.Abschnitt.Sitzung.Hinweis",
        "T.Abschnitt.Ablage.Hinweis", "T.Abschnitt.Familie.Hinweis", "T.Abschnitt.Ueber.Hinweis"];
    private NativeMenu? _macSystemmenue;

    // A session tab is its own App: its owner, its tab number 1-8, and the one-time host it got.
    private App? _desktopBesitzer;
    private int _desktopReiternummer;
    // Set only while DesktopVerbinde connects without a tab control.
    private bool _desktopStart;
    private string? _desktopEinmalBeimStart;
    private string? _einmalHostId;

    // Shared with the account, device, family and session parts.
    private DirectoryCatalog? _katalog;
    private IReadOnlyList<Geraetezeile>? _geraete;
    private Fernsitzung? _sitzung;
    private WriteableBitmap? _bitmap;
    private (string Kennung, string Code)? _wartenderLink;
    private bool _familienLinkWartet;
    private bool _desktopAlarmWartet;
    private Button? _familienhinweis;
    private bool _gesperrt;
    // What the lock screen covers; the unlock and a closing edit overlay put it back.
    private Control? _vorSperre;
    private Neufassung? _neufassung;
    private Action? _bearbeitungsfensterZu;
    private DirectoryCatalog? _bilderKatalogLauf;
    private static Dictionary<string, DateTime>? _zuletzt;
    private static readonly Dictionary<string, IImage?> Vorschauen = new();
    private static readonly Dictionary<string, string> Geraetebildetiketten = new();

    private void Verbinde(Geraetezeile g) => _ = VerbindeAsync(g);

    // Ending a session for good also takes a device added only for it out of the account again.
    private Task TrenneAsync() => AbbrechenAsync(einmalBeenden: true);

    // The rows of the phone settings overview open their number like the menu does.
    private void Grundseiten(int n) => OeffneEinstellungen(n);

    private static Task<List<Geraetezeile>> GeraetelisteAsync(DirectoryCatalog katalog, IReadOnlyList<DirectoryHost> hosts)
        => LadeGeraeteAsync(katalog, hosts);

    // iOS keeps the bars itself: only the sides are padded. Edge to edge pads all four sides.
    private void SicherbereichFreihalten(IInsetsManager raender) => new Sicherbereich { raender = raender, app = this }.SeitenFreihalten();

    private void RandlosFreihalten(IInsetsManager raender) => new Sicherbereich { raender = raender, app = this }.RundumFreihalten();

    /// <summary>Keeps the application menu Avalonia sets up, so the Mac menu refills that one.</summary>
    internal void MacSystemmenueMerken()
    {
        if (OperatingSystem.IsMacOS()) _macSystemmenue = NativeMenu.GetMenu(this);
    }

    /// <summary>Builds the Mac menu for the main window and again after every language change.</summary>
    internal void MacMenueAnschliessen(Window fenster)
    {
        if (!OperatingSystem.IsMacOS()) return;
        var bindung = new Menuebindung { app = this, fenster = fenster };
        bindung.MenueAufbauen();
        Sprache.Gewechselt += bindung.MenueAufbauen;
        fenster.Closed += bindung.FensterGeschlossen;
    }

    private void MacMenueAufbauen(Window fenster)
    {
        var mac = new MacMenue
        {
            app = this,
            // Adds to the window menu DesktopNativeMenue has set, so neither replaces the other.
            menue = NativeMenu.GetMenu(fenster) ?? new NativeMenu(),
            leben = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime,
            fenster = fenster,
        };
        var programm = _macSystemmenue ?? new NativeMenu();
        programm.Items.Clear();
        programm.Items.Add(MenuePunkt("ueber", mac.UeberOeffnen));
        programm.Items.Add(MenuePunkt("aktualisierung", mac.AktualisierungSuchen));
        programm.Items.Add(new NativeMenuItemSeparator());
        programm.Items.Add(MenuePunkt("einstellungen", mac.AlleEinstellungen, Key.OemComma));
        programm.Items.Add(new NativeMenuItemSeparator());
        programm.Items.Add(MenuePunkt("ausblenden", () => MacProgrammAktion.Ausfuehren("hide:"), Key.H));
        programm.Items.Add(MenuePunkt("andereAusblenden", () => MacProgrammAktion.Ausfuehren("hideOtherApplications:"), Key.H, KeyModifiers.Alt));
        programm.Items.Add(MenuePunkt("alleEinblenden", () => MacProgrammAktion.Ausfuehren("unhideAllApplications:")));
        programm.Items.Add(new NativeMenuItemSeparator());
        programm.Items.Add(MenuePunkt("DesktopBeenden", mac.Beenden, Key.Q));
        NativeMenu.SetMenu(this, programm);
        var ablage = mac.Untermenue("menueAblage");
        ablage.Items.Add(MenuePunkt("startseite", mac.StartseiteZeigen));
        mac.trennen = MenuePunkt("trennen", mac.SitzungTrennen);
        ablage.Items.Add(mac.trennen);
        ablage.NeedsUpdate += mac.TrennenAktualisieren;
        mac.edit = mac.Untermenue("menueBearbeiten");
        mac.Bearbeiten("ausschneiden", Key.X, feld => feld.Cut(), feld => feld.CanCut);
        mac.Bearbeiten("kopieren", Key.C, feld => feld.Copy(), feld => feld.CanCopy);
        mac.Bearbeiten("einfuegen", Key.V, feld => feld.Paste(), feld => feld.CanPaste);
        mac.Bearbeiten("allesAuswaehlen", Key.A, feld => feld.SelectAll(), feld => !string.IsNullOrEmpty(feld.Text));
        var fenstermenue = mac.Untermenue("menueFenster");
        fenstermenue.Items.Add(MenuePunkt("minimieren", mac.Minimieren, Key.M));
        fenstermenue.Items.Add(MenuePunkt("zoomen", mac.Zoomen));
        fenstermenue.Items.Add(MenuePunkt("vollbild", mac.Vollbild, Key.F, KeyModifiers.Control));
        var hilfe = mac.Untermenue("menueHilfe");
        hilfe.Items.Add(MenuePunkt("DesktopHilfe", mac.HilfeOeffnen));
        hilfe.Items.Add(MenuePunkt("datenschutz", mac.DatenschutzOeffnen));
        hilfe.Items.Add(MenuePunkt("rueckmeldung", mac.RueckmeldungSchreiben));
        NativeMenu.SetMenu(fenster, mac.menue);
    }

    private void OeffneMacVerweis(string adresse)
        => _ = TopLevel.GetTopLevel(_rahmen)?.Launcher.LaunchUriAsync(new Uri(adresse));

    /// <summary>
    /// Die Reiterzeile im Kopf: alle Reiter gleich breit, höchstens 220 px, zusammen nicht breiter
    /// als der Platz.
    /// </summary>
    private sealed class DesktopReiterfeld : Panel
    {
        private const double Hoechstens = 220;

        private double Breite(double platz) => Children.Count == 0 ? 0
            : double.IsInfinity(platz) ? Hoechstens : Math.Min(Hoechstens, platz / Children.Count);

        protected override Size MeasureOverride(Size verfuegbar)
        {
            var breite = Breite(verfuegbar.Width);
            double hoehe = 0;
            foreach (var kind in Children)
            {
                kind.Measure(new Size(breite, verfuegbar.Height));
                hoehe = Math.Max(hoehe, kind.DesiredSize.Height);
            }
            return new Size(breite * Children.Count, hoehe);
        }

        protected override Size ArrangeOverride(Size flaeche)
        {
            var breite = Breite(flaeche.Width);
            for (var i = 0; i < Children.Count; i++)
                Children[i].Arrange(new Rect(i * breite, 0, breite, flaeche.Height));
            return flaeche;
        }
    }
}
