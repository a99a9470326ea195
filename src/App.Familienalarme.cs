/*
 * Builds the Avalonia controls for family alarms, trusted contacts, mail confirmation, the local
 * host's help chat with its hold-to-release button, and ring-menu entries. Most data comes from
 * the shared _katalog. FamilyStatusAsync yields a Familienstand that MeldeNeueAlarme turns into
 * system notifications and SetzeFamilienzahl turns into the Offen count and the
 * FamilienzahlGeaendert event. Polling DispatcherTimers start when their control is attached to
 * the visual tree and stop when it is detached, and detaching also cancels a
 * CancellationTokenSource. Familienhinweis can create _katalog itself when none exists, and it
 * starts the help-request inbox once for each catalog instance it sees.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElvaVik.Codec.Abstractions;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;
using static ElvaVik.Probe.Kern.Fernsitzung;
using QRCoder;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>
    /// Draws each dark module of the QR matrix as a filled unit square, so the path is groesse by
    /// groesse units and the Viewbox scales it to kante. For example, a 29-module matrix shown at
    /// kante 232 gives 8 pixels per module.
    /// </summary>
    private static Control QrBild(string inhalt, double kante)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(inhalt, QRCodeGenerator.ECCLevel.M);
        var module = data.ModuleMatrix;
        var groesse = module.Count;
        var geometrie = new StreamGeometry();
        using (var f = geometrie.Open())
        {
            for (var y = 0; y < groesse; y++)
                for (var x = 0; x < groesse; x++)
                    if (module[y][x])
                    {
                        // Each figure is filled and closed, so adjacent squares together form
                        // solid dark areas.
                        f.BeginFigure(new global::Avalonia.Point(x, y), true);
                        f.LineTo(new global::Avalonia.Point(x + 1, y));
                        f.LineTo(new global::Avalonia.Point(x + 1, y + 1));
                        f.LineTo(new global::Avalonia.Point(x, y + 1));
                        f.EndFigure(true);
                    }
        }
        return new Viewbox { Width = kante, Height = kante, Child = new global::Avalonia.Controls.Shapes.Path { Data = geometrie, Fill = Brushes.Black, Width = groesse, Height = groesse } };
    }

    // ---- Chat mit dem Anwender vor Ort ----
    private Control LokalerHostschutz()
    {
        // The panel is visible only while HostSchutzstand is set, and the 100 ms timer below keeps
        // that visibility current.
        var info = Werkzeugtext("");
        var halten = Knopf(Schutztexte.Text(Sprache.Kuerzel, "freigabe"));
        halten.MinHeight = 52;
        var panel = new StackPanel { Spacing = 12, IsVisible = HostSchutzstand is not null };
        panel.Children.Add(info);
        panel.Children.Add(halten);

        // These variables are shared by all the press and release handlers. druck is a fresh token
        // for each press, so the start, confirm and abort calls all refer to the same press.
        Button? gedrueckt = null;
        long seit = 0;
        var druck = string.Empty;
        // The handler is registered for the tunnel phase, so it runs before the button's own
        // bubbling pointer handling.
        halten.AddHandler(global::Avalonia.Input.InputElement.PointerPressedEvent, (_, _) =>
        {
            gedrueckt = halten;
            seit = Environment.TickCount64;
            druck = Guid.NewGuid().ToString("N");
            _ = AktuellenSchutzstand()?.PruefungAusfuehren(druck);
        }, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Release, capture loss, pointer exit and focus loss can all fire for one press. Only the
        // first of them acts, because it clears gedrueckt and the later ones then return early.
        void Loslassen()
        {
            if (!ReferenceEquals(gedrueckt, halten))
            {
                return;
            }
            gedrueckt = null;
            // A press held at least Haltezeit is confirmed, and a shorter one is aborted. For
            // example, with a one-second Haltezeit, a press from tick 10000 to tick 10800 lasts
            // 800 ms and is aborted.
            if (Environment.TickCount64 - seit >= Oberflaechenschutz.Haltezeit.TotalMilliseconds)
            {
                _ = AktuellenSchutzstand()?.PruefungBestaetigen(druck);
            }
            else
            {
                _ = AktuellenSchutzstand()?.PruefungAbbrechen(druck);
            }
        }
        halten.AddHandler(global::Avalonia.Input.InputElement.PointerReleasedEvent, (_, _) => Loslassen(), global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        halten.PointerCaptureLost += (_, _) => Loslassen();
        // Pointer exit releases only when the hit test at the pointer position still returns the
        // button itself.
        halten.PointerExited += (_, ereignis) => { if (ReferenceEquals(global::Avalonia.Input.InputExtensions.InputHitTest(halten, ereignis.GetPosition(halten)), halten)) { Loslassen(); } };
        halten.LostFocus += (_, _) => Loslassen();

        var chat = Werkzeugtext("");
        var eingabe = new TextBox { MaxLength = 4000, MinHeight = 52, PlaceholderText = W("T.Chat.Titel") };
        var senden = Knopf(W("T.Chat.Senden"));
        senden.Click += async (_, _) =>
        {
            var text = eingabe.Text ?? "";
            // While the protection state is blocked, the attempt is counted and the text is
            // discarded unsent.
            if (HostSchutzstand?.Invoke() is { } stand && stand.Blockiert())
            {
                stand.EingabeVersuch();
                return;
            }
            // Empty or whitespace-only text sends nothing.
            if (text.Trim().Length == 0)
            {
                return;
            }
            try
            {
                // Without a shared catalog, a new one is created for this send and is not stored
                // in _katalog.
                var katalog = _katalog ?? await DirectoryCatalog.CreateAsync(null);
                await katalog.HelpRequestSendAsync(text, CancellationToken.None);
                // The input is cleared only after a successful send. On failure the text stays and
                // the error appears in the chat line instead.
                eingabe.Text = "";
            }
            catch (Exception ex)
            {
                chat.Text = Sprache.T(ex.Message);
                chat.IsVisible = true;
            }
        };
        panel.Children.Add(new ScrollViewer { Content = chat, MaxHeight = 220 });
        panel.Children.Add(eingabe);
        panel.Children.Add(senden);

        // Ticks every 100 ms to refresh the hold progress text. When nothing is held, it re-shows
        // and re-enables the button, the input and the send button.
        var takt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        var letzteChatzeit = 0L;
        takt.Tick += (_, _) =>
        {
            panel.IsVisible = HostSchutzstand is not null;
            if (HostSchutzstand?.Invoke()?.GehaltenSeitMilliSekunden() is { } gehalten)
            {
                info.Text = Schutztexte.Freigabe(Sprache.Kuerzel, gehalten);
            }
            else
            {
                panel.IsHitTestVisible = true;
                halten.IsVisible = true;
                eingabe.IsVisible = true;
                senden.IsVisible = true;
                eingabe.IsEnabled = true;
                senden.IsEnabled = true;
            }
            // The chat line is not refreshed while the protection state is blocked.
            if (HostSchutzstand?.Invoke()?.Blockiert() == true)
            {
                return;
            }

            var verlauf = _katalog?.HelpRequest?.History();
            var zeit = verlauf?.Aenderung() ?? 0;
            // The text is rebuilt only when the history's change stamp differs from the last one
            // shown. Select followed by LastOrDefault leaves just the newest message, prefixed by
            // its sender.
            if (zeit == letzteChatzeit || verlauf?.Nachrichten is null)
            {
                return;
            }
            letzteChatzeit = zeit;
            chat.Text = verlauf.Nachrichten.Select(n => (n.Sender == HelpRequestActor.Technician ? W("T.Chat.Techniker") : W("T.Chat.Du")) + ": " + n.Text).LastOrDefault() ?? "";
            chat.IsVisible = chat.Text.Length > 0;
        };
        // The timer runs only while the panel is in the visual tree.
        panel.AttachedToVisualTree += (_, _) => takt.Start();
        panel.DetachedFromVisualTree += (_, _) => takt.Stop();
        return panel;
    }

    /// <summary>
    /// Looks up a family text in the current language, with optional format values.
    /// </summary>
    private static string F(string key, params object[] werte) => Familientexte.Text(Sprache.Kuerzel, key, werte);

    /// <summary>
    /// Returns a hidden band laid out as Border, then DockPanel, then the icon and a StackPanel
    /// holding two TextBlocks. SchutzengelAnzeigen relies on that shape.
    /// </summary>
    private static Border SchutzengelHinweis()
    {
        var zeichen = SchutzengelZeichen.Erzeuge(34);
        zeichen.Margin = new Thickness(0, 0, 12, 0);
        zeichen.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(zeichen, Dock.Left);
        var band = new Border { Background = Skin.Panel, BorderBrush = Skin.Warning, BorderThickness = new Thickness(1), Padding = new Thickness(12, 8), IsVisible = false };
        var zeile = new DockPanel();
        zeile.Children.Add(zeichen);
        zeile.Children.Add(new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock { Text = F("bandtitel"), Foreground = Skin.Ink, FontSize = 14, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = F("bandinfo"), Foreground = Skin.Ink, FontSize = 13, TextWrapping = TextWrapping.Wrap },
            },
        });
        band.Child = zeile;
        return band;
    }

    private static void SchutzengelAnzeigen(Border band, Schutzmeldung s)
    {
        // The band is visible for every reason except "frei".
        band.IsVisible = s.Grund != "frei";
        // band.Child is normally the DockPanel, so the text panel is found as its first StackPanel
        // child.
        if (band.Child is not StackPanel text)
        {
            text = (band.Child as Panel)?.Children.OfType<StackPanel>().FirstOrDefault()!;
        }
        // The count check guards the two casts below. Without two children the texts are left
        // unchanged.
        if (text is { Children.Count: >= 2 })
        {
            ((TextBlock)text.Children[0]).Text = Schutztexte.Text(Sprache.Kuerzel, "titel");
            ((TextBlock)text.Children[1]).Text = Schutztexte.Anzeige(Sprache.Kuerzel, s);
        }
    }

    /// <summary>
    /// Returns a "!" button that stays hidden until there is an unfinished alarm, an unconfirmed
    /// incoming contact or a pending desktop alarm. Clicking it records the time as seen, resets
    /// Offen to zero and opens the alarm page.
    /// </summary>
    private Button Familienhinweis()
    {
        var knopf = Knopf("!");
        knopf.IsVisible = false;
        ToolTip.SetTip(knopf, F("titel"));
        AutomationProperties.SetName(knopf, F("titel"));
        var ende = new CancellationTokenSource();
        // laedt keeps loads from the timer, the header attach and the desktop ticker from
        // overlapping.
        var laedt = false;
        DirectoryCatalog? posteingang = null;
        knopf.Click += (_, _) =>
        {
            _familienAlarmeGesehen = DateTime.UtcNow;
            Offen = 0;
            FamilienzahlGeaendert?.Invoke(0);
            _ = Dispatcher.UIThread.InvokeAsync(DesktopAlarmOeffnen);
        };
        var takt = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        takt.Tick += (_, _) => _ = FamilienstandLadenAsync();
        async Task FamilienstandLadenAsync()
        {
            if (Vorschau || laedt)
            {
                return;
            }
            laedt = true;
            try
            {
                var katalog = _katalog;
                if (katalog is null)
                {
                    // With no catalog yet, it tries to connect. On success the new catalog becomes
                    // the shared _katalog and clears the pending desktop alarm. Without a
                    // connection, a pending desktop alarm still shows the button.
                    var verbindung = await KatalogVerbindung.VerbindeAsync();
                    if (verbindung is not null)
                    {
                        katalog = _katalog = await DirectoryCatalog.CreateAsync(new HttpClient(),
                            Vermittlung, verbindung.Zugangstoken);
                        _desktopAlarmWartet = false;
                    }
                    else if (_desktopAlarmWartet)
                    {
                        knopf.IsVisible = true;
                    }
                }
                if (katalog is not null)
                {
                    // Each catalog the app takes, this badge's own, the restored or a new sign-in's, gets the
                    // help-request inbox once, and again after the header was detached.
                    if (katalog != posteingang)
                    {
                        posteingang = katalog;
                        // The inbox runs in the background until ende is cancelled.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await katalog.Inbox.StartAsync(ende.Token);
                            }
                            // A catalog replaced by the restored or a new sign-in is disposed, which ends its inbox too.
                            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                            {
                            }
                            catch (Exception ex)
                            {
                                Systemmeldung?.Invoke(F("titel"), Sprache.T(ex.Message));
                            }
                        });
                    }
                    // The loaded state feeds notifications, the open count and the button's
                    // visibility in that order.
                    var stand = (await katalog.FamilyStatusAsync()).Affiliation;
                    MeldeNeueAlarme(stand);
                    SetzeFamilienzahl(stand);
                    knopf.IsVisible = stand.Alarme.Any(a => !a.Beendet) || stand.Kontakte.Any(k => k.Eingehend && !k.Bestaetigt) || _desktopAlarmWartet;
                }
            }
            catch
            {
            }
            finally
            {
                // Reset in every case, including failure, so the next tick can load again.
                laedt = false;
            }
        }
        // On desktop, outside preview, DesktopAlarmtakt drives both callbacks; in this branch the
        // shown code never starts the 30-second timer. Everywhere else, attaching and detaching
        // the header drive the timer and the inbox.
        if (Desktop && !Vorschau)
        {
            if (ApplicationLifetime is IControlledApplicationLifetime desktopLifetime)
            {
                _ = new DesktopAlarmtakt(desktopLifetime, FamilienstandLadenAsync, async () =>
                {
                    // This callback never creates a catalog. Without one it does nothing, and
                    // otherwise it opens the alarm page when there are alarms or one is pending.
                    var stand = _katalog is null ? null : (await _katalog.FamilyStatusAsync()).Affiliation;
                    if (stand is null)
                    {
                        return;
                    }
                    MeldeNeueAlarme(stand);
                    SetzeFamilienzahl(stand);
                    if (HatAlarme(stand) || _desktopAlarmWartet)
                    {
                        DesktopAlarmOeffnen();
                    }
                });
            }
        }
        else
        {
            _kopf.AttachedToVisualTree += (_, _) =>
            {
                // A detach cancelled ende and the inbox with it: a new one starts the inbox again.
                if (ende.IsCancellationRequested)
                {
                    ende = new CancellationTokenSource();
                    posteingang = null;
                }
                _ = FamilienstandLadenAsync();
                takt.Start();
            };
            _kopf.DetachedFromVisualTree += (_, _) =>
            {
                takt.Stop();
                ende.Cancel();
            };
        }
        return knopf;
    }

    public void DesktopAlarmOeffnen()
    {
        // The alarm is marked pending only when no catalog exists outside preview, so a later
        // connection can clear it.
        _desktopAlarmWartet = _katalog is null && !Vorschau;
        // The page is built on the overview tab, so that tab comes to the front.
        if (_desktopReiter is not null) _desktopReiter.SelectedIndex = 0;
        // Then shows page 5.
        Zeige(5);
    }

    /// <summary>
    /// Notifies only alarms newer than the timestamp stored in AlarmStandDatei. A missing or
    /// unreadable file counts as one hour ago.
    /// </summary>
    private void MeldeNeueAlarme(Familienstand stand)
    {
        if (Vorschau || Systemmeldung is null || MeldungenErlaubt?.Invoke() == false)
        {
            return;
        }
        DateTime bis;
        try
        {
            bis = File.Exists(AlarmStandDatei)
                ? DateTime.Parse(File.ReadAllText(AlarmStandDatei), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : DateTime.UtcNow.AddHours(-1);
        }
        catch (Exception)
        {
            bis = DateTime.UtcNow.AddHours(-1);
        }
        // Unfinished alarms strictly newer than bis, oldest first. For example, with bis at 10:00
        // and alarms at 09:59, 10:05 and 10:07, two are new.
        var neue = stand.Alarme
            .Where(a => !a.Beendet && a.ZeitpunktUtc > bis)
            .OrderBy(a => a.ZeitpunktUtc)
            .ToList();
        if (neue.Count == 0)
        {
            return;
        }
        // Only alarms allowed by Schutzengelliste raise a notification, but the stored timestamp
        // below still advances past every new alarm.
        foreach (var alarm in neue.Where(a => Schutzengelliste.DarfLokalMelden(stand, a)))
        {
            Systemmeldung?.Invoke(F("titel"), F("alarm") + " · " + alarm.Geraet);
        }
        try
        {
            // Stores the newest new alarm's time in round-trip format, so it parses back exactly.
            // In the example above this is 10:07. A failed write is ignored, and the same alarms
            // may then be reported again.
            File.WriteAllText(AlarmStandDatei, neue[^1].ZeitpunktUtc.ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The number of open family entries, as last computed by SetzeFamilienzahl or reset by the
    /// badge click.
    /// </summary>
    public int Offen { get; private set; }
    public event Action<int>? FamilienzahlGeaendert;

    private void SetzeFamilienzahl(Familienstand stand)
    {
        // Counts incoming contacts that are neither confirmed nor ended by the other side, plus
        // unfinished alarms after the last badge click. For example, one such contact and two
        // later alarms give 3.
        var neu = stand.Kontakte.Count(k => k.Eingehend && !k.Bestaetigt && !k.VomGegenueberBeendet)
                  + stand.Alarme.Count(a => !a.Beendet && a.ZeitpunktUtc > _familienAlarmeGesehen);
        // The event fires only when the count changes.
        if (Offen == neu)
        {
            return;
        }
        Offen = neu;
        FamilienzahlGeaendert?.Invoke(neu);
    }

    private Control Familienbereich()
    {
        // The catalog is captured when the area is built, so this instance keeps using it even if
        // _katalog is later replaced.
        var katalog = _katalog;
        var wurzel = new StackPanel { Spacing = 16 };
        var meldung = Werkzeugtext("");
        var seite = new ContentControl();
        wurzel.Children.Add(meldung);
        wurzel.Children.Add(seite);
        meldung.IsVisible = false;

        var ende = new CancellationTokenSource();
        // Starts from an inactive, empty state until the first refresh.
        var stand = new Familienstand(false, [], []);
        var schritt = 0;
        var standNr = 0;
        var arbeitet = false;
        var email = "";
        var nameEingabe = "";
        (int Schritt, int Ansicht, int Nr)? gewaehlt = null;
        var gefahr = new SolidColorBrush(Color.Parse(Skin.IstDunkel ? "#FB7185" : "#C64B5D"));

        async Task ErstellenAsync()
        {
            // Nothing happens without a catalog, while another call is running, or once five
            // contacts exist.
            if (katalog is null || arbeitet || stand.Kontakte.Count >= 5)
            {
                return;
            }
            arbeitet = true;
            try
            {
                var antwort = await katalog.CreateTrustedContactAsync(nameEingabe, email);
                // A null EmailData means the invitation mail could not be sent.
                meldung.Text = antwort.EmailData is null
                    ? Sprache.T("Die Mail konnte nicht gesendet werden. Bitte später erneut einladen.")
                    : Sprache.T("Prüfen Sie auch den Spam-Ordner. Nach der Bestätigung ist die Person zuverlässig Ihrer Familie zugeordnet.");
                meldung.IsVisible = true;
                // The click handler copies these values back into the boxes, so a successful
                // invite empties the form.
                email = "";
                nameEingabe = "";
                // AktualisierenAsync skips while arbeitet is set, so it is cleared first; the
                // invite's message stays shown after the refresh.
                arbeitet = false;
                await AktualisierenAsync();
                meldung.IsVisible = true;
            }
            catch (Exception ex)
            {
                meldung.Text = Sprache.T(ex.Message);
                meldung.IsVisible = true;
            }
            finally
            {
                arbeitet = false;
            }
        }

        async Task AktualisierenAsync(bool bestaetigen = false)
        {
            if (katalog is null || arbeitet)
            {
                return;
            }
            arbeitet = true;
            try
            {
                // bestaetigen selects the acknowledging call instead of the plain status load.
                stand = (await (bestaetigen ? katalog.AcknowledgeFamilyEntriesAsync() : katalog.FamilyStatusAsync())).Affiliation;
                standNr++;
                var alt = schritt;
                // The page step is chosen as follows. Step 5 means inactive or flagged by
                // FamilienSchlupf, and step 3 means an alarm is running. Step 2 means all contacts
                // are confirmed, step 1 means some are still unconfirmed, and step 0 means there
                // are no contacts. For example, an active account with two contacts, one
                // unconfirmed, and no alarm gets step 1.
                schritt = !stand.Aktiv || FamilienSchlupf.Pruefe(stand.Kennung, stand.InKonstellation) ? 5
                    : stand.AlarmLaeuftSeitUtc is not null ? 3
                    : stand.Kontakte.Count > 0 && !stand.Kontakte.Any(k => !k.Bestaetigt) ? 2
                    : stand.Kontakte.Count > 0 ? 1 : 0;
                // A manual selection survives only if it is view 2 and its number equals the
                // just-incremented standNr.
                var manuell = gewaehlt is { Ansicht: 2, Nr: var nr } && nr == standNr;
                gewaehlt = manuell ? gewaehlt : null;
                meldung.Foreground = Skin.Ink;
                // The message stays visible only on step 0, when it has text other than the card
                // title.
                meldung.IsVisible = meldung.Text.Length > 0 && meldung.Text != W("T.Schutz.Familie") && schritt == 0;
                // The page is rebuilt only when the step changes, which keeps its controls
                // otherwise in place.
                if (alt != schritt)
                {
                    seite.Content = Bereich();
                }
            }
            catch (Exception ex)
            {
                meldung.Text = Sprache.T(ex.Message);
                meldung.Foreground = gefahr;
                meldung.IsVisible = true;
            }
            finally
            {
                arbeitet = false;
            }
        }

        // The account's trusted contacts: a person for all its devices, invited by name and address.
        var kontaktName = new TextBox { PlaceholderText = F("nameSchutzengel"), MinHeight = 52 };
        var kontaktMail = new TextBox { PlaceholderText = F("email"), MinHeight = 52 };
        var einladen = Knopf(F("sendenEinladung"));
        einladen.Click += async (_, _) =>
        {
            (nameEingabe, email) = (kontaktName.Text ?? "", kontaktMail.Text?.Trim() ?? "");
            await ErstellenAsync();
            (kontaktName.Text, kontaktMail.Text) = (nameEingabe, email);
        };
        wurzel.Children.Add(Karte(new StackPanel { Spacing = 12, Children = { Titel(W("T.Schutz.Familie")), kontaktName, kontaktMail, einladen } }));
        seite.Content = Bereich();

        // The first load runs on attach, except in preview. After that the 15-second timer
        // reloads, and detaching stops it and cancels ende.
        wurzel.AttachedToVisualTree += (_, _) =>
        {
            if (!Vorschau)
            {
                _ = AktualisierenAsync();
            }
        };
        var takt = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        takt.Tick += (_, _) => _ = AktualisierenAsync();
        wurzel.AttachedToVisualTree += (_, _) => takt.Start();
        wurzel.DetachedFromVisualTree += (_, _) =>
        {
            takt.Stop();
            ende.Cancel();
        };
        return wurzel;
    }

    /// <summary>
    /// Builds the mail confirmation card and hands all its controls to Mailbestaetigung, which
    /// holds the state and handles every click. _katalog is asserted non-null here.
    /// </summary>
    private Control Mailbestaetigungsbereich(bool adresseAnzeigen = true)
    {
        var wurzel = new StackPanel { Spacing = 12, Name = "Mailbestaetigung" };
        TextBlock Text(string text) => new() { Text = text, Foreground = Skin.Ink, FontSize = 15, TextWrapping = TextWrapping.Wrap };
        Button Taste(string key)
        {
            var taste = Knopf(DesktopText(key));
            taste.MinHeight = 52;
            taste.HorizontalAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetName(taste, DesktopText(key));
            return taste;
        }
        var titel = Text(DesktopText("T.Mailpflicht.Titel"));
        titel.FontSize = 21;
        titel.FontWeight = FontWeight.SemiBold;
        wurzel.Children.Add(titel);
        var grund = Text(DesktopText("T.Mailpflicht.Grund"));
        wurzel.Children.Add(grund);
        var adresse = Text("");
        wurzel.Children.Add(adresse);
        var zustand = Text("");
        wurzel.Children.Add(zustand);
        // The code box accepts at most six characters.
        var code = new TextBox { Name = "MailCode", MaxLength = 6, MinHeight = 52, FontSize = 17, PlaceholderText = DesktopText("T.Mailpflicht.Schritt2") };
        AutomationProperties.SetName(code, DesktopText("T.Mailpflicht.Schritt2"));
        var senden = Taste("T.Mailpflicht.Senden");
        var bestaetigen = Taste("T.Ein.Telefon.Bestaetigen");
        var codeLabel = Text(DesktopText("T.Mailpflicht.Schritt2"));
        wurzel.Children.Add(senden);
        wurzel.Children.Add(codeLabel);
        wurzel.Children.Add(code);
        wurzel.Children.Add(bestaetigen);
        var neu = Knopf(F("aktualisieren"));
        neu.MinHeight = 52;
        neu.HorizontalAlignment = HorizontalAlignment.Left;
        wurzel.Children.Add(neu);
        // Mailbestaetigung keeps the state and makes the calls: it loads the mail state on each attach,
        // and "Aktualisieren" reloads it in place.
        var k = new Mailbestaetigung
        {
            ende = new CancellationTokenSource(), katalog = _katalog!, app = this, senden = senden, codeLabel = codeLabel,
            code = code, bestaetigen = bestaetigen, titel = titel, grund = grund, neu = neu, adresse = adresse,
            adresseAnzeigen = adresseAnzeigen, zustand = zustand,
        };
        senden.Click += k.CodeAnfordernClick;
        bestaetigen.Click += k.CodeBestaetigenClick;
        neu.Click += k.AktualisierenClick;
        wurzel.AttachedToVisualTree += k.BeimAnhaengen;
        wurzel.DetachedFromVisualTree += k.BeimAbhaengen;
        return Karte(wurzel);
    }

    internal static IReadOnlyList<Unterpunkt> BildschirmRingpunkte(
        IReadOnlyList<Bildschirm> liste, int aktiv, Action<int> waehlen)
    {
        // Without screens, a single disabled entry with a no-op action is returned.
        if (liste.Count == 0)
        {
            return [new(Sprache.T("Keine Bildschirme verfügbar."), "M2.5,4.5 H14 V12.5 H2.5 Z M10,9.5 H21.5 V17.5 H10 Z M13.5,20.5 H18", () => { }, false)];
        }
        // Entries are sorted by Index. Index 99 is labelled as all screens in one picture, and the
        // others are numbered from 1. The active screen gets a check mark and is disabled. For
        // example, Index 0, primary, 1920×1080 and active 0 give "✓ Bildschirm 1 (Haupt) ·
        // 1920×1080", disabled.
        return [.. liste.OrderBy(b => b.Index).Select(b =>
        {
            var name = b.Index == 99 ? Sprache.T("Alle Bildschirme in einem Bild")
                : Sprache.T("Bildschirm {0}", b.Index + 1) + (b.Haupt ? Sprache.T(" (Haupt)") : "")
                  + (b.Breite > 0 ? $" · {b.Breite}×{b.Hoehe}" : "");
            // Nur ein Haken am wirklich gewählten Bildschirm.
            return new Unterpunkt((b.Index == aktiv ? "✓ " : "") + name,
                "M2.5,4.5 H14 V12.5 H2.5 Z M10,9.5 H21.5 V17.5 H10 Z M13.5,20.5 H18",
                () => waehlen(b.Index), b.Index != aktiv,
                (liste.Count == 1 ? Sprache.T("Dieses Gerät hat einen Bildschirm") + " · "
                                  : "") + name);
        })];
    }

    /// <summary>
    /// Registers the menu for the ring and, on desktop, shows it as a flyout on click. Both build a
    /// fresh menu each time, and an empty menu is not shown.
    /// </summary>
    private static void MeldeRingmenue(Button knopf, string symbol, Func<MenuFlyout> bauen)
    {
        MeldeUnterpunkte(knopf, () => Task.FromResult<IReadOnlyList<Unterpunkt>>(Menuepunkte(bauen(), symbol)));
        knopf.Click += (_, _) =>
        {
            if (!Desktop)
            {
                return;
            }
            var menue = bauen();
            if (menue is not null && menue.Items.Count > 0)
            {
                menue.ShowAt(knopf);
            }
        };
    }

    /// <summary>
    /// Turns each MenuItem into a ring entry. A Ringangabe tag supplies title, symbol and children;
    /// otherwise the title is the header text before " (". For example, "Neustart (Strg+R)" becomes
    /// "Neustart".
    /// </summary>
    internal static IReadOnlyList<Unterpunkt> Menuepunkte(MenuFlyout menue, string symbol = "M4.5,19.5 L14.44,9.56 M19.39,10.27 L17.27,12.39 L11.61,6.73 L13.73,4.61 Z M9.5,9.5 L19.5,19.5 M5.06,2.94 L10.56,8.44 L8.44,10.56 L2.94,5.06 Z")
    {
        var punkte = new List<Unterpunkt>();
        foreach (var eintrag in menue.Items.OfType<MenuItem>())
        {
            var ueberschrift = eintrag.Header?.ToString() ?? "";
            var angabe = eintrag.Tag as Ringangabe;
            var titel = angabe?.Titel ?? ueberschrift.Split(" (")[0];
            punkte.Add(new Unterpunkt(titel, angabe?.Symbol ?? symbol, () =>
            {
                // The enabled state is checked again when the entry is chosen, so an item disabled
                // later raises no click.
                if (eintrag.IsEnabled)
                {
                    eintrag.RaiseEvent(new global::Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
                }
            }, eintrag.IsEnabled, angabe?.Knapp == true ? null : ueberschrift, angabe?.Kinder, false));
        }
        return punkte;
    }
}
