/*
 * Decides what happens after a remote session ends and also builds several pieces of UI: the tools
 * tab, the file drop target, the version line and footer, the sharing page and a mock of Android's
 * sharing prompt. SitzungEndete picks one of three paths. It stops when the server forbids
 * resuming, it waits for a restart the host announced earlier (through NeustartAngefordert), or it
 * retries the connection after a network drop. The field _wiederverbinden holds the
 * CancellationTokenSource of whichever wait or retry run is current. Each background run compares
 * itself to it by reference, stays quiet once replaced, and clears the field only while it still
 * owns it. The public static delegate properties near the end are slots for host sharing, chat and
 * access settings, and they stay null until something assigns them.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using ElvaVik.Codec.Abstractions;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;

namespace ElvaVik.Probe.Avalonia;

/// Eine Erscheinung für alle Plattformen.
public sealed partial class App : Application
{
    /// The tab: the band hangs over its top edge.
    Button LaufbandKnopf()
    {
        // Starts hidden and carries a name, and is handed to NetzlascheZustand below, which
        // decides when it shows.
        var zustand = new TextBlock
        {
            FontSize = 11, Foreground = Skin.Subtle,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsVisible = false, Name = "LaschenZustand"
        };
        // Only the bottom corners are rounded and the top border is zero, so the button looks
        // attached to the top edge of the window.
        var lasche = new Button
        {
            Name = "Werkzeuglasche",
            MinWidth = 76, MinHeight = 32,
            Padding = new Thickness(14, 2, 14, 5),
            CornerRadius = new CornerRadius(0, 0, 22, 22),
            Background = Skin.Leiste,
            BorderBrush = Skin.BorderSoft,
            BorderThickness = new Thickness(1, 0, 1, 1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(lasche, Sprache.T("Werkzeuge"));
        // Keeps a reference to the tab in an App field beyond this method.
        _radLasche = lasche;
        var messung = new Empfangsraten();
        // Ticks once a second into lage.BeiTakt. The timer is handed to NetzlascheZustand and is
        // not started here.
        var takt = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // NetzlascheZustand draws the tab, refreshes the host state and follows the swipe.
        var lage = new NetzlascheZustand { zustand = zustand, app = this, messung = messung, lasche = lasche, takt = takt };
        lasche.Content = lage.ErstelleInhalt(false);
        takt.Tick += lage.BeiTakt;

        // While the panel is open the tab stops receiving pointer input, so it cannot be pressed
        // or swiped a second time.
        LascheOffen = offen =>
        {
            lage.SetzeOffen(offen);
            lasche.IsHitTestVisible = !offen;
        };

        // Tunnel routing with handledEventsToo means the swipe handlers see press, move and
        // release before the button and its content handle them, even when those mark the events
        // handled.
        lasche.AddHandler(InputElement.PointerPressedEvent, lage.BeiDruck, RoutingStrategies.Tunnel, handledEventsToo: true);
        lasche.AddHandler(InputElement.PointerMovedEvent, lage.BeiBewegung, RoutingStrategies.Tunnel, handledEventsToo: true);
        lasche.AddHandler(InputElement.PointerReleasedEvent, lage.BeiLoslassen, RoutingStrategies.Tunnel, handledEventsToo: true);

        return lasche;
    }

    /// Allows dragging files onto the session surface: the files
    /// are sent one after the other, folders are skipped.
    void AblegenErlauben(Control flaeche, Action<string> melde)
    {
        // Drop support is only registered on desktop; on other platforms the surface accepts
        // nothing.
        if (!Desktop) return;
        DragDrop.SetAllowDrop(flaeche, true);
        flaeche.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Copy is offered only when a session is open and the payload contains files;
            // otherwise None makes the pointer show that dropping is not possible.
            e.DragEffects = _sitzung is not null && e.DataTransfer.Contains(DataFormat.File)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        flaeche.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            e.Handled = true;
            // The session is captured once; every file of this drop goes to that same session.
            if (_sitzung is not { } s) return;

            var eintraege = e.DataTransfer.TryGetFiles();
            if (eintraege is null) return;

            int ordner = 0;
            foreach (var eintrag in eintraege)
            {
                // Anything that is not a file, such as a folder, is counted and skipped instead of
                // being sent.
                if (eintrag is not IStorageFile datei) { ordner++; continue; }
                // Checked again before each send because the session may have been replaced or
                // closed during the previous await. For example, if three files are dropped and
                // the session closes during the first, the other two are dropped and the folder
                // notice is not shown either.
                if (!ReferenceEquals(s, _sitzung) || !s.IstOffen) return;
                // Awaited inside the loop, so files go out strictly one after another.
                await SendeEineDateiAsync(datei, s, melde);
            }
            // One notice covers any number of skipped folders.
            if (ordner > 0)
                melde(Sprache.T(
                    "Ordner werden nicht übertragen – bitte die Dateien darin ablegen."));
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }

    /// The session has ended: a pending connection may come back – unless the server
    /// does not allow resuming it.
    void SitzungEndete(Geraetezeile g, Fernsitzung sitzung, Action<string>? melde)
    {
        // WiederverbindenAbbrechen also clears an announced restart, so neither a restart wait nor
        // a network retry follows this end.
        if (!sitzung.WiederaufnahmeErlaubt)
        {
            // What the server asks for wins: any waiting reconnection ends.
            WiederverbindenAbbrechen();
            return;
        }

        // The pending restart of the host takes priority over everything else – its display leads.
        if (SitzungEndeteVielleichtWegenNeustart(g, melde!))
            return;

        // The restart wait above is not limited to desktop, but the network retry is. A second
        // session end while a run is already in progress starts no new one.
        if (!Desktop || _wiederverbinden is not null) return;

        // The three-minute timeout bounds the whole retry run. The source is stored in the field
        // before the run starts so the run can recognise itself as current.
        var lauf = _wiederverbinden = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // Fire-and-forget: the run reports only through melde, _meldeVerbindungsstand and
        // _zeigeSitzungsende.
        _ = NachNetzabbruchAsync(g, sitzung, melde!, lauf);
    }

    async Task NachNetzabbruchAsync(Geraetezeile g, Fernsitzung alteSitzung,
                                    Action<string> melde, CancellationTokenSource lauf)
    {
        try
        {
            // Set when the last attempt ended with Beenden, so the closing "please reconnect"
            // notice is not shown for a refusal.
            bool abgelehnt = false;
            // The first argument is the keep-going condition. Retrying stops as soon as the owner
            // disconnected the old session or another run has taken over _wiederverbinden.
            var gelang = await Wiederanlauf.VersucheAsync(
                () => !alteSitzung.VomBesitzerGetrennt
                      && ReferenceEquals(_wiederverbinden, lauf),
                async ct =>
                {
                    await VerbindeAsync(g with { Online = true }, ct, automatisch: true);
                    // An attempt passes when a current session exists and its Sitzungsende token
                    // is not cancelled. A null _sitzung gives null, which is not false, so it
                    // falls through to _aufbauWiederholbar, which picks between retrying and
                    // giving up.
                    var antwort = _sitzung?.Sitzungsende.IsCancellationRequested == false
                        ? Wiederanlauf.Ergebnis.Bestanden
                        : _aufbauWiederholbar
                            ? Wiederanlauf.Ergebnis.Wiederholen
                            : Wiederanlauf.Ergebnis.Beenden;
                    abgelehnt = antwort == Wiederanlauf.Ergebnis.Beenden;
                    return antwort;
                },
                (nr, gesamt, sekunden) =>
                    (_meldeVerbindungsstand ?? melde)(Sprache.T(
                        "Verbindung unterbrochen. Neuer Versuch {0} von {1} in {2} s.",
                        nr, gesamt, sekunden)),
                // One side can stop it on purpose.
                lauf.Token);

            // The notice appears only for a run that exhausted its attempts without a refusal or
            // an owner disconnect, was not cancelled, and is still the current run.
            if (!gelang && !abgelehnt && !alteSitzung.VomBesitzerGetrennt
                && !lauf.IsCancellationRequested
                && ReferenceEquals(_wiederverbinden, lauf))
                _zeigeSitzungsende?.Invoke(Sprache.T(
                    "Automatische Wiederverbindung beendet. Bitte „Neu verbinden“ wählen."));
        }
        catch (OperationCanceledException) when (lauf.IsCancellationRequested)
        {
            // Cancellation, including the three-minute timeout, shows the same notice but only
            // while this run is still current; a run that has been replaced ends silently.
            if (ReferenceEquals(_wiederverbinden, lauf))
                _zeigeSitzungsende?.Invoke(Sprache.T(
                    "Automatische Wiederverbindung beendet. Bitte „Neu verbinden“ wählen."));
        }
        finally
        {
            // Clears the field only if no newer run has replaced this one, so a newer source is
            // never lost. Disposing is unconditional because each run owns its own source.
            if (ReferenceEquals(_wiederverbinden, lauf)) _wiederverbinden = null;
            lauf.Dispose();
        }
    }

    /// The host announces a restart: a session end within the next three minutes
    /// counts as that restart.
    void NeustartAngefordert()
    {
        // Stores the host and the UTC time; SitzungEndeteVielleichtWegenNeustart later compares
        // both.
        var g = _aktuellesGeraet;
        if (g is not null)
            _neustartAngefordert = (g.HostId, DateTime.UtcNow);
    }

    /// Stops a pending automatic reconnection – before a manual one, so that it does not get in the way.
    void WiederverbindenAbbrechen()
    {
        // Cancel first, then forget the source. The run's own finally then finds itself no longer
        // current and leaves the field alone.
        _wiederverbinden?.Cancel();
        _wiederverbinden = null;
        // Also forgets an announced restart, so a later session end is not mistaken for it.
        _neustartAngefordert = null;
    }

    /// Did the session end within the announced restart window? Then wait for the host.
    bool SitzungEndeteVielleichtWegenNeustart(Geraetezeile g, Action<string> melde)
    {
        // Without a recorded announcement the caller goes on to the ordinary network retry.
        if (_neustartAngefordert is not (var hostId, var zeit)) return false;
        if (hostId != g.HostId) return false;
        // For example, a session ending 2.5 minutes after the announcement counts as the restart,
        // while one ending 3.5 minutes after is treated as an ordinary drop.
        if (DateTime.UtcNow - zeit > TimeSpan.FromMinutes(3))
            return false;

        // The announcement is consumed here, so only one session end can use it.
        _neustartAngefordert = null;
        // A network retry that is already running is cancelled in favour of the restart wait. The
        // wait's own eight-minute source then becomes current.
        _wiederverbinden?.Cancel();
        var lauf = _wiederverbinden = new CancellationTokenSource(TimeSpan.FromMinutes(8));
        _ = WarteAufNeustartAsync(g, melde, lauf);
        return true;
    }

    async Task WarteAufNeustartAsync(Geraetezeile g, Action<string> melde, CancellationTokenSource lauf)
    {
        var abbruch = lauf.Token;
        // The stopwatch drives the progress message, the 90-second rule and the final check after
        // the loop.
        var uhr = Stopwatch.StartNew();
        bool warWeg = false;
        try
        {
            while (!abbruch.IsCancellationRequested)
            {
                // Updated once per round, that is roughly every five seconds plus the time the
                // catalog fetch takes.
                melde(Sprache.T("Gerät startet neu … warte seit {0:0} s", uhr.Elapsed.TotalSeconds));
                // Throws OperationCanceledException on cancel or timeout, which the outer catch
                // turns into a normal exit.
                await Task.Delay(TimeSpan.FromSeconds(5), abbruch);

                // If the user quits something else in the meantime – the wait ends quietly.
                if (_katalog is not { } katalog) return;

                IReadOnlyList<DirectoryHost> hosts;
                // A failed fetch of these kinds just waits for the next round, since the directory
                // server may itself still be restarting.
                try { hosts = await katalog.FetchAsync(abbruch); }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
                {
                    continue; // The server does not need to be back yet either.
                }

                // A host that is missing from the list or offline marks the restart as really
                // underway. Reconnecting waits until the host has been seen gone and is back, or
                // until 90 seconds have passed. For example, seen offline at 20 s and online at 45
                // s reconnects at 45 s; a host that never drops reconnects at the first poll after
                // 90 s.
                var host = hosts.FirstOrDefault(h => h.HostId == g.HostId);
                if (host is null || !host.IsOnline)
                {
                    warWeg = true; // Marking: it has really gone down.
                    continue;
                }

                // Reconnect once it has been seen gone – or after 90 seconds at the latest.
                if (!warWeg && uhr.Elapsed < TimeSpan.FromSeconds(90))
                    continue;

                melde(Sprache.T("Gerät ist wieder da – verbinde neu …"));
                // Give it a moment to finish starting.
                await Task.Delay(TimeSpan.FromSeconds(8), abbruch);
                // The connect runs on the UI thread and checks the token again, since cancellation
                // may have come during the eight-second pause.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    if (!abbruch.IsCancellationRequested)
                        await VerbindeAsync(g with { Online = true }, abbruch, automatisch: true);
                });
                // Only one connect attempt is made here; this path does not retry it.
                return;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Same ownership rule as in NachNetzabbruchAsync: clear only if still current, always
            // dispose.
            if (ReferenceEquals(_wiederverbinden, lauf)) _wiederverbinden = null;
            lauf.Dispose();
        }

        // Reached only when the loop ends through cancellation; the return paths skip it. The
        // elapsed check separates the eight-minute timeout from an early manual cancel, which
        // stays silent. The six-second margin allows for the stopwatch starting after the source's
        // timer.
        if (uhr.Elapsed >= TimeSpan.FromMinutes(8).Subtract(TimeSpan.FromSeconds(6)))
            melde(Sprache.T("Das Gerät ist nach dem Neustart nicht zurückgekommen."));
    }

    /// Preview of the connection ring – via an environment variable, for eyeballing.
    internal static string? Ringvorschau =>
        Vorschau
        && Environment.GetEnvironmentVariable("ELVAVIK_RINGBILD") is { Length: > 0 } b ? b : null;

    /// A timed sequence of views for checking the connection status.
    static void RingvorschauZeigen(Ringwartefeld feld, string art, Action<string> melde)
    {
        // "1" and "2" show still states, "3" fails after 600 ms, and "4" holds at 85 % and then
        // finishes after 300 ms. Any other value plays the five stages below and finishes at 4.8
        // s.
        switch (art)
        {
            case "1":
                melde(Sprache.T("Verbinde über die Vermittlung …"));
                feld.Standbild(25, 0.9, -1);
                break;
            case "2":
                melde(Sprache.T("Verbunden · {0} · {1} Bild in {2:0} s", "direkt", 1, 2));
                feld.Standbild(100, 0.0, 0.3);
                break;
            case "3":
                melde(Sprache.T("Verbinde über die Vermittlung …"));
                feld.Schritt(55);
                DispatcherTimer.RunOnce(() =>
                {
                    melde("Verbindung nicht zustande gekommen");
                    feld.Gescheitert();
                }, TimeSpan.FromMilliseconds(600));
                break;
            case "4":
                // The scenario that left it stuck: sticking at 85 % until the first image arrives.
                melde(Sprache.T("Verbunden, warte auf das erste Bild …"));
                feld.Schritt(85);
                DispatcherTimer.RunOnce(() =>
                {
                    melde(Sprache.T("Verbunden · {0} · {1} Bild in {2:0} s", "direkt", 1, 1));
                    Dispatcher.UIThread.Post(() => feld.Fertig());
                }, TimeSpan.FromMilliseconds(300));
                break;
            default:
                // The real stages, in their order.
                var schritte = new (int Millisekunden, double Prozent, string Text)[]
                {
                    (1,    10, Sprache.T("Hole Anmeldung …")),
                    (700,  25, Sprache.T("Verbinde über die Vermittlung …")),
                    (2600, 55, "Frage um Zugang …"),
                    (3300, 75, "Zugang erteilt"),
                    (3600, 85, Sprache.T("Verbunden, warte auf das erste Bild …"))
                };
                // Every step is scheduled at once with its delay counted from now, not chained,
                // and each closure captures its own text and percentage.
                foreach (var (zeit, prozent, text) in schritte)
                    DispatcherTimer.RunOnce(() => { melde(text); feld.Schritt(prozent); },
                        TimeSpan.FromMilliseconds(zeit));
                DispatcherTimer.RunOnce(() =>
                {
                    melde(Sprache.T("Verbunden · {0} · {1} Bild in {2:0} s", "direkt", 1, 5));
                    Dispatcher.UIThread.Post(() => feld.Fertig());
                }, TimeSpan.FromMilliseconds(4800));
                break;
        }
    }

    /// Reports an account for abuse.
    public static System.Func<long, System.Threading.Tasks.Task<Missbrauchsantwort>>? KontoMelden
    { get; set; }

    /// Shares this device in the account – started from settings or toolbar.
    public static System.Func<System.Threading.Tasks.Task>? HostStarten { get; set; }

    /// Stop sharing from anywhere.
    public static System.Action? HostStoppen { get; set; }

    /// Whether sharing is running – for the buttons' labeling.
    public static System.Func<Hostfreigabe>? HostStand { get; set; }

    /// Brings in the one-time code from the outside, when the server asks.
    public static System.Func<System.Threading.Tasks.Task>? HostCodeHolen { get; set; }

    /// The tap helper.
    public static System.Action? SteuerhilfeOeffnen { get; set; }

    /// Whether a tap helper is enabled – for the labeling.
    public static System.Func<bool>? SteuerhilfeAn { get; set; }

    /// The protection check state.
    public static System.Func<Schutzpruefstand>? HostSchutzstand { get; set; }

    /// Keeps a protection check decision.
    public static System.Func<Schutzpruefstand, string, long, bool>? HostSchutzHalten { get; set; }

    /// The technical chat, from both sides.
    public static System.Func<string[]>? HostChatLesen { get; set; }

    /// The technical chat, sending.
    public static System.Func<string, bool>? HostChatSenden { get; set; }

    /// Whether permanent access is on.
    public static System.Func<bool>? DauerzugangAn { get; set; }

    /// Switches permanent access.
    public static System.Action<bool>? DauerzugangSetzen { get; set; }

    /// Whether requests from others are allowed.
    public static System.Func<bool>? FremdanfragenAn { get; set; }

    /// Switches requests from others.
    public static System.Action<bool>? FremdanfragenSetzen { get; set; }

    /// The sharing page.
    Control Freigabeseite()
    {
        // The sharing page is a single column capped at 680 pixels wide.
        var spalte = new StackPanel { Spacing = 12, MaxWidth = 680, HorizontalAlignment = HorizontalAlignment.Stretch };
        spalte.Children.Add(Titel(Sprache.T("Freigeben")));

        // Share this computer.
        spalte.Children.Add(Hostfreigabebereich());

        return spalte;
    }

    /// The version number.
    static string Fassungsnummer() =>
        ElvaVik.Probe.Kern.AppFassung.Lies(typeof(App).Assembly);

    internal static string Fassungszeile()
    {
        var zahl = Fassungsnummer(); var bau = Baumerkmal("ElvaVikBuild");
        // An empty version number is shown as "?".
        var text = Sprache.T("Fassung {0}", zahl.Length > 0 ? zahl : "?");
        if (bau is { Length: > 0 } && !zahl.EndsWith("." + bau, StringComparison.Ordinal) && bau != zahl)
            text += $" ({bau})";
        // The build date is parsed culture-independently and shown as a short date in the user's
        // culture. If it does not parse, it is left out.
        if (DateTime.TryParse(Baumerkmal("ElvaVikBaudatum"), System.Globalization.CultureInfo.InvariantCulture,
                              System.Globalization.DateTimeStyles.None, out var datum))
            text += $" · {datum.ToString("d", System.Globalization.CultureInfo.CurrentCulture)}";
        return text;
    }

    static Control Fusszeile()
    {
        var zahl = Fassungsnummer();
        var spalte = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 8)
        };
        try
        {
            // The asset URI is built from the assembly name. A missing image of the kinds caught
            // below only leaves the footer without its logo.
            spalte.Children.Add(new Image
            {
                Source = new Bitmap(AssetLoader.Open(new System.Uri(
                    $"avares://{typeof(App).Assembly.GetName().Name}/Assets/zeichen.png"))),
                Width = 56, Height = 56, Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }
        catch (Exception ex) when (ex is System.IO.FileNotFoundException or System.InvalidOperationException)
        { /* Without an image the page works just as well. */ }
        spalte.Children.Add(new TextBlock
        {
            Text = Sprache.T("Fassung {0}", zahl.Length > 0 ? zahl : "?"),
            Foreground = Skin.Subtle, FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        return spalte;
    }

    /// Android drawn how it looks on the host – for eyeballing the help page.
    static Control AndroidFreigabebild()
    {
        // The brushes follow the app's current light or dark theme, so the mock matches what
        // Android would show.
        var hell = !Skin.IstDunkel;
        // The same palette as on Android, after Material 3.
        var rahmen = new SolidColorBrush(Color.Parse(hell ? "#ECE6F0" : "#2B2930"));
        var schrift = new SolidColorBrush(Color.Parse(hell ? "#1D1B20" : "#E6E0E9"));
        var leise = new SolidColorBrush(Color.Parse(hell ? "#49454F" : "#CAC4D0"));
        var akzent = new SolidColorBrush(Color.Parse(hell ? "#6750A4" : "#D0BCFF"));

        // A local helper so every line of the mock gets the same wrapping text block and only
        // size, colour and weight vary.
        static TextBlock Text(string text, double groesse, Brush farbe,
                              FontWeight gewicht = FontWeight.Normal) => new()
        { Text = text, Foreground = farbe, FontSize = groesse,
          FontWeight = gewicht, TextWrapping = TextWrapping.Wrap };

        var knoepfe = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 22,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { Text(Sprache.T("Abbrechen"), 14, akzent, FontWeight.SemiBold),
                         Text(Sprache.T("Starten"), 14, akzent, FontWeight.SemiBold) }
        };

        var sprechblase = new Border
        {
            Background = rahmen,
            CornerRadius = new CornerRadius(22),
            Padding = new Thickness(18, 16),
            MaxWidth = 300,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    Text(Sprache.T("Mit elvavik aufnehmen oder streamen?"),
                         16, schrift, FontWeight.SemiBold),
                    Text(Sprache.T("Während der Freigabe sieht elvavik alles, was auf dem Bildschirm angezeigt wird, auch Mitteilungen."),
                         12.5, leise),
                    knoepfe
                }
            }
        };
        // The mock gets an accessible name so screen readers announce it as an example and do not
        // read it as a live dialog.
        AutomationProperties.SetName(sprechblase, Sprache.T("Beispiel: So sieht die Rückfrage von Android aus."));

        return new StackPanel
        {
            Name = "AndroidFreigabebild",
            Spacing = 8,
            Margin = new Thickness(0, 4, 0, 4),
            Children =
            {
                new TextBlock
                {
                    // The explanation sits above the mock, and together they form one named panel.
                    Text = Sprache.T("Danach fragt Android nach – dort auf „Starten“ tippen. Beenden über die Mitteilung oben oder hier mit „Freigabe beenden“."),
                    Foreground = Skin.Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap
                },
                sprechblase
            }
        };
    }
}
