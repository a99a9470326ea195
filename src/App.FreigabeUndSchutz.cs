/*
 * Nested helper classes of App that drive several panels by polling. HostAnsicht reads a
 * host-state snapshot on a timer and updates labels, report buttons, the code fields and a QR
 * code, and its start, stop and code-fetch handlers all end by refreshing it again. KontoMeldung
 * reads a stored device secret and files an abuse report through a directory registration.
 * Schutzansicht times a press-and-hold on a button and polls shared chat lines. Familienknopf
 * loads a family count whose cancellation follows attach and detach, and Familienassistent holds
 * wizard state with helpers for messages, buttons and errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using ElvaVik.Codec.Abstractions;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;
using QRCoder;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    private sealed partial class HostAnsicht
    {
        /// <summary>
        /// Updates the view from one HostStand snapshot. It runs on every timer tick and after each
        /// start, stop or code fetch, so each part rebuilds only when its input changed. Any
        /// exception shows the exception type name and disables both start and stop until the next
        /// successful pass.
        /// </summary>
        internal void Aktualisieren()
        {
            try
            {
                var stand = HostStand?.Invoke();
                aufnahmebereich.IsVisible = !string.IsNullOrWhiteSpace(stand?.Konto);
                var konto = stand?.Konto;
                // Tag caches the account that was last rendered, so the inline runs are rebuilt
                // only when the account name changes and not on every tick.
                if (!string.IsNullOrEmpty(konto) && aufgenommen.Tag as string != konto)
                {
                    aufgenommen.Tag = konto;
                    aufgenommen.Inlines.Clear();
                    // The localized template is split at its placeholder so the account name can
                    // sit in its own bold run. A template without the placeholder gives a single
                    // element, and then only that text plus the bold name are added.
                    var teile = Sprache.T("Zuletzt aufgenommen von {0}").Split("{0}");
                    aufgenommen.Inlines.Add(new Run(teile[0]));
                    aufgenommen.Inlines.Add(new Run(konto) { FontWeight = FontWeight.SemiBold });
                    if (teile.Length > 1)
                    {
                        aufgenommen.Inlines.Add(new Run(teile[1]));
                    }
                }

                // A null snapshot or a null list counts as no accounts, which clears the buttons
                // once.
                IReadOnlyList<Kontozugang> konten = stand?.Konten ?? Array.Empty<Kontozugang>();
                // The account ids joined with a bar form a key, for example ids 4 and 9 give
                // "4|9". The buttons are rebuilt only when the ids or their order change, and a
                // rebuild drops any pending confirmation.
                var kennzeichen = string.Join("|", konten.Select(k => k.Id));
                if (kennzeichen != meldestand)
                {
                    meldestand = kennzeichen;
                    meldebereich.Children.Clear();
                    foreach (var zugang in konten)
                    {
                        var melden = Knopf(Familientexte.Text(Sprache.Kuerzel, "melden"));
                        melden.Background = Skin.Danger;
                        melden.Foreground = Skin.OnDanger;
                        melden.MinHeight = 48;
                        var inhalt = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                        inhalt.Children.Add(new TextBlock
                        {
                            Text = "⚠",
                            Foreground = new SolidColorBrush(Color.Parse("#FBBF24")),
                            FontSize = 22
                        });
                        inhalt.Children.Add(new TextBlock
                        {
                            Text = Familientexte.Text(Sprache.Kuerzel, "melden"),
                            Foreground = Skin.OnDanger,
                            TextWrapping = TextWrapping.Wrap,
                            VerticalAlignment = VerticalAlignment.Center
                        });
                        melden.Content = inhalt;
                        melden.BorderBrush = Skin.Danger;
                        melden.BorderThickness = new Thickness(1);
                        AutomationProperties.SetName(melden, zugang.Konto + ": " + Familientexte.Text(Sprache.Kuerzel, "melden"));
                        var antwort = Werkzeugtext("");
                        // Per-button copies captured by the click handler, so each button reports
                        // its own account and keeps its own confirmation flag.
                        var gemeint = zugang;
                        var sicher = false;
                        melden.Click += async (_, _) =>
                        {
                            // The first click only arms the button and shows the confirmation
                            // question. The report is sent on the second click.
                            if (!sicher)
                            {
                                sicher = true;
                                antwort.Text = gemeint.Konto + " – " + Familientexte.Text(Sprache.Kuerzel, "meldefrage");
                                return;
                            }

                            melden.IsEnabled = false;
                            try
                            {
                                // Without a KontoMelden delegate the report counts as failed. A
                                // failure with Grund "limit" shows the limit text, and any other
                                // failure shows the generic error text.
                                var ergebnis = KontoMelden is { } meldenAktion
                                    ? await meldenAktion(gemeint.Id)
                                    : new Missbrauchsantwort(false, "fehler", false);
                                antwort.Text = Familientexte.Text(Sprache.Kuerzel,
                                    ergebnis.Gemeldet ? "gemeldet" : ergebnis.Grund == "limit" ? "meldeLimit" : "meldefehler");
                            }
                            catch (Exception)
                            {
                                antwort.Text = Familientexte.Text(Sprache.Kuerzel, "meldefehler");
                            }
                            finally
                            {
                                // Re-enabled and disarmed whatever the outcome, so another report
                                // again needs two clicks.
                                melden.IsEnabled = true;
                                sicher = false;
                            }
                        };
                        meldebereich.Children.Add(melden);
                        meldebereich.Children.Add(antwort);
                    }
                }

                anzeige.IsVisible = !string.IsNullOrEmpty(stand?.Kennung);
                if (stand != null)
                {
                    // Spaces are stripped before grouping, so the grouping works on the bare
                    // characters. Both fields are written only when their text differs.
                    var kennung = Uebersicht.Gruppiert(stand.Kennung.Replace(" ", ""));
                    if (kennungFeld.Text != kennung)
                    {
                        kennungFeld.Text = kennung;
                    }
                    if (codeFeld.Text != stand.Code)
                    {
                        codeFeld.Text = stand.Code;
                    }
                    var link = Hinzufuegelink.Baue(stand.Kennung, stand.Code);
                    // The QR image is regenerated only when the add link built from identifier and
                    // code changes.
                    if (link != qrLink)
                    {
                        qrLink = link;
                        qrRahmen.Child = QrBild(link, 184);
                    }
                    // Tag marks that the tap handler is attached, so it is subscribed once and not
                    // on every refresh.
                    if (qrRahmen.Tag == null)
                    {
                        qrRahmen.Tag = "gross";
                        qrRahmen.Cursor = new Cursor(StandardCursorType.Hand);
                        AutomationProperties.SetName(qrRahmen, Sprache.T("QR-Code groß anzeigen"));
                        qrRahmen.Tapped += QrGrossZeigen;
                    }
                }

                // An error from start or stop takes precedence over the host's helper text.
                zustand.Text = fehler ?? stand?.Helfer ?? "";
                zustand.IsVisible = !string.IsNullOrWhiteSpace(zustand.Text);
                // Start stays disabled while a start is pending, and it is hidden once sharing is
                // active.
                starten.IsEnabled = !startet && stand?.Aktiv != true;
                starten.IsVisible = stand?.Aktiv != true;
                if (androidBild != null)
                {
                    androidBild.IsVisible = starten.IsVisible;
                }
                bildStatus.Text = "✓ " + Sprache.T("Freigabe aktiv");
                bildStatus.IsVisible = stand?.Aktiv ?? false;
                steuerStatus.Text = "✓ " + Sprache.T("Steuerung erlaubt");
                // The permission status and the steuerung block are exclusive: with no
                // SteuerhilfeAn delegate the block shows and the status hides.
                steuerStatus.IsVisible = SteuerhilfeAn?.Invoke() ?? false;
                steuerung.IsVisible = SteuerhilfeAn?.Invoke() != true;
                // Stop is offered while sharing is active or when the snapshot says stopping is
                // possible. It is hidden whenever it is disabled.
                stoppen.IsEnabled = stand?.Aktiv == true || (stand?.StopMoeglich ?? false);
                stoppen.IsVisible = stoppen.IsEnabled;
                qrBlock.IsVisible = anzeige.IsVisible;
            }
            catch (Exception ex)
            {
                zustand.Text = Sprache.T("Fehler: ") + ex.GetType().Name;
                zustand.IsVisible = true;
                starten.IsEnabled = false;
                stoppen.IsEnabled = false;
            }
        }

        /// <summary>
        /// Opens the QR code enlarged and does nothing before a link has been rendered. Size is the
        /// top-level width minus 96, clamped to 200–520, with 390 assumed when there is no top
        /// level. For example, width 360 gives 264 and width 1000 gives 520.
        /// </summary>
        internal void QrGrossZeigen(object sender, TappedEventArgs e)
        {
            if (qrLink == null)
            {
                return;
            }

            var oben = TopLevel.GetTopLevel(qrRahmen);
            var breite = oben == null ? 390d : oben.Bounds.Width;
            var groesse = Math.Min(520d, Math.Max(200d, breite - 96d));
            Vibrieren?.Invoke(Spuerbar.Hinweis);
            app.Bearbeitungsfenster(new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = QrBild(qrLink, groesse)
            }, Sprache.T("Mit dem Handy hinzufügen"));
        }

        /// <summary>
        /// Sets startet before awaiting, so refreshes during the start keep the button disabled.
        /// Cancellation leaves no message, a Hostfreigabefehler shows its own message, and any
        /// other exception shows its type name. The finally block clears the flag and refreshes.
        /// </summary>
        internal async void StartenKlick(object sender, RoutedEventArgs e)
        {
            startet = true;
            fehler = null;
            starten.IsEnabled = false;
            try
            {
                if (HostStarten is { } start)
                {
                    await start();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Hostfreigabefehler ex)
            {
                fehler = ex.Message;
            }
            catch (Exception ex)
            {
                fehler = Sprache.T("Fehler: ") + ex.GetType().Name;
            }
            finally
            {
                startet = false;
                Aktualisieren();
            }
        }

        /// <summary>
        /// Clears the previous error, asks the host to stop and refreshes, showing the exception
        /// type name if stopping throws.
        /// </summary>
        internal void StoppenKlick(object sender, RoutedEventArgs e)
        {
            try
            {
                fehler = null;
                HostStoppen?.Invoke();
            }
            catch (Exception ex)
            {
                fehler = Sprache.T("Fehler: ") + ex.GetType().Name;
            }
            Aktualisieren();
        }

        internal void TaktTick(object sender, EventArgs e)
        {
            Aktualisieren();
        }

        /// <summary>
        /// The holt flag keeps timer-driven fetches from overlapping: a tick that arrives while a
        /// fetch is still awaited returns at once. Failures are swallowed, and the view is
        /// refreshed either way.
        /// </summary>
        internal async Task CodeHolen()
        {
            if (holt || HostCodeHolen is not { } holen)
            {
                return;
            }

            holt = true;
            try
            {
                await holen();
            }
            catch (Exception)
            {
            }
            finally
            {
                holt = false;
                Aktualisieren();
            }
        }

        /// <summary>
        /// Fire-and-forget; overlap is prevented inside CodeHolen.
        /// </summary>
        internal void CodeTaktTick(object sender, EventArgs e)
        {
            _ = CodeHolen();
        }

        /// <summary>
        /// Refreshes and fetches a code at once instead of waiting for the first tick, then starts
        /// both timers. Detaching stops them, so a detached view no longer polls.
        /// </summary>
        internal void Angehaengt(object sender, VisualTreeAttachmentEventArgs e)
        {
            Aktualisieren();
            takt.Start();
            _ = CodeHolen();
            codeTakt.Start();
        }

        internal void Abgehaengt(object sender, VisualTreeAttachmentEventArgs e)
        {
            takt.Stop();
            codeTakt.Stop();
        }
    }

    private sealed class KontoMeldung
    {
        public string ordner;
        public string name;
        public Action beenden;
        public long kontoId;

        /// <summary>
        /// Returns a failure with reason "geraet-fremd" when the device secret file is missing from
        /// ordner. Otherwise it loads or creates the device identity there and sends the report
        /// with a fresh random request id.
        /// </summary>
        internal async Task<Missbrauchsantwort> MeldenAsync()
        {
            var geheimnisDatei = Path.Combine(ordner, "geraetegeheimnis");
            if (!File.Exists(geheimnisDatei))
            {
                return new Missbrauchsantwort(false, "geraet-fremd", false);
            }

            var geheimnis = await File.ReadAllTextAsync(geheimnisDatei);
            var identitaet = DeviceIdentity.LoadOrCreate(ordner, null);
            await using var vermittlung = new DirectoryRegistration(Vermittlung, identitaet, name, geheimnis, 0, null, 0, null, _ => false);
            // When the directory asks to lock the account on this device, beenden runs. The
            // registration is disposed when MeldenAsync returns.
            vermittlung.KontoVorOrtSperren = _ =>
            {
                beenden();
                return Task.CompletedTask;
            };
            return await vermittlung.MissbrauchMeldenAsync(kontoId, Guid.NewGuid().ToString("N"), Fassungsnummer(), CancellationToken.None);
        }
    }

    private sealed class Schutzansicht
    {
        /// <summary>
        /// Protection state captured when the press began; null means no hold is in progress.
        /// </summary>
        public Schutzpruefstand gedrueckt;
        /// <summary>
        /// TickCount64 at press start, used to measure how long the button has been held.
        /// </summary>
        public long seit;
        public Button halten;
        /// <summary>
        /// Random id for each press, passed with every hold report so that all ticks of one press
        /// share it.
        /// </summary>
        public string druck;
        public TextBox eingabe;
        public StackPanel panel;
        public TextBlock info;
        /// <summary>
        /// TickCount64 of the last chat read; the chat is re-read at most every 500 ms.
        /// </summary>
        public long letzteChatzeit;
        public TextBlock chat;
        public DispatcherTimer takt;

        /// <summary>
        /// Ends a hold in progress. It is called on release, capture loss, pointer leave, focus
        /// loss, detach and when the state disappears.
        /// </summary>
        internal void Loslassen()
        {
            gedrueckt = null;
            seit = 0;
        }

        internal void HaltenGedrueckt(object sender, PointerPressedEventArgs e)
        {
            halten.Focus();
            gedrueckt = HostSchutzstand?.Invoke();
            seit = Environment.TickCount64;
            druck = Guid.NewGuid().ToString("N");
            // Capturing the pointer sends the release to this button even if the pointer drifts
            // off it.
            e.Pointer.Capture(halten);
            e.Handled = true;
        }

        internal void HaltenLosgelassen(object sender, PointerReleasedEventArgs e)
        {
            Loslassen();
            e.Pointer.Capture(null);
        }

        internal void HaltenVerloren(object sender, PointerCaptureLostEventArgs e)
        {
            Loslassen();
        }

        internal void ZeigerVerlassen(object sender, PointerEventArgs e)
        {
            Loslassen();
        }

        internal void FokusVerloren(object sender, FocusChangedEventArgs e)
        {
            Loslassen();
        }

        internal void ChatSenden(object sender, RoutedEventArgs e)
        {
            if (HostChatSenden?.Invoke(eingabe.Text ?? "") ?? false)
            {
                eingabe.Text = "";
            }
        }

        internal void TaktTick(object sender, EventArgs e)
        {
            var stand = HostSchutzstand?.Invoke();
            // The panel shows only while the state has a non-empty Kennung. A null state hides it
            // and ends any hold.
            panel.IsVisible = stand?.Kennung.Length > 0;
            if (stand == null)
            {
                Loslassen();
                return;
            }

            info.Text = Schutztexte.Anzeige(Sprache.Kuerzel, stand.Meldung);
            // The hold button appears only for these two reasons and is enabled only when the
            // state is ready.
            halten.IsVisible = stand.Meldung.Grund is "bankfenster" or "kennwortfeld";
            halten.IsEnabled = stand.Bereit;
            // While a press is held, each tick reports the captured state, the press id and the
            // elapsed milliseconds. Once HostSchutzHalten returns true the hold is reset, so one
            // press succeeds at most once.
            if (gedrueckt is { } gehalten
                && (HostSchutzHalten?.Invoke(gehalten, druck, Environment.TickCount64 - seit) ?? false))
            {
                Loslassen();
            }

            if (Environment.TickCount64 - letzteChatzeit > 500)
            {
                letzteChatzeit = Environment.TickCount64;
                chat.Text = string.Join("\n\n", HostChatLesen?.Invoke() ?? Array.Empty<string>());
            }
        }

        internal void Angehaengt(object sender, VisualTreeAttachmentEventArgs e)
        {
            takt.Start();
        }

        internal void Abgehaengt(object sender, VisualTreeAttachmentEventArgs e)
        {
            takt.Stop();
            Loslassen();
        }
    }

    private sealed class Familienknopf
    {
        public App app;
        public bool laedt;
        public CancellationTokenSource ende;
        public Button knopf;
        public DispatcherTimer takt;

        internal void KnopfKlick(object sender, RoutedEventArgs e)
        {
            app._einstellungenReiter = 3;
            app.Zeige(3);
        }

        /// <summary>
        /// Skips while a load runs, when there is no catalog, or after cancellation; without a
        /// catalog the button is hidden. The catalog is captured before the await and compared
        /// after it, so results that arrive after cancellation or after a catalog swap are dropped.
        /// The button shows the open count and hides at zero. Errors are ignored, and laedt is
        /// always cleared.
        /// </summary>
        internal async Task LadenAsync()
        {
            var katalog = app._katalog;
            if (laedt || katalog == null || ende.IsCancellationRequested)
            {
                if (app._katalog == null)
                {
                    knopf.IsVisible = false;
                }
                return;
            }

            laedt = true;
            try
            {
                var stand = await katalog.FamilieAsync(ende.Token);
                if (!ende.IsCancellationRequested && katalog == app._katalog)
                {
                    app.SetzeFamilienzahl(stand);
                    knopf.IsVisible = app.Offen > 0;
                    knopf.Content = app.Offen.ToString(Sprache.Kultur);
                    app.MeldeNeueAlarme(stand);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                laedt = false;
            }
        }

        internal async void TaktTick(object sender, EventArgs e)
        {
            await LadenAsync();
        }

        /// <summary>
        /// Cancelling ende makes running and later loads return without updating; only the next
        /// attach replaces it.
        /// </summary>
        internal void Beenden()
        {
            ende.Cancel();
        }

        internal async void Angehaengt(object sender, VisualTreeAttachmentEventArgs e)
        {
            // A detach cancelled ende: a new one lets the loads run again.
            if (ende.IsCancellationRequested)
            {
                ende = new CancellationTokenSource();
            }
            takt.Start();
            await LadenAsync();
        }

        /// <summary>
        /// Stops the timer and cancels any running load. Angehaengt creates a fresh source on the
        /// next attach.
        /// </summary>
        internal void Abgehaengt(object sender, VisualTreeAttachmentEventArgs e)
        {
            takt.Stop();
            ende.Cancel();
        }
    }

    private sealed partial class Familienassistent
    {
        public StackPanel wurzel;
        public TextBlock meldung;
        /// <summary>
        /// While true, buttons made by Schaltflaeche ignore clicks.
        /// </summary>
        public bool arbeitet;
        public CancellationTokenSource ende;
        public DirectoryCatalog katalog;
        public List<(string Id, string Name)> geraete;
        public Familienstand stand;
        public App app;
        public int standNr;
        public bool geladen;
        public int schritt;
        public ContentControl seite;
        public HashSet<string> gewaehlt;
        public string email;
        public string nameEingabe;
        public SolidColorBrush gefahr;
        public bool mailVorschau;
        public DispatcherTimer takt;
        public Action aufbauen;
        public Action neuLaden;
        public Func<string, bool> pruefen;
        public Action fertig;

        /// <summary>
        /// Posted at ContextIdle so it runs after pending layout work. It scrolls the nearest
        /// enclosing ScrollViewer to the top and does nothing if there is none.
        /// </summary>
        internal void NachObenScrollen()
        {
            Dispatcher.UIThread.Post(() =>
            {
                var scroller = wurzel.GetVisualAncestors().OfType<ScrollViewer>().FirstOrDefault();
                if (scroller != null)
                {
                    scroller.Offset = new Vector(0, 0);
                }
            }, DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// An empty or whitespace text hides the message. A visible message scrolls the page up so
        /// it can be seen.
        /// </summary>
        internal void ZeigeMeldung(string text)
        {
            meldung.Text = text;
            meldung.IsVisible = !string.IsNullOrWhiteSpace(text);
            if (meldung.IsVisible)
            {
                NachObenScrollen();
            }
        }

        /// <summary>
        /// The content is replaced by a card text block, which the cast then colors. Primary
        /// buttons get the action colors and no border. A click runs aktion only while arbeitet is
        /// false.
        /// </summary>
        internal Button Schaltflaeche(string text, Action aktion, bool primaer = false)
        {
            var knopf = Knopf(text);
            AutomationProperties.SetName(knopf, text);
            knopf.MinHeight = 52;
            knopf.HorizontalAlignment = HorizontalAlignment.Stretch;
            knopf.Content = Kartentext(text, false);
            ((TextBlock)knopf.Content).Foreground = primaer ? Skin.OnAction : Skin.Ink;
            knopf.Background = primaer ? Skin.Action : Skin.Panel;
            knopf.BorderBrush = Skin.Subtle;
            knopf.BorderThickness = new Thickness(primaer ? 0 : 1);
            knopf.Padding = new Thickness(14, 12);
            knopf.Click += (_, _) =>
            {
                if (!arbeitet)
                {
                    aktion();
                }
            };
            return knopf;
        }

        /// <summary>
        /// A FamilienfehlerException maps its Grund to a text key; any other exception shows the
        /// generic "fehler" text.
        /// </summary>
        internal void ZeigeFehler(Exception ex)
        {
            ZeigeMeldung(ex is FamilienfehlerException fehler
                ? F(Schutzengelliste.Fehlerschluessel(fehler.Grund))
                : F("fehler"));
        }
    }
}
