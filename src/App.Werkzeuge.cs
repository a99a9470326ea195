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
    private Border? _uebLeiste;
    private CancellationTokenSource? _uebAbbruch;
    private bool _uebAusblendenBeiArbeit;
    private TextBlock? _saeBeschriftung;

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

    // Symbols of the tool buttons and tools.
    private static string SymbolWerkzeuge => Symbol.Werkzeugkasten;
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
    private sealed partial class fc
    {
        public (string id, (App bdc, Action<string> melde) bds) bdv;
        public Button direkt = null!;
    }

    // fk.Unterpunkte: the session, its tools and the order of the areas in the ring.
    private sealed class fp
    {
        public fk bfp = null!;
        public Fernsitzung? s;
        public IReadOnlyList<Fernsitzung.Werkzeug> liste = [];
        public string[] reihe = [];

        internal int bfq(Fernsitzung.Werkzeug w) => RingRang(reihe, w);

        internal Unterpunkt bfr(Fernsitzung.Werkzeug w) => bfp.bey.RingPunkt(bfp.werkzeuge, s!, w, bfp.melde);

        internal Task<Ringseite> bfs() => bfp.bey.EigenerWerkzeugringAsync(bfp.werkzeuge, s!, liste, bfp.melde);
    }

    // A sample tool of the preview.
    private sealed class fq
    {
        public fk bft = null!;
        public string id = "";

        internal void bfu() => bft.bey.ZeigeVorschauAusgabe(bft.werkzeuge, id);
    }
}
