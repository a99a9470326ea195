using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Die Geräte: Zustand der Liste, Verbinden mit der Kennung und die kleinen Glieder zwischen
/// Verzeichnis, Profil und Liste.
/// </summary>
public sealed partial class App : global::Avalonia.Application
{
    // The desktop list: the Kennung of the selected device and whether its details are shown.
    private string? _desktopAuswahl;
    private bool _desktopDetailsAn;
    // Below this width the desktop list closes the details pane.
    private const double BreiteSchmal = 560;
    // The directory's entries as last read for a profile write; new profile entries take their
    // address and name from here.
    private IReadOnlyList<DirectoryHost>? _katalogGeraete;
    // The desktop window of the device and group dialogs.
    private Window? _desktopBearbeitungsfenster;
    // Guards the device edit dialog against a second open within 800 ms.
    private DateTime _zuletztBearbeitet;
    // Set when the QR scanner is missing, so the connect page offers the manual way first.
    private bool _scannerErsatzweg;
    private List<Sitzungseintrag>? _verlauf;
    private (Geraetezeile, DateTime)? _laufendeSitzung;
    private const int VerlaufHoechstens = 200;
    // Lines the log page keeps from the end of the log.
    private const int ProtokollZeilen = 1000;

    // The group icons offered: every "Sym." path with its text key.
    private static IEnumerable<(string Sym, string TextKey)> GruppensymbolVorschlaege =>
        DesktopSymbole.Pfade.Keys.Where(k => k.StartsWith("Sym.", StringComparison.Ordinal)).Select(k => (k, "T.Gruppensymbol." + k[4..]));

    // Group names are the same when they match trimmed and ignoring case.
    private static bool NameGleich(string? a, string? b) => TextGleich(a, b);
    private static bool GruppeGleich(string? a, string? b) => TextGleich(a, b);

    private static JsonElement? Profilfeld(JsonElement e, string name) => JsonEigenschaft(e, name);

    /// <summary>The non-blank strings of a JSON array, trimmed; anything else gives none.</summary>
    private static string[] Profiltexte(JsonElement? e) => e is { ValueKind: JsonValueKind.Array } liste
        ? liste.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim()).Where(x => x.Length > 0).ToArray()
        : [];

    /// <summary>A directory entry as a list row; the profile's name, order, favourite and group come on top.</summary>
    private static Geraetezeile Aus(DirectoryHost h) => new(h.Name, "", h.HostId, h.HostFassung, "", h.IsOnline,
        Geraeteplattform.Bildart(null, [h.Name]) == "laptop", "", false, false, h.HostId, "", Geraeteinfo(h));

    /// <summary>
    /// Verbinden mit der Kennung aus dem Feld („Einmal verbinden“, mit Bestätigung am Gerät), oder
    /// das Gerät mit seinem Kopplungscode ins Konto aufnehmen – auf Dauer oder nur für diese Sitzung.
    /// </summary>
    private Control VerbindenMitKennung(TextBox kennung)
    {
        var f = new Kennungsformular
        {
            app = this, kennung = kennung, kopplung = Feld(Sprache.T("Code")), meldung = Werkzeugtext(""),
            einmal = Knopf(Sprache.T("Einmal verbinden")), mitCode = Verweis(Sprache.T("Gerät hinzufügen")),
            aufnehmen = Knopf(Sprache.T("Hinzufügen")),
        };
        var nurSitzung = Verweis(Sprache.T("Nur für diese Sitzung"));
        f.meldung.IsVisible = false;
        f.einmal.Width = DesktopVerbindenBreite;
        f.codebereich = new StackPanel { Spacing = 8, IsVisible = false, Children = { f.kopplung, f.aufnehmen, nurSitzung } };
        kennung.TextChanged += f.KennungGeaendert;
        kennung.KeyDown += f.KennungTaste;
        f.kopplung.KeyDown += f.KopplungTaste;
        f.einmal.Click += f.VerbindenGeklickt;
        f.mitCode.Click += f.CodebereichUmschalten;
        f.aufnehmen.Click += f.AufnehmenGeklickt;
        nurSitzung.Click += f.EinmalAufnehmenGeklickt;
        return new StackPanel
        {
            Spacing = 8, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left,
            Children = { new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { f.einmal, f.mitCode } }, f.codebereich, f.meldung },
        };
    }
}
