using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Probe.Avalonia;

/// <summary>Tells a phone shell that the hidden keyboard field has the focus.</summary>
public static class Hosts
{
    public static bool Wrapped { get; set; }
}

/// <summary>
/// Die Fernsitzung auf der Oberfläche: Zustand einer Verbindung, Bildausgabe, Eingabe am Bild und
/// die Bildwache.
/// </summary>
public sealed partial class App : global::Avalonia.Application
{
    // Watchdog tick, and the still time and gap its log line reports (Bildwachenstand keeps those).
    private const int BildwacheTaktMs = 500, BildwacheStillMs = 2500, BildwacheAbstandMs = 3000;
    // Largest remote cursor shape taken, in pixels per side.
    private const int ZeigerformHoechstens = 256;

    // The running connection: each attempt takes a new generation, so an older one stops quietly.
    private int _verbindungsGeneration;
    private ILiveDekoder? _dekoder;
    private System.Threading.Timer? _bildwacheTakt;
    private IDisposable? _sitzungsbegleitung;
    private Geraetezeile? _aktuellesGeraet;
    private bool _aufbauWiederholbar;
    private CancellationTokenSource? _wiederverbinden;
    private (string HostId, DateTime Zeit)? _neustartAngefordert;
    private Button? _trennenKnopf;
    // Opens the phone's tool band (Ctrl+Alt+Shift+F6); null in the work window.
    private Action? _werkzeugZeigen;
    private Action<string>? _zeigeSitzungsende;
    private Action<string>? _meldeVerbindungsstand;
    private Stopwatch _laufbandVorlaufSw = new();
    private PixelSize _anzeigeMass;

    // The remote pointer: its place (0..1), until when own movement holds back the device's echo,
    // and the shape the device reported.
    private (double, double)? _zeigerstelle;
    private DateTime _eigeneBewegungBis;
    private Action? ZeichneZeiger;
    private Action? ZoomZuruecksetzen;
    private Border? _hinweis;
    private bool _zeigerformAktiv;
    private Point _zeigerformHot;

    // The hidden keyboard field, the field that owns the special keys and the special-keys row.
    private TextBox? _tastaturfeld;
    private TextBox? _tastatur;
    private Border? _sondertasten;
    private Button? _sondertastenSchalter;
    private StackPanel? _sondertastenHalter;

    /// <summary>
    /// Takes a decoded picture (BGRA rows, from the decoder's thread). Pictures that come before
    /// the screen has taken the last one replace it, so at most one is waiting.
    /// </summary>
    private void ZeigeBild(byte[] bgra, int breite, int hoehe)
    {
        bool wartet;
        lock (_anzeigeSchloss)
        {
            wartet = _anzeigePuffer.Length > 0;
            _anzeigePuffer = bgra;
            _anzeigeMass = new PixelSize(breite, hoehe);
        }
        if (!wartet) Dispatcher.UIThread.Post(BildUebernehmen, DispatcherPriority.Render);
    }

    private void BildUebernehmen()
    {
        byte[] bgra;
        PixelSize mass;
        lock (_anzeigeSchloss)
        {
            (bgra, mass) = (_anzeigePuffer, _anzeigeMass);
            _anzeigePuffer = [];
        }
        if (mass.Width <= 0 || bgra.Length < mass.Width * mass.Height * 4) return;
        var alt = _bitmap;
        if (alt is null || alt.PixelSize != mass)
            _bitmap = new WriteableBitmap(mass, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using (var ziel = _bitmap.Lock())
            for (var y = 0; y < mass.Height; y++)
                Marshal.Copy(bgra, y * mass.Width * 4, ziel.Address + y * ziel.RowBytes, mass.Width * 4);
        _bild.Source = _bitmap;
        if (alt != _bitmap) alt?.Dispose();
        _bild.InvalidateVisual();
        ZeichneZeiger?.Invoke();
    }

    /// <summary>
    /// Input on the remote picture: the mouse through Zeigereingabe, touch and pen through
    /// Bildansicht (tap, drag, touchpad, pinch zoom), which also places the drawn pointer.
    /// </summary>
    private void BedienungAnschliessen()
    {
        var ansicht = new Bildansicht { app = this, zoom = 1, finger = new(), zweiFinger = new(), tippUhr = new(), uhr = new() };
        var maus = new Zeigereingabe { app = this, ziel = ansicht.Relativ };
        ZeichneZeiger = ansicht.SetzeZeiger;
        ZoomZuruecksetzen = ansicht.ZoomAufheben;
        _bild.PropertyChanged += ansicht.GroesseGeaendert;
        // The mouse comes first and marks its events handled, so Bildansicht gets touch and pen.
        _bild.PointerPressed += maus.Gedrueckt;
        _bild.PointerMoved += maus.Bewegt;
        _bild.PointerReleased += maus.Losgelassen;
        _bild.PointerWheelChanged += maus.Gedreht;
        _bild.LostFocus += maus.FokusVerloren;
        _bild.PointerPressed += ansicht.Gedrueckt;
        _bild.PointerMoved += ansicht.Bewegt;
        _bild.PointerReleased += ansicht.Losgelassen;
        _bild.PointerCaptureLost += ansicht.ErfassungVerloren;
        // Keys go out only while the picture has the focus; the drawn pointer replaces the own.
        _bild.Focusable = true;
        if (Desktop) _bild.Cursor = new Cursor(StandardCursorType.None);
    }

    /// <summary>The session's button number: 0 left, 1 right, 2 middle, 3 and 4 the side buttons.</summary>
    private static int Maustaste(PointerUpdateKind art) => art switch
    {
        PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => 1,
        PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => 2,
        PointerUpdateKind.XButton1Pressed or PointerUpdateKind.XButton1Released => 3,
        PointerUpdateKind.XButton2Pressed or PointerUpdateKind.XButton2Released => 4,
        _ => 0,
    };

    /// <summary>
    /// Keys the hidden keyboard field would take for itself (arrows, Back, Entf, Pos1 …) go to the
    /// remote first, with the held keys; printable keys stay text input.
    /// </summary>
    private void Sondertasten(object? sender, KeyEventArgs e)
    {
        // Each attached field adds this handler once; the first one sends.
        if (e.Handled || _tastatur is not { IsFocused: true } || _sitzung is null || IstDruckbar(e.Key)
            || Tastencode(e.Key) is not (> 0 and var vk) || IstHaltetaste(vk)) return;
        e.Handled = true;
        SendeTasteMitHaltetasten(vk);
    }

    /// <summary>Takes a reused control out of its old panel, so a new layout can adopt it.</summary>
    private static void Aushaengen(Control element)
    {
        if (element.Parent is Panel eltern) eltern.Children.Remove(element);
    }

    /// <summary>
    /// Frame watchdog, every BildwacheTaktMs: pictures keep arriving but none has been shown for 2.5 s, so
    /// the decoder starts afresh (Bildwachenstand allows that once every 3 s).
    /// </summary>
    private void Bildwache(Fernsitzung s, ILiveDekoder dekoder, Bildwachenstand stand)
    {
        if (s.Sitzungsende.IsCancellationRequested
            || !stand.VersucheEingriff(Environment.TickCount64, out var ohneAusgabeMs, out var bilder)) return;
        Protokoll?.Invoke($"Bildwache: {bilder} Bilder seit {ohneAusgabeMs} ms ohne Ausgabe, Dekoder neu");
        dekoder.Zuruecksetzen();
    }

    /// <summary>
    /// Someone (<paramref name="wer"/>) wants to join the session on this device: asked over the
    /// picture with "Zulassen" and "Ablehnen". Closing it, or no answer within 60 s, declines.
    /// </summary>
    private Task<bool> FrageDazuAsync(string geraet, string wer)
    {
        var antwort = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(() =>
        {
            var ja = new Button { Content = Sprache.T("Zulassen"), MinHeight = 44 };
            var nein = new Button { Content = Sprache.T("Ablehnen"), MinHeight = 44 };
            var blatt = new Flyout
            {
                Content = new StackPanel
                {
                    Spacing = 12, MaxWidth = 310,
                    Children =
                    {
                        new TextBlock { Text = geraet, FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                        new TextBlock { Text = Sprache.T("{0} möchte der Sitzung beitreten.", wer), TextWrapping = TextWrapping.Wrap },
                        ja, nein,
                    },
                },
            };
            ja.Click += (_, _) => { antwort.TrySetResult(true); blatt.Hide(); };
            nein.Click += (_, _) => { antwort.TrySetResult(false); blatt.Hide(); };
            blatt.Closed += (_, _) => antwort.TrySetResult(false);
            blatt.ShowAt(_bild);
            DispatcherTimer.RunOnce(() => { antwort.TrySetResult(false); blatt.Hide(); }, TimeSpan.FromSeconds(60));
        });
        return antwort.Task;
    }

    /// <summary>Test hook ELVAVIK_AUTOBEDIENEN: the pointer goes once round a circle on the remote.</summary>
    private static async Task ZeigerRundgangAsync(Fernsitzung s)
    {
        for (var i = 0; i <= 36 && s.IstOffen; i++)
        {
            s.Zeiger(0.5 + 0.25 * Math.Sin(i * Math.PI / 18), 0.5 - 0.25 * Math.Cos(i * Math.PI / 18));
            await Task.Delay(50);
        }
    }
}
