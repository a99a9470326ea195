using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Einstellungen, Info, Hilfe und Aktualisierung: Zustand und kleine Glieder, die ihre Seiten
/// brauchen.
/// </summary>
public sealed partial class App : Application
{
    // The update line on the info page, and the gate that lets only one update check run.
    private TextBlock? _aktualisierungsinfo;
    private int _pruefungLaeuft;

    // Lock screen: its breathing animation, its error line, and the app lock's state.
    private IDisposable? _atmen;
    private TextBlock? _sperrfehler;
    private TextBlock? _geraetesperrhinweis;
    private bool _imHintergrund, _pruefeGerade;
    private int _entsperrversuch;

    private static bool? _kompakteZeilen;

    // Help pictures per scheme and step, decoded once.
    private static readonly Dictionary<string, Bitmap> Anleitungsbilder = [];

    private const string Datenschutzseite = "https://remote-help.example/datenschutz";

    private static TextBlock Hilfetext(string text, double groesse) => Fliesstext(text, groesse, Skin.Ink);

    /// <summary>A value of the app's AssemblyMetadata (ElvaVikBuild, ElvaVikBaudatum); null without it.</summary>
    private static string? Baumerkmal(string name) => Metadatenwert(name);

    /// <summary>A problem report goes out as a mail with version, device and system.</summary>
    private Control ProblemMelden() => Verweisknopf(MenueText("rueckmeldung"),
        "mailto:hallo@support.example?subject=" + Uri.EscapeDataString("elvavik " + Fassungsnummer())
        + "&body=" + Uri.EscapeDataString(Fassungszeile() + "\n" + System.Runtime.InteropServices.RuntimeInformation.OSDescription + "\n\n"));

    private static Typeface Listenschriftart => new(Schrift);

    // Tiles of the settings overview, on the same 24 grid as DesktopSymbole.
    private static string ZeichenDarstellung => DesktopSymbole.Pfade["Palette"];
    private static string ZeichenHerz => DesktopSymbole.Pfade["Sym.Herz"];
    private static string ZeichenHilfe => DesktopSymbole.Pfade["Hilfe"];
    private static string ZeichenDatenschutz => DesktopSymbole.Pfade["Schloss"];
    private static string ZeichenInfo => DesktopSymbole.Pfade["Hinweis"];
    private const string ZeichenAppSymbol = "M6,3 H18 A3,3 0 0 1 21,6 V18 A3,3 0 0 1 18,21 H6 A3,3 0 0 1 3,18 V6 A3,3 0 0 1 6,3 Z M9,9 H15 V15 H9 Z";
    private const string ZeichenSprache = "M21,12 A9,9 0 1 1 3,12 A9,9 0 1 1 21,12 Z M3,12 H21 M12,3 C9.5,5.5 9.5,18.5 12,21 M12,3 C14.5,5.5 14.5,18.5 12,21";
    private const string ZeichenGlocke = "M6,16.5 V11 A6,6 0 0 1 18,11 V16.5 L19.5,18 H4.5 Z M10,20.5 H14";
    private const string ZeichenAbmelden = "M14,4 H6 V20 H14 M10,12 H21 M17.5,8.5 L21,12 L17.5,15.5";

    private sealed partial record Uebersichtsmass
    {
        // A group's height: its rows and the one-pixel lines between them.
        private double Gruppenzeilenhoehe(Einstellungspunkt[] gruppe) => gruppe.Length * Zeile + gruppe.Length - 1;
    }
}
