/*
 * Builds the tool wheel for phones and tablets out of the toolbar's buttons, and holds the state
 * that the transfer bar, chat, clipboard poller and tool rings share across the other parts of
 * App. Laufband mirrors each button as a round tile. Each tile is tied back to its button through
 * a WerkzeugkachelBindung. The method hands the wheel's open, close and is-open delegates back to
 * the caller and returns its outer border to be placed in the layout. The small context classes
 * carry a session, its tools and the app so that ring entries can call back into App later.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App
{
    // Transfer bar and toolbar.
    private Border? _uebertragungsleiste;
    private CancellationTokenSource? _uebertragungsabbruch;
    private bool _uebertragungAusblendenBeiArbeit;
    private TextBlock? _strgAltEntfBeschriftung;

    // Chat of the current session.
    private Button? _chatKnopf;
    private StackPanel? _chatZeilen;
    private Flyout? _chatFlyout;
    private Window? _chatFenster;

    // Automatic clipboard: the poller and the text last seen on either side.
    private DispatcherTimer? _ablageTakt;
    private string? _ablageZuletzt;
    private const int AblageHoechstens = 100_000;

    // Ring pages of the tool wheel, running tool jobs and the tool surface over the picture.
    private Action<Ringseite>? _ringFortsetzen, _ringAktualisieren;
    private Func<Action<Ringseite>>? _ringAntwort;
    private int _werkzeugAuftraege;
    private Action? _werkzeugSchliessen;
    private Control? _werkzeugUeberlage;
    private Button? _radLasche;
    private static Action<bool>? LascheOffen, LascheGestreift;
    private static Action? LascheWeiter;

    // Look of the wheel; Zeitlupe stretches its animations.
    private const double Zeitlupe = 1;
    /// <summary>
    /// Scales with RadMass like the tiles below, so the distance keeps its proportion to the tile
    /// size.
    /// </summary>
    private static double RingAbstand => 80 * RadMass;
    private static readonly IBrush HudSymbol = new ImmutableSolidColorBrush(Color.Parse("#22D3EE"));
    private static readonly IBrush HudSchrift = Brushes.White;

    // Symbols of the tool buttons and tools.
    private static string SymbolWerkzeuge => Symbol.Werkzeugkasten;
    /// <summary>
    /// SymbolIp, SymbolNetzwerk and SymNetzwerk all read the same "Sym.Netzwerk" entry, so they
    /// always give the same path.
    /// </summary>
    private static string SymbolIp => DesktopSymbole.Pfade["Sym.Netzwerk"];
    private static string SymbolNetzwerk => DesktopSymbole.Pfade["Sym.Netzwerk"];
    private static string SymNetzwerk => DesktopSymbole.Pfade["Sym.Netzwerk"];
    private static string SymNetzwerkplan => Symbol.Geraete;
    private static string SymNeustart => DesktopSymbole.Pfade["Aktualisieren"];
    private static string SymAusschalten => Symbol.EinAus;
    private static string SymSperren => DesktopSymbole.Pfade["Schloss"];
    private static string SymPerson => DesktopSymbole.Pfade["Person"];
    private static string SymTaskmanager => DesktopSymbole.Pfade["Protokoll"];
    private static string SymOrdner => DesktopSymbole.Pfade["Ordner"];
    private static string SymBildschirm => Symbol.Bildschirm;
    private static string SymWerkzeug => DesktopSymbole.Pfade["Sym.Werkzeuge"];

    // Texts of the own path tools.
    private const string EigeneFehler = "Die eigenen Werkzeuge ließen sich nicht lesen oder speichern.";
    private const string EigeneLokal = "Eigene Werkzeuge liegen nur auf diesem Gerät, für jedes Konto getrennt.";
    private const string EigeneNichtUnterstuetzt = "Dieses Gerät bietet dafür kein Pfadwerkzeug an.";
    private const string EigeneNurKonto = "Eigene Werkzeuge gibt es nur für Geräte im eigenen Konto.";
    private const string EigenePfadfehler = "Bitte einen Namen und einen gültigen Pfad für das Zielsystem eingeben.";

    // A direct action button of the toolbar: the action's id, the app and where to report.
    private sealed partial class Direktaktion
    {
        /// <summary>
        /// One tuple carries the action id together with the app and the report callback that the
        /// action needs when it runs.
        /// </summary>
        public (string id, (App app, Action<string> melde) kontext) auftrag;
        public Button direkt = null!;
    }

    // Schnellwerkzeug.Unterpunkte: the session, its tools and the order of the areas in the ring.
    private sealed class Werkzeugringkontext
    {
        public Schnellwerkzeug werkzeug = null!;
        public Fernsitzung? s;
        public IReadOnlyList<Fernsitzung.Werkzeug> liste = [];
        public string[] reihe = [];

        /// <summary>
        /// Ranks a tool by its place in reihe, so the ring order follows whatever reihe holds at
        /// the time of the call.
        /// </summary>
        internal int Rang(Fernsitzung.Werkzeug w) => RingRang(reihe, w);

        /// <summary>
        /// s is read with the null-forgiving operator, so s must be set before Punkt or
        /// EigeneWerkzeugeAsync runs; otherwise null is passed on to RingPunkt or
        /// EigenerWerkzeugringAsync.
        /// </summary>
        internal Unterpunkt Punkt(Fernsitzung.Werkzeug w) => werkzeug.app.RingPunkt(werkzeug.werkzeuge, s!, w, werkzeug.melde);

        internal Task<Ringseite> EigeneWerkzeugeAsync() => werkzeug.app.EigenerWerkzeugringAsync(werkzeug.werkzeuge, s!, liste, werkzeug.melde);
    }

    // A sample tool of the preview.
    private sealed class Vorschauwerkzeug
    {
        public Schnellwerkzeug werkzeug = null!;
        public string id = "";

        internal void Zeige() => werkzeug.app.ZeigeVorschauAusgabe(werkzeug.werkzeuge, id);
    }

    /// <summary>
    /// The tool wheel for phones and tablets: one tile per button of the toolbar; a button with a
    /// submenu opens its ring below the wheel.
    /// </summary>
    private Border Laufband(Panel leiste, out Action zeigen, out Action verstecken, out Func<bool> offen)
    {
        // Only direct Button children of the panel are taken, in their order, and ToArray copies
        // them now: buttons added to the panel later get no tile.
        var rad = new Werkzeugrad { app = this, knoepfe = leiste.Children.OfType<Button>().ToArray() };
        rad.anzahl = rad.knoepfe.Count;
        // A transparent background, unlike a null one, makes an Avalonia panel take pointer hits
        // over its whole area, including the gaps between tiles.
        rad.flaeche = new Canvas { Height = RadHoehe, Background = Brushes.Transparent };
        rad.bogen = new global::Avalonia.Controls.Shapes.Path { Stroke = HudSymbol, StrokeThickness = 1.2 };
        rad.trenner = new global::Avalonia.Controls.Shapes.Path { Stroke = HudSymbol, StrokeThickness = 1 };
        // The ring starts hidden and draws its arc and separators into the same canvas.
        rad.ring = new Canvas { Background = Brushes.Transparent, IsVisible = false, Children = { rad.bogen, rad.trenner } };
        rad.ringTitel = new TextBlock { Foreground = HudSchrift, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
        rad.ringHinweis = new TextBlock { Foreground = HudSchrift, FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        // The hint sits in a ScrollViewer so that a long text scrolls instead of stretching the
        // label.
        rad.ringLesen = new ScrollViewer { Content = rad.ringHinweis };
        rad.beschriftung = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.Parse("#D90B1220")), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6), Margin = new Thickness(16, 0), IsVisible = false,
            Child = new StackPanel { Spacing = 4, Children = { rad.ringTitel, rad.ringLesen } }
        };
        // The wheel's outer border, returned to the caller; its transform origin at the top centre
        // (0.5, 0) makes any scale applied to it grow downward from the middle of its top edge.
        rad.huelle = new Border
        {
            IsVisible = false, VerticalAlignment = VerticalAlignment.Top,
            RenderTransformOrigin = new RelativePoint(0.5, 0, RelativeUnit.Relative),
            Child = new StackPanel { Children = { rad.flaeche, rad.ring, rad.beschriftung } }
        };
        for (var i = 0; i < rad.anzahl; i++)
        {
            // The tile shows the button's symbol and label; the button keeps its own content.
            var knopf = rad.knoepfe[i];
            // When the button's content is not a Panel, inhalt is null, so the tile gets an empty
            // title and no symbol.
            var inhalt = (knopf.Content as Panel)?.Children;
            var titel = inhalt?.OfType<TextBlock>().FirstOrDefault()?.Text ?? "";
            var figur = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // A new Path is made with the same geometry, because an Avalonia control can have only
            // one parent and the original stays in the button.
            if (inhalt?.OfType<global::Avalonia.Controls.Shapes.Path>().FirstOrDefault() is { } zeichen)
                figur.Children.Add(new global::Avalonia.Controls.Shapes.Path
                {
                    Data = zeichen.Data, Stroke = HudSymbol, StrokeThickness = 1.7, StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round, Width = 26, Height = 26, Stretch = Stretch.Uniform
                });
            figur.Children.Add(new TextBlock
            {
                Text = titel, Foreground = HudSchrift, FontSize = 10, TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap, MaxWidth = 84 * RadMass, MaxLines = 2
            });
            // A CornerRadius of half the size, 43 of 86, makes the tile a circle. The tile takes
            // no pointer hits itself and copies IsEnabled only once; later changes reach it
            // through the button's PropertyChanged handler below.
            var kachel = new Aktionsflaeche
            {
                Width = 86 * RadMass, Height = 86 * RadMass, CornerRadius = new CornerRadius(43 * RadMass), Child = figur,
                IsHitTestVisible = false, IsEnabled = knopf.IsEnabled,
                RenderTransformOrigin = RelativePoint.Center, RenderTransform = new ScaleTransform(1, 1)
            };
            // Screen readers get the same title as the button's label.
            AutomationProperties.SetName(kachel, titel);
            // The binding keeps the button, the tile, the wheel and the index i together, so a
            // tile chosen in the wheel maps back to the button at the same place.
            var bindung = new WerkzeugkachelBindung { knopf = knopf, indexWerkzeug = i, kachel = kachel, rad = rad };
            kachel.Ausfuehren = bindung.Auswaehlen;
            kachel.GotFocus += bindung.BeiFokus;
            knopf.PropertyChanged += bindung.BeiEigenschaftswechsel;
            rad.kacheln.Add(kachel);
            rad.flaeche.Children.Add(kachel);
        }
        // Called only after the loop, when rad.kacheln and the canvas hold every tile.
        rad.Anschliessen();
        // LascheWeiter is static, so the wheel built by the latest Laufband call replaces any
        // earlier one for all App instances.
        LascheWeiter = rad.ZeigeOderAktualisiere;
        // The caller opens, collapses and queries the wheel only through these three delegates.
        zeigen = rad.Oeffne;
        verstecken = rad.Einklappen;
        offen = rad.IstOffen;
        return rad.huelle;
    }
}
