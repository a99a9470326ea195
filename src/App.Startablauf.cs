/*
 * Builds and shows the app's main view once the framework is initialized, then starts background
 * work. FrameworkFertigstellen chooses either a desktop shell or a mobile layout (header, bottom
 * bar, scrolling page). It wires overview callbacks, fonts and keyboard handling, then hands the
 * root frame `_rahmen` to a single view or a window. In preview mode, environment variables inject
 * sample devices, colour schemes and screens in place of real data. Outside preview it checks for
 * updates every ten minutes, runs a network probe, locks the app and posts
 * AnmeldungWiederherstellenAsync, which restores a remembered "account\ntoken" login and loads the
 * device catalog.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;
using ElvaVik.Transport.WebRtc;
using QRCoder;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>
    /// Sets _hauptansicht and _rahmen.Child before the first Zeige call, so the text-size handler
    /// below can tell whether the main view is showing; base.OnFrameworkInitializationCompleted
    /// runs last.
    /// </summary>
    private void FrameworkFertigstellen()
    {
        BeobachteWiderruf();
        if (Vorschau)
        {
            // With ELVAVIK_ANMELDEBILD=1 the device list stays null; any other value uses the
            // sample devices.
            _geraete = Environment.GetEnvironmentVariable("ELVAVIK_ANMELDEBILD") == "1"
                ? null : Uebersicht.Beispiel;
            if (_geraete is not null)
            {
                string? gruppenbild = Environment.GetEnvironmentVariable("ELVAVIK_GRUPPENBILD");
                if (!string.IsNullOrEmpty(gruppenbild))
                {
                    // Assigns groups by index modulo 3, so devices 0, 1, 2, 3 get Familie, Büro,
                    // no change, Familie.
                    _geraete = [.. _geraete.Select(
                        (g, i) => i % 3 == 0 ? g with { Gruppe = "Familie" }
                            : i % 3 == 1 ? g with { Gruppe = "Büro" } : g)];
                    // The map compares keys case-insensitively in the current culture, so
                    // "familie" finds the same symbol as "Familie".
                    Uebersicht.Gruppensymbole = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase)
                    {
                        ["Familie"] = "Sym.Haus",
                        ["Büro"] = "Sym.Aktentasche",
                    };
                    if (gruppenbild == "symbol")
                    {
                        // Posted at Background priority, so the symbol picker opens only after
                        // this method has finished building the view.
                        Dispatcher.UIThread.Post(() => GruppeSymbolWaehlen("Familie"), DispatcherPriority.Background);
                    }
                }
            }
            if (Environment.GetEnvironmentVariable("ELVAVIK_FREIGABEBILD") == "1")
            {
                // ??= keeps any host callbacks already assigned and fills only the missing ones
                // with a fixed sample share.
                HostStarten ??= () => Task.CompletedTask;
                HostStand ??= () => new Hostfreigabe("123456789", "PNE2-2Y24", false, null, false,
                    "alice@beispiel.example", [new Kontozugang(1, "alice@beispiel.example", "123456789")]);
            }
            _konto = "Alice";
        }
        // A missing or unknown ELVAVIK_BILDSCHEMA makes TryParse fail, so the current scheme stays
        // in place.
        if (Vorschau && Enum.TryParse<Skin.Schema>(
                Environment.GetEnvironmentVariable("ELVAVIK_BILDSCHEMA"), out Skin.Schema bs))
        {
            _schema = bs;
            WendeSchemaAn();
        }
        Control hauptansicht;
        if (Desktop)
        {
            hauptansicht = DesktopHuelle();
        }
        else
        {
            Control kopf = Kopf();
            DockPanel.SetDock(kopf, Dock.Top);
            DockPanel.SetDock(_leiste, Dock.Bottom);
            // On mobile the page scrolls inside this ScrollViewer, which the later PropertyChanged
            // handler adjusts per page.
            _mobileSeitenrolle = new ScrollViewer
            {
                Content = _seite,
            };
            // Header is docked at the top and the bar at the bottom; the wrapped scroller is the
            // undocked last child and takes the remaining space.
            hauptansicht = new DockPanel()
            {
                Children =
                {
                    kopf,
                    _leiste,
                    Wischschutz.Schuetze(_mobileSeitenrolle),
                },
            };
            // Each time the page's Child changes, the settings subpage (named
            // "EinstellungsUnterseite") gets its vertical scrollbar disabled; every other child
            // scrolls automatically.
            _seite.PropertyChanged += (_, e) =>
            {
                if (e.Property == Decorator.ChildProperty)
                {
                    _mobileSeitenrolle!.VerticalScrollBarVisibility =
                        _seite.Child?.Name == "EinstellungsUnterseite"
                        ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
                }
            };
        }
        _hauptansicht = hauptansicht;
        _rahmen.Child = hauptansicht;
        Uebersicht.Bearbeiten = GeraetBearbeiten;
        // Removal is offered only on mobile, through the edit window with its third argument true;
        // on desktop Entfernen is null.
        Uebersicht.Entfernen = Desktop ? null : (g, anker) => GeraetBearbeitungsfenster(g, anker, true);
        GruppenAnschliessen();
        if (Desktop)
        {
            Uebersicht.Rechtsklick = GeraeteMenue;
        }
        // Font family and size 14 are set as inherited text properties on the root frame, so all
        // text beneath it uses them unless overridden.
        _rahmen.SetValue(TextElement.FontFamilyProperty, new FontFamily(Schrift));
        _rahmen.SetValue(TextElement.FontSizeProperty, 14.0);
        // Runs whenever the frame enters a visual tree, because only then does
        // TopLevel.GetTopLevel find a top level for insets, accessibility and keyboard hooks.
        _rahmen.AttachedToVisualTree += (_, _) =>
        {
            Schutzraender();
            Barrierefreiheit.Aktualisieren(_rahmen);
            if (TopLevel.GetTopLevel(_rahmen) is { } top)
            {
                TastaturAnschliessen(top);
                TastaturhilfeAnschliessen(top);
            }
        };
        // On a text-size change the navigation bar is rebuilt; the current tab is re-shown only
        // while the main view, not a lock screen, is the frame's child.
        Barrierefreiheit.TextgroesseGeaendert += () =>
        {
            _leiste.Child = Desktop ? DesktopNavigation() : UntereLeiste();
            if (_rahmen.Child == _hauptansicht)
            {
                Zeige(_reiter);
            }
        };
        // An unparsable or missing ELVAVIK_REITER starts on tab 0.
        Zeige(int.TryParse(Environment.GetEnvironmentVariable("ELVAVIK_REITER"), out int reiterwahl) ? reiterwahl : 0);
        if (Vorschau &&
            (Environment.GetEnvironmentVariable("ELVAVIK_SCHUTZBILDER") == "1"
            || Environment.GetEnvironmentVariable("ELVAVIK_WERKZEUGRADBILD") == "1"))
        {
            if (Enum.TryParse<Skin.Schema>(Environment.GetEnvironmentVariable("ELVAVIK_BILDSCHEMA"), out Skin.Schema s))
            {
                _schema = s;
                WendeSchemaAn();
            }
            if (Environment.GetEnvironmentVariable("ELVAVIK_EINSTELLUNGSBILD") == "1")
            {
                // The settings tab defaults to 3; a parsed value is clamped to -1..9, so 12
                // becomes 9.
                _einstellungenReiter = int.TryParse(
                    Environment.GetEnvironmentVariable("ELVAVIK_EINSTELLUNGSREITER"), out int er)
                    ? Math.Clamp(er, -1, 9) : 3;
                Zeige(3);
            }
            else
            {
                // Connects to the first sample device under a new name, so the connected view can
                // be captured.
                Verbinde(Uebersicht.Beispiel[0] with { Name = "Laptop Familie" });
            }
        }
        else if (Ringvorschau is not null)
        {
            if (Enum.TryParse<Skin.Schema>(Environment.GetEnvironmentVariable("ELVAVIK_BILDSCHEMA"), out Skin.Schema rs))
            {
                _schema = rs;
                WendeSchemaAn();
            }
            Verbinde(Uebersicht.Beispiel[0] with { Name = "Laptop Familie" });
        }
        // The lock screen replaces the frame's child, so text-size changes no longer re-show a
        // tab.
        if (Vorschau && Environment.GetEnvironmentVariable("ELVAVIK_SPERRBILD") == "1")
        {
            _konto = "konto@beispiel.at";
            _gesperrt = true;
            _rahmen.Child = Sperrbild();
        }
        // A single-view lifetime gets the frame as MainView; a classic desktop lifetime gets a
        // 420×860 phone-sized window, or a 1280×820 workspace window when Desktop is set.
        if (ApplicationLifetime is ISingleViewApplicationLifetime einzelansicht)
        {
            einzelansicht.MainView = _rahmen;
        }
        else if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime leben)
        {
            if (!Desktop)
            {
                leben.MainWindow = new Window
                {
                    Title = "elvavik",
                    Width = 420,
                    Height = 860,
                    Content = _rahmen,
                    Background = Skin.Paper,
                };
            }
            else
            {
                leben.MainWindow = new Window
                {
                    Title = "elvavik Support",
                    Width = 1280,
                    Height = 820,
                    MinWidth = 960,
                    MinHeight = 600,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = DesktopArbeitsplatz(),
                    Background = Skin.Paper,
                };
            }
            if (Desktop)
            {
                // The first Close request is cancelled while TrenneAsync disconnects, then Close
                // is called again; the flag lets that second Closing pass. In preview the window
                // closes at once.
                bool schliesst = false;
                leben.MainWindow.Closing += async (_, e) =>
                {
                    if (schliesst || Vorschau)
                    {
                        return;
                    }
                    e.Cancel = true;
                    schliesst = true;
                    try
                    {
                        await TrenneAsync();
                    }
                    finally
                    {
                        // Called in finally, so the window still closes when disconnecting throws.
                        leben.MainWindow.Close();
                    }
                };
                DesktopNativeMenue(leben.MainWindow);
                if (!Vorschau)
                {
                    // Der gespeicherte Ablageordner überlebt den Programmstart;
                    // nur ein voll angegebener Pfad wird übernommen.
                    try
                    {
                        // Read and permission errors are only logged by exception type name;
                        // relative or blank paths leave Ablageordner unchanged.
                        var gemerkt = Einstellungsdatei("elvavik-ablageordner");
                        if (File.Exists(gemerkt))
                        {
                            string ordner = File.ReadAllText(gemerkt).Trim();
                            if (ordner.Length > 0 && Path.IsPathFullyQualified(ordner))
                            {
                                Ablageordner = ordner;
                            }
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        Protokoll?.Invoke("Ablageordner: " + ex.GetType().Name);
                    }
                }
                // On desktop the page drops its width limit and stretches; a NaN width means
                // automatic sizing.
                _seite.MaxWidth = double.PositiveInfinity;
                _seite.HorizontalAlignment = HorizontalAlignment.Stretch;
                _seite.Width = double.NaN;
                TastaturAnschliessen(leben.MainWindow);
                try
                {
                    // The icon comes from the assembly's own avares resource; any failure keeps
                    // the default icon.
                    leben.MainWindow.Icon = new WindowIcon(AssetLoader.Open(new Uri(
                        "avares://" + typeof(App).Assembly.GetName().Name + "/Assets/symbol.png")));
                }
                catch (Exception)
                {
                }
            }
            Selbstbild(leben.MainWindow);
            if (Vorschau && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ELVAVIK_SELBSTBILD")))
            {
                if (int.TryParse(Environment.GetEnvironmentVariable("ELVAVIK_BILDBREITE"), out int breite))
                {
                    // Preview sizes are clamped, so a width of 3000 becomes 1920 and a height of
                    // 100 becomes 240.
                    leben.MainWindow.Width = Math.Clamp(breite, 320, 1920);
                }
                if (int.TryParse(Environment.GetEnvironmentVariable("ELVAVIK_BILDHOEHE"), out int hoehe))
                {
                    leben.MainWindow.Height = Math.Clamp(hoehe, 240, 1200);
                }
            }
            if (Desktop)
            {
                FensterBereit?.Invoke(leben.MainWindow);
            }
        }
        LoescheAlteBildschirmfotos();
        if (!Vorschau)
        {
            _ = AktualisierungPruefenAsync();
            AktualisierungBeiRueckkehr();
            // Checks every ten minutes while no newer version is known; once _neufassung is set,
            // ticks keep coming but skip the check.
            _ = Task.Run(async () =>
            {
                using var takt = new PeriodicTimer(TimeSpan.FromMinutes(10));
                while (await takt.WaitForNextTickAsync())
                {
                    if (_neufassung is null)
                    {
                        await AktualisierungPruefenAsync();
                    }
                }
            });
        }
        if (!Vorschau)
        {
            _ = Task.Run(Netzprobe);
        }
        LinkAnschliessen();
        if (!Vorschau)
        {
            // The lock is engaged before the remembered login is restored; the restore is posted,
            // so it runs after startup has completed.
            SperreAnschliessen();
            Sperren();
            Dispatcher.UIThread.Post(async () => await AnmeldungWiederherstellenAsync());
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Leaves the current state untouched when nothing is stored or the stored value is malformed.
    /// </summary>
    private async Task AnmeldungWiederherstellenAsync()
    {
        string? gemerkt = Ausweisablage?.Lies();
        if (string.IsNullOrEmpty(gemerkt))
        {
            return;
        }
        // The stored value must split into exactly two lines, account and token; anything else
        // returns without change.
        string[] teile = gemerkt.Split('\n');
        if (teile.Length != 2)
        {
            return;
        }
        string konto = teile[0];
        string token = teile[1];
        DirectoryCatalog? katalog = null;
        try
        {
            // The token is renewed first, and the renewed pair is written back only after the
            // catalog fetch succeeds, so a failing fetch leaves the stored pair as it was.
            token = await ErneuereWennNoetigAsync(token);
            katalog = new DirectoryCatalog(Vermittlung, token);
            IReadOnlyList<DirectoryHost> hosts = await katalog.FetchAsync(default);
            Ausweisablage!.Schreibe(konto + "\n" + token);
            // The previous catalog is disposed only once the new one has produced hosts.
            _katalog?.Dispose();
            _katalog = katalog;
            _konto = konto;
            _geraete = await GeraetelisteAsync(_katalog, hosts);
            _ = GeraetebilderHolenAsync(_katalog, _geraete);
            await TelefonpflichtPruefenAsync(_katalog);
            Protokoll?.Invoke("Anmeldung wiederhergestellt");
            Zeige(_reiter >= 0 ? _reiter : 0);
            // Spaces are removed on both sides, so an ELVAVIK_AUTOZIEL of "123 456" matches the id
            // "123456".
            string? ziel = Environment.GetEnvironmentVariable("ELVAVIK_AUTOZIEL")?.Replace(" ", "");
            if (!string.IsNullOrEmpty(ziel))
            {
                Geraetezeile? treffer = _geraete?.FirstOrDefault(x => x.Kennung.Replace(" ", "") == ziel);
                if (treffer is not null)
                {
                    Protokoll?.Invoke("Testlauf: verbinde mit " + treffer.Name);
                    Verbinde(treffer);
                    return;
                }
                Protokoll?.Invoke("Testlauf: Ziel nicht in der Liste; vorhanden: " + string.Join(", ",
                    (_geraete ?? Array.Empty<Geraetezeile>()).Select(x => $"{x.Name} [{x.Kennung}] {(x.Online ? "online" : "aus")}")));
            }
        }
        catch (Exception ex) when (ex is AnmeldungAbgelaufenException or AnmeldungWiderrufenException)
        {
            // Only an expired or revoked login clears the stored pair and releases the lock; other
            // failures keep it for the next start.
            Protokoll?.Invoke("Gemerkte Anmeldung abgelehnt, bitte neu anmelden");
            Ausweisablage!.Schreibe(null);
            GibSperreFrei();
        }
        catch (Exception ex)
        {
            Protokoll?.Invoke("Gemerkte Anmeldung nicht prüfbar: " + ex.Message);
        }
        // A catalog the restore did not take over is released.
        if (katalog != _katalog) katalog?.Dispose();
    }

    /// <summary>
    /// Returns the token unchanged when no expiry can be read or more than ErneuernAb remains; a
    /// failed request, a non-success status or a missing or empty "token" field also keeps the old
    /// token.
    /// </summary>
    private static async Task<string> ErneuereWennNoetigAsync(string token)
    {
        DateTime? ablauf = Anmeldungserneuerung.Ablauf(token);
        if (ablauf is not { } bis || bis - DateTime.UtcNow > Anmeldungserneuerung.ErneuernAb)
        {
            return token;
        }
        try
        {
            using var http = new HttpClient
            {
                BaseAddress = new Uri(Vermittlung + "/"),
                Timeout = TimeSpan.FromSeconds(10),
            };
            using var anfrage = new HttpRequestMessage(HttpMethod.Post, "api/auth/renew");
            anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage antwort = await http.SendAsync(anfrage);
            if (!antwort.IsSuccessStatusCode)
            {
                return token;
            }
            using JsonDocument inhalt = JsonDocument.Parse(await antwort.Content.ReadAsStringAsync());
            return inhalt.RootElement.TryGetProperty("token", out JsonElement neu)
                && neu.GetString() is { Length: > 0 } erneuert
                ? erneuert : token;
        }
        catch (Exception)
        {
            return token;
        }
    }

    /// <summary>
    /// The storage probe runs only when the store is empty: it writes a dummy pair, reads it back,
    /// deletes it and logs both results, so an existing login is never overwritten.
    /// </summary>
    private static async Task Netzprobe()
    {
        IAusweisablage? ablage = Ausweisablage;
        if (ablage is not null && ablage.Lies() is null)
        {
            ablage.Schreibe("probe\nprobe");
            string? gelesen = ablage.Lies();
            ablage.Schreibe(null);
            Protokoll?.Invoke("Ablageprobe: " + (gelesen == "probe\nprobe" ? "gespeichert und gelesen" : "GESCHEITERT")
                + (ablage.Lies() is null ? ", gelöscht" : ", NICHT gelöscht"));
        }
        // Times the creation of a WebRTC offer and counts SDP lines starting with "a=candidate";
        // failures are logged with elapsed time and exception.
        var uhr = Stopwatch.StartNew();
        try
        {
            await using var empfaenger = new WebRtcVideoReceiver(NullLogger.Instance, _ => Task.CompletedTask, null);
            SessionDescription angebot = await empfaenger.CreateOfferAsync();
            int kandidaten = angebot.Sdp.Split('\n').Count(z => z.StartsWith("a=candidate", StringComparison.Ordinal));
            Protokoll?.Invoke($"Netzprobe: Angebot in {uhr.ElapsedMilliseconds} ms, {kandidaten} Kandidaten, {angebot.Sdp.Length} Zeichen");
        }
        catch (Exception ex)
        {
            Protokoll?.Invoke($"Netzprobe: gescheitert nach {uhr.ElapsedMilliseconds} ms: {ex}");
        }
    }

    /// <summary>
    /// Paints the top level with the brand colour and tries to set the system bar colour, ignoring
    /// platforms that do not support it.
    /// </summary>
    private void Schutzraender()
    {
        TopLevel? oben = TopLevel.GetTopLevel(_rahmen);
        if (oben is not null)
        {
            oben.Background = Skin.Brand;
        }
        var raender = oben?.InsetsManager;
        if (raender is null)
        {
            return;
        }
        try
        {
            raender.SystemBarColor = Color.Parse("#060C18");
        }
        catch (NotSupportedException)
        {
        }
        // Without RaenderSelbstFreihalten only iOS keeps the safe area clear, recomputed on each
        // change; otherwise edge-to-edge is requested and RandlosFreihalten reruns on every
        // safe-area change.
        if (!RaenderSelbstFreihalten)
        {
            if (OperatingSystem.IsIOS())
            {
                raender.SafeAreaChanged += (_, _) => SicherbereichFreihalten(raender);
                SicherbereichFreihalten(raender);
            }
            return;
        }
        try
        {
            raender.DisplayEdgeToEdgePreference = true;
        }
        catch (NotSupportedException)
        {
        }
        raender.SafeAreaChanged += (_, _) => RandlosFreihalten(raender);
        RandlosFreihalten(raender);
    }
}
