using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Codec.OpenH264;
using ElvaVik.DeviceDirectory.Client;
using QRCoder;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Die Hülle als Oberfläche.
/// </summary>
public sealed partial class App : global::Avalonia.Application
{
    /// <summary>
    /// Schreibt nach einer kurzen Frist ein Bild der Ansicht in Telefonbreite in die Datei aus
    /// ELVAVIK_SELBSTBILD – nur in der Vorschau.
    /// </summary>
    [Conditional("DEBUG")]
    private static void SelbstbildMobil(Control ansicht)
    {
        var ziel = Environment.GetEnvironmentVariable("ELVAVIK_SELBSTBILD");
        // Besides the DEBUG condition, this runs only in preview with a target file set.
        if (!Vorschau || string.IsNullOrEmpty(ziel)) return;
        Dispatcher.UIThread.Post(async () =>
        {
            // Waits before taking the image so the view has been laid out and drawn.
            await Task.Delay(3000);
            // Auf Telefonbreite, ganz gleich wie breit das Gerät ist.
            ansicht.Width = 390;
            ansicht.Height = 1000;
            // The new width only takes effect on the next layout pass. Measure and Arrange are
            // called here so Render draws the phone-width layout straight away.
            ansicht.Measure(new Size(390, 1000));
            ansicht.Arrange(new Rect(0, 0, 390, 1000));
            using (var bild = new RenderTargetBitmap(new PixelSize(390, 1000), new Vector(96, 96)))
            {
                bild.Render(ansicht);
                bild.Save(ziel, PngBitmapEncoderOptions.Default);
            }
            // Resetting both sizes to NaN gives layout back to the parent. Without it the view
            // stays fixed at 390 by 1000 after the image is taken.
            ansicht.Width = ansicht.Height = double.NaN;
            ansicht.InvalidateMeasure();
        });
    }

    private static void Selbstbild(Window fenster)
    {
        var ziel = Environment.GetEnvironmentVariable("ELVAVIK_SELBSTBILD");
        if (string.IsNullOrEmpty(ziel)) return;
        fenster.Opened += async (_, _) =>
        {
            // Bildgröße in Vielfachen des Fensters.
            await Task.Delay(3000);
            // Only factors from 1 to 3 are accepted. A missing, unparsable or out-of-range value
            // gives 2.
            var bildfaktor = int.TryParse(Environment.GetEnvironmentVariable("ELVAVIK_BILDFAKTOR"),
                out var f) && f >= 1 && f <= 3 ? f : 2;
            // Each bound is cast to int before it is multiplied, so fractions are dropped first.
            // With a window of 400.6 by 800 and factor 2, the image is 800 by 1600 pixels at 192
            // dpi.
            using var bild = new RenderTargetBitmap(new PixelSize((int)fenster.Bounds.Width * bildfaktor,
                (int)fenster.Bounds.Height * bildfaktor), new Vector(96 * bildfaktor, 96 * bildfaktor));
            bild.Render(fenster);
            bild.Save(ziel, PngBitmapEncoderOptions.Default);
            // In der Vorschau ist nach dem Selbstbild nichts mehr zu tun; die App beendet sich.
            if (Vorschau && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ELVAVIK_SELBSTBILD")))
                (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        };
    }

    private void ZeigeScannerErsatzweg()
    {
        // The flag is set before tab 1 is drawn so that tab shows the fallback.
        _scannerErsatzweg = true;
        Zeige(1);
    }

    /// <summary>
    /// Der Codeleser der Hülle. Ohne ihn gibt es keinen Knopf zum Scannen.
    /// </summary>
    public static Func<Task<string?>>? QrScanner { get; set; }

    /// <summary>
    /// Fordert den Familienlink an: läuft die App schon, nimmt sie ihn gleich an, sonst beim Start.
    /// </summary>
    public static void FamilienlinkAnfordern() {
        // The flag covers the case where the app is not running yet: LinkAnschliessen picks it up
        // at start. A running app also gets the link at once.
        _familienStart = true;
        var laufend = global::Avalonia.Application.Current;
        if (laufend is App app) {
            // Posted to the UI thread because the shell may call this from elsewhere.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                app.NimmLinkAn("elvavik://familie"));
        }
    }

    /// <summary>Wurde ein anderer Reiter gewählt, gehört der wartende Link nicht mehr hierher.</summary>
    private void ReiterGewaehlt(int reiter)
    {
        // While navigation is locked, the tab does not change and the waiting link is kept.
        if (!NavigationFreigegeben) return;
        _wartenderLink = null;
        // Choosing tab 3 by hand clears the settings target that links set to 3.
        if (reiter == 3) _einstellungenReiter = -1;
        Zeige(reiter);
    }

    /// <summary>
    /// Einstiege von aussen: der angeforderte Familienlink und Links, mit denen das Betriebssystem
    /// die App aktiviert.
    /// </summary>
    private void LinkAnschliessen()
    {
        if (_familienStart) { _familienStart = false; NimmLinkAn("elvavik://familie"); }
        // Without an activatable lifetime, only the requested family link is handled.
        if (TryGetFeature(typeof(IActivatableLifetime)) is not IActivatableLifetime aktiv) return;
        aktiv.Activated += (_, e) =>
        {
            // Only the elvavik scheme is accepted, in any letter case. OriginalString passes the
            // link on as it was received.
            if (e is ProtocolActivatedEventArgs p && p.Uri is Uri einstieg &&
                einstieg.Scheme.Equals("elvavik", StringComparison.OrdinalIgnoreCase))
                Dispatcher.UIThread.Post(() => NimmLinkAn(einstieg.OriginalString));
        };
    }

    /// <summary>
    /// Nimmt einen Link an: der Familienlink öffnet die Einstellungen, ein Link zum Hinzufügen
    /// wird gemerkt und im aktuellen Reiter gezeigt.
    /// </summary>
    private bool NimmLinkAn(string link)
    {
        // The family link is checked before the add-link parser, so it never counts as an add
        // link.
        if (Familienlink.IstGueltig(link))
        {
            _einstellungenReiter = 3;
            _wartenderLink = null;
            // Until the catalogue is loaded, the family link only marks itself as waiting and tab
            // 0 is shown. Once it is loaded, the settings tab opens directly.
            _familienLinkWartet = _katalog == null;
            Zeige(_familienLinkWartet ? 0 : 3);
            return true;
        }
        if (!Hinzufuegelink.Lies(link, out var kennung, out var code))
        {
            Protokoll?.Invoke("Link nicht erkannt");
            // Returning false lets the scanner show its hint about the wrong code.
            return false;
        }
        Protokoll?.Invoke("Link zum Hinzufügen erhalten: " + Uebersicht.Gruppiert(kennung));
        _wartenderLink = (kennung, code);
        Zeige(_reiter);
        return true;
    }

    /// <summary>Eine Seite zum Hinzufügen – von Hand oder aus einem eingesammelten Code gleichermaßen.</summary>
    private Control Hinzufuegeseite(string kennung, string code)
    {
        var meldung = new TextBlock { Foreground = Skin.Subtle, FontSize = 14, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var ja = Knopf(Sprache.T("Hinzufügen"));
        var nein = new Button
        {
            Content = Sprache.T("Abbrechen"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(14, 12),
            Background = Brushes.Transparent,
            Foreground = Skin.Subtle,
            FontSize = 15,
        };
        // Die Knöpfe stehen untereinander.
        var knoepfe = new StackPanel { Spacing = 10, Children = { ja, nein } };
        var bestaetigung = new Linkbestaetigung { app = this, kennung = kennung, code = code, meldung = meldung, knoepfe = knoepfe, ja = ja };
        nein.Click += bestaetigung.Abbrechen;
        // Claims the device with its pairing code; the result shows with "Jetzt verbinden" and
        // "Zur Geräteliste".
        ja.Click += bestaetigung.Aufnehmen;
        // Steht die Kennung schon im Konto, sagt die Seite das gleich.
        if (_geraete?.FirstOrDefault(bestaetigung.PasstZurKennung) is { } da)
        {
            meldung.Text = Sprache.T("{0} steht schon in deinem Konto.", da.Name);
            meldung.IsVisible = true;
        }
        return new StackPanel
        {
            Spacing = 16,
            Children =
            {
                Titel(Sprache.T("Gerät hinzufügen")),
                Karte(new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock { Text = Sprache.T("Kennung"), Foreground = Skin.Subtle, FontSize = 13 },
                        new TextBlock { Text = Uebersicht.Gruppiert(kennung), Foreground = Skin.Action,
                            FontSize = 30, FontWeight = FontWeight.Bold, FontFamily = new FontFamily("Menlo, Consolas, monospace") },
                        new TextBlock
                        {
                            Text = _konto.Length > 0
                                ? Sprache.T("Soll dieses Gerät in dein Konto ({0}) aufgenommen werden? Danach erreichst du es von hier und vom Support am PC.", _konto)
                                : Sprache.T("Soll dieses Gerät in dein Konto aufgenommen werden?"),
                            Foreground = Skin.Ink, FontSize = 15, TextWrapping = TextWrapping.Wrap,
                        },
                        new TextBlock
                        {
                            Text = Sprache.T("Am Rechner steht danach, in wessen Geräteliste er kam."),
                            Foreground = Skin.Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                        },
                        meldung,
                    },
                }),
                knoepfe,
            },
        };
    }

    /// <summary>Der Codeleser als Zugang – mobil, wo Kamera der einzige Weg ist, am Schreibtisch neben der Eingabe.</summary>
    private Control? ScanKnopf()
    {
        // The scanner is read once. Without one, there is no scan button at all, and callers get
        // null.
        var scanner = QrScanner;
        if (scanner is null) return null;
        var hinweis = new TextBlock { Foreground = Skin.Subtle, FontSize = 13, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var scan = Knopf(Sprache.T("QR-Code scannen"));
        scan.Click += async (_, _) =>
        {
            hinweis.IsVisible = false;
            string? wert;
            // Scanning has three outcomes: a missing camera leads to the fallback, other failures
            // show their message, and null means the user cancelled.
            try { wert = await scanner(); }
            catch (ScannerNichtVerfuegbarException)
            {
                // Ohne Kamera führt der Ersatzweg weiter.
                ZeigeScannerErsatzweg();
                return;
            }
            catch (Exception e) { hinweis.Text = Sprache.T("Kamera nicht verfügbar: ") + e.Message; hinweis.IsVisible = true; return; }
            // Wer abbricht, bleibt, wo er ist.
            if (wert is null) return;
            if (!NimmLinkAn(wert)) { hinweis.Text = Sprache.T("Das ist kein elvavik-Code. Den richtigen zeigt der Rechner unter „Kennung anzeigen“."); hinweis.IsVisible = true; }
        };
        return new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = Sprache.T("Oder den QR-Code im Kennungsfenster des Rechners scannen – das Gerät kommt in dein Konto."),
                    Foreground = Skin.Subtle, FontSize = 13.5, TextWrapping = TextWrapping.Wrap },
                scan, hinweis,
            },
        };
    }

    /// <summary>Ob die Sondertastenzeile offen ist; gemerkt in einer Einstellungsdatei.</summary>
    private static bool SondertastenOffen
    {
        // A missing or unreadable file counts as closed; only the text "1" after trimming counts
        // as open.
        get { try { return File.ReadAllText(Einstellungsdatei("elvavik-sondertasten")).Trim() == "1"; } catch (Exception) { return false; } }
        // The directory is taken from any name inside it. Write errors are swallowed.
        set { try { Directory.CreateDirectory(Path.GetDirectoryName(Einstellungsdatei("x"))!); File.WriteAllText(Einstellungsdatei("elvavik-sondertasten"), value ? "1" : "0"); } catch (Exception) { } }
    }

    /// <summary>Die Zeile über der Tastatur mit den Tasten, die kein Zeichen haben.</summary>
    private Panel Sondertastenzeile()
    {
        var grundreihe = new UniformGrid { Rows = 1 };
        var fnreihe = new UniformGrid { Rows = 1, IsVisible = false };
        // Der Schalter liegt über dem Rand der Zeile, an ihrer rechten Ecke.
        var zeile = new Border
        {
            Background = Skin.Panel,
            BorderBrush = Skin.Border,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(2, 3),
            IsVisible = SondertastenOffen,
            Child = new Panel
            {
                Children =
                {
                    grundreihe, fnreihe,
                },
            },
        };
        // Kept so ZeichneSondertastenSchalter can read whether the row is open.
        _sondertasten = zeile;
        var schalter = new Button
        {
            Content = "⌨ Fn", FontSize = 12, FontWeight = FontWeight.SemiBold,
            Foreground = Skin.Ink, Background = Skin.Panel, BorderBrush = Skin.Border,
            BorderThickness = new Thickness(1, 1, 1, 0), CornerRadius = new CornerRadius(8, 8, 0, 0),
            Padding = new Thickness(12, 5), Margin = new Thickness(0, 0, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Focusable = false,
        };
        schalter.Click += (_, _) =>
        {
            // The row's visibility is set from the stored value after it is written.
            SondertastenOffen = !zeile.IsVisible;
            zeile.IsVisible = SondertastenOffen;
            ZeichneSondertastenSchalter();
            Vibrieren?.Invoke(Spuerbar.Leicht);
            // Focus goes back to the keyboard field so typing continues after the tap.
            _tastaturfeld?.Focus();
        };
        _sondertastenSchalter = schalter;
        ZeichneSondertastenSchalter();
        // The holder starts hidden, whatever the stored setting for the row is.
        _sondertastenHalter = new StackPanel
        {
            // Unten am Rand; der Schalter sitzt über der Zeile.
            VerticalAlignment = VerticalAlignment.Bottom, IsVisible = false,
            Children = { _sondertastenSchalter, zeile },
        };
        // Die Tasten, die der Rechner als gehalten annehmen soll.
        foreach (var (name, vk) in new[] { (Sprache.T("Strg"), Strg), ("Alt", Alt), ("⇧", Umschalt), ("Win", Win) })
        {
            var knopf = Taste(name);
            var taste = vk;
            // Antippen: aus → einmal → fest → aus. Festgehalten ist die Taste dick umrandet.
            knopf.Click += (_, _) =>
            {
                // _haltetasten must hold an entry for every key registered here.
                _haltetasten[taste] = _haltetasten[taste] switch
                {
                    Haltezustand.Aus => Haltezustand.Einmal,
                    Haltezustand.Einmal => Haltezustand.Fest,
                    _ => Haltezustand.Aus,
                };
                // Kurze Rückmeldung über die Hülle.
                Vibrieren?.Invoke(Spuerbar.Leicht);
                ZeichneHaltetasten();
                _tastaturfeld?.Focus();
            };
            // Only keys registered here are redrawn by ZeichneHaltetasten.
            _halteknoepfe[vk] = knopf;
            grundreihe.Children.Add(knopf);
        }
        foreach (var (name, vk) in new[]
        {
            ("Esc", 0x1B), ("Tab", 0x09), ("←", 0x25), ("↑", 0x26), ("↓", 0x28), ("→", 0x27),
        })
            grundreihe.Children.Add(Sendetaste(name, vk));
        // Fn schaltet auf die zweite Reihe: F-Tasten, Entf, Pos 1, Ende.
        var fn = Taste("Fn");
        grundreihe.Children.Add(fn);
        // F1 is 0x70 and F12 is 0x7B.
        for (var f = 1; f <= 12; f++) fnreihe.Children.Add(Sendetaste("F" + f, 0x6F + f));
        fnreihe.Children.Add(Sendetaste(Sprache.T("Entf"), 0x2E));
        fnreihe.Children.Add(Sendetaste(Sprache.T("Pos1"), 0x24));
        fnreihe.Children.Add(Sendetaste(Sprache.T("Ende"), 0x23));
        var abc = Taste("abc");
        fnreihe.Children.Add(abc);
        // Only one of the two rows is visible at a time; Fn and abc switch between them.
        fn.Click += (_, _) => { grundreihe.IsVisible = false; fnreihe.IsVisible = true; _tastaturfeld?.Focus(); };
        abc.Click += (_, _) => { fnreihe.IsVisible = false; grundreihe.IsVisible = true; _tastaturfeld?.Focus(); };
        return _sondertastenHalter;
    }

    private void ZeichneSondertastenSchalter()
    {
        // Does nothing until Sondertastenzeile has built the switch and the row.
        if (_sondertastenSchalter is not { } b || _sondertasten is not { } z) return;
        b.Background = z.IsVisible ? Skin.Action : Skin.Panel;
        b.Foreground = z.IsVisible ? Skin.OnAction : Skin.Ink;
    }

    /// <summary>Eine Taste der Sondertastenzeile.</summary>
    private static Button Taste(string text)
    {
        var b = new Button
        {
            Content = text, FontSize = 13, FontWeight = FontWeight.SemiBold,
            Foreground = Skin.Ink, Background = Skin.Paper, BorderBrush = Skin.BorderSoft,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(0, 7), Margin = new Thickness(2, 0), MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // Die Taste nimmt dem Tastaturfeld nicht den Fokus.
        b.Focusable = false;
        return b;
    }

    /// <summary>
    /// Eine Taste, die beim Antippen als Taste samt den gehaltenen Tasten an den Rechner geht.
    /// </summary>
    private Button Sendetaste(string text, int vk)
    {
        var b = Taste(text);
        // Focus returns to the keyboard field after each key sent.
        b.Click += (_, _) => { SendeTasteMitHaltetasten(vk); _tastaturfeld?.Focus(); };
        return b;
    }

    /// <summary>Zeigt an den Haltetasten, ob sie aus, einmal oder fest gehalten sind.</summary>
    private void ZeichneHaltetasten()
    {
        foreach (var (vk, knopf) in _halteknoepfe)
        {
            var zustand = _haltetasten[vk];
            knopf.Background = zustand == Haltezustand.Aus ? Skin.Paper : Skin.Action;
            knopf.Foreground = zustand == Haltezustand.Aus ? Skin.Ink : Skin.OnAction;
            // Einmal and Fest share the same colours; only the thicker dark border marks Fest.
            knopf.BorderBrush = zustand == Haltezustand.Fest ? Skin.Ink : Skin.BorderSoft;
            knopf.BorderThickness = new Thickness(zustand == Haltezustand.Fest ? 2 : 1);
        }
    }
}
