/*
 * Nested helper classes of App that serve as event handlers and keep their state in public fields,
 * which must be set before any handler runs. They read and change App's private state, such as the
 * session, the catalog, the pending link and the current view. The handlers cover several areas:
 * claiming a device from a link and showing the result, placing a row of extra keys above the
 * on-screen keyboard, and menu and toolbar navigation. They also install an update with progress,
 * send mouse input to a remote session in coordinates from 0 to 1, and fill the macOS native menu
 * bar.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    private sealed partial class Linkbestaetigung
    {
        /// <summary>
        /// Sets the message, clears the button row and builds it again, so calling this twice never
        /// adds buttons twice. A connect button appears only when a row was found and that device
        /// is online; the button back to the device list is always added.
        /// </summary>
        internal void ZeigeErgebnis(Geraetezeile? zeile, string text)
        {
            meldung.Text = text;
            meldung.IsVisible = true;
            knoepfe.Children.Clear();
            if (zeile != null && zeile.Online)
            {
                var verbinden = Knopf(Sprache.T("Jetzt verbinden"));
                verbinden.Click += (_, _) =>
                {
                    // Clears the pending link before connecting, as the back-to-list path does.
                    app._wartenderLink = null;
                    app.Verbinde(zeile);
                };
                knoepfe.Children.Add(verbinden);
            }
            var zurueck = new Button
            {
                Content = Sprache.T("Zur Geräteliste"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(14, 12),
                Background = Brushes.Transparent,
                Foreground = Skin.Action,
                FontSize = 15,
            };
            zurueck.Click += ZurGeraeteliste;
            knoepfe.Children.Add(zurueck);
        }

        /// <summary>
        /// Also used as the Click handler of the back button built in ZeigeErgebnis.
        /// </summary>
        internal void ZurGeraeteliste(object? sender, RoutedEventArgs e)
        {
            app._wartenderLink = null;
            app.Zeige(0);
        }

        /// <summary>
        /// First claims the device with kennung and code, then fetches the hosts again and rebuilds
        /// app._geraete, so the new device can be found in the fresh list. Any exception from these
        /// steps shows its message and turns the yes button back on so the claim can be tried
        /// again.
        /// </summary>
        internal async void Aufnehmen(object? sender, RoutedEventArgs e)
        {
            // Without a catalog nothing can be claimed; the method returns without a message and
            // leaves the button enabled.
            if (app._katalog == null)
                return;
            // Disabling the button while the claim runs means it cannot be clicked again to start
            // a second claim.
            ja.IsEnabled = false;
            meldung.Text = Sprache.T("Nehme das Gerät ins Konto auf …");
            meldung.IsVisible = true;
            try
            {
                await app._katalog.ClaimAsync(kennung, code, CancellationToken.None);
                var hosts = await app._katalog.FetchAsync(CancellationToken.None);
                app._geraete = await GeraetelisteAsync(app._katalog, hosts);
                // This call is not awaited, so the result is shown without waiting for it.
                app.GeraetebilderHolenAsync(app._katalog, app._geraete);
                // The result is null if the claimed device is not in the fetched list; then only
                // "Aufgenommen." is shown and no connect button is offered.
                var geraet = app._geraete.FirstOrDefault(IstGesuchtesGeraet);
                Protokoll?.Invoke("Per QR-Code aufgenommen: " + Uebersicht.Gruppiert(kennung));
                ZeigeErgebnis(geraet, geraet == null
                    ? Sprache.T("Aufgenommen.")
                    : geraet.Online
                        ? Sprache.T("{0} ist jetzt in deinem Konto.", geraet.Name)
                        : Sprache.T("{0} ist jetzt in deinem Konto, aber gerade nicht erreichbar.", geraet.Name));
            }
            catch (Exception ex)
            {
                meldung.Text = Sprache.T("Nicht aufgenommen: ") + ex.Message;
                ja.IsEnabled = true;
            }
        }

        /// <summary>
        /// Removes spaces from the row's id before comparing, e.g. "12 34 56" matches a kennung of
        /// "123456"; a kennung that contains spaces never matches.
        /// </summary>
        internal bool IstGesuchtesGeraet(Geraetezeile g) => g.Kennung.Replace(" ", "") == kennung;
    }

    private sealed class Sondertastenleiste
    {
        public App app = null!;
        public TextBox feld = null!;
        private EventHandler<InputPaneStateEventArgs>? _tastaturGeaendert;

        /// <summary>
        /// Shows the holder only while the field has focus and pushes it up by the height the
        /// on-screen keyboard covers. With no top level or input pane the rectangle is default, so
        /// the margin is 0. Returns at once if the holder does not exist.
        /// </summary>
        internal void Anpassen()
        {
            if (app._sondertastenHalter == null)
                return;
            var fokussiert = feld.IsFocused;
            app._sondertastenHalter.IsVisible = fokussiert;
            Rect verdeckt = TopLevel.GetTopLevel(feld)?.InputPane?.OccludedRect ?? default;
            app._sondertastenHalter.Margin = new Thickness(0, 0, 0, fokussiert ? verdeckt.Height : 0);
        }

        /// <summary>
        /// Anpassen is posted to the UI dispatcher, so it runs after the focus event has been
        /// handled and not inside it.
        /// </summary>
        internal void FokusErhalten(object? sender, FocusChangedEventArgs e) => Dispatcher.UIThread.Post(Anpassen);

        internal void FokusVerloren(object? sender, FocusChangedEventArgs e) => Dispatcher.UIThread.Post(Anpassen);

        internal void Angehaengt(object? sender, VisualTreeAttachmentEventArgs e)
        {
            var tastatur = TopLevel.GetTopLevel(feld)?.InputPane;
            if (tastatur != null)
                tastatur.StateChanged += _tastaturGeaendert ??= TastaturGeaendert;
        }

        /// <summary>Lets go of the keyboard again, so a reattached field adds its handler only once.</summary>
        internal void Abgehaengt(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Takes the top level from the event's root visual, not from the field.
            var tastatur = TopLevel.GetTopLevel(e.RootVisual)?.InputPane;
            if (tastatur != null)
                tastatur.StateChanged -= _tastaturGeaendert;
        }

        internal void TastaturGeaendert(object? sender, InputPaneStateEventArgs e) => Anpassen();
    }

    private sealed class Einstellungsmenue
    {
        public MenuFlyout menue = null!;
        public App app = null!;

        /// <summary>
        /// Every entry gets an icon drawn in Skin.Ink at size 20; outside desktop mode it also gets
        /// a minimum height of 44.
        /// </summary>
        internal void Eintragen(string titel, string symbol, Action aktion)
        {
            var eintrag = Eintrag(titel, aktion, true);
            eintrag.Icon = DesktopSymbole.Zeichne(symbol, Skin.Ink, 20);
            if (!Desktop)
                eintrag.MinHeight = 44;
            menue.Items.Add(eintrag);
        }

        /// <summary>
        /// An abschnitt of -1 opens the settings without choosing a section. On desktop a separate
        /// settings view opens. Otherwise the section is stored and view 3 is shown, but only while
        /// navigation is allowed; if it is not allowed, nothing happens.
        /// </summary>
        internal void EinstellungenOeffnen(int abschnitt = -1)
        {
            if (Desktop)
            {
                app.DesktopEinstellungenOeffnen(abschnitt);
                return;
            }
            if (app.NavigationFreigegeben)
            {
                app._einstellungenReiter = abschnitt;
                app.Zeige(3);
            }
        }

        internal void KontoOeffnen() => EinstellungenOeffnen(0);

        internal void AlleEinstellungen() => EinstellungenOeffnen(-1);

        internal void HilfeOeffnen() => EinstellungenOeffnen(8);

        internal async void LokalAbmelden() => await app.MeldeLokalAbAsync();
    }

    private sealed class Aktualisierungsinstallation
    {
        public Button knopf = null!;
        public ProgressBar balken = null!;
        public TextBlock unter = null!;
        public Neufassung neu = null!;

        /// <summary>
        /// Turns the button off and shows the bar until the installer returns.
        /// Progress&lt;double&gt; reports through the synchronization context it was created in, so
        /// when this starts on the UI thread the bar and text are updated there. The confirm text
        /// is set again after the await, in case no report reached 1. The button comes back 6
        /// seconds after success, or at once after a failure.
        /// </summary>
        internal async void Installieren(object? sender, RoutedEventArgs e)
        {
            knopf.IsEnabled = false;
            balken.IsVisible = true;
            unter.Text = Sprache.T("Lade die neue Fassung …");
            try
            {
                await neu.Installieren(new Progress<double>(anteil =>
                {
                    balken.Value = anteil;
                    if (anteil >= 1)
                        unter.Text = Sprache.T("Bitte die Installation bestätigen.");
                }));
                unter.Text = Sprache.T("Bitte die Installation bestätigen.");
                await Task.Delay(TimeSpan.FromSeconds(6));
                knopf.IsEnabled = true;
            }
            catch (Exception ex)
            {
                unter.Text = Sprache.T("Aktualisierung fehlgeschlagen: {0}", ex.Message);
                knopf.IsEnabled = true;
            }
        }
    }

    private sealed class DesktopLeiste
    {
        public App app = null!;
        public DesktopAktionsleiste aktionen = null!;
        public Button weitere = null!;

        internal void AlleGeraete()
        {
            // Sets the filter to "alle" before selecting tab 0.
            app._desktopFilter = "alle";
            app.ReiterGewaehlt(0);
        }

        internal async void NeuLaden() => await app.DesktopNeuLaden();

        internal void GeraeteverwaltungZeigen() => app.ReiterGewaehlt(7);

        internal void ProtokollZeigen() => app.ReiterGewaehlt(6);

        internal void VerlaufZeigen() => app.ReiterGewaehlt(2);

        internal void FreigabeZeigen() => app.ReiterGewaehlt(4);

        /// <summary>
        /// Builds the action menu on each click and opens it anchored at the more button.
        /// </summary>
        internal void WeitereZeigen(object? sender, RoutedEventArgs e) =>
            app.DesktopAktionsmenue(aktionen).ShowAt(weitere);
    }

    private sealed class Zeigereingabe
    {
        public App app = null!;
        /// <summary>
        /// Maps a position on app._bild to a pair of coordinates, or to null when there is none.
        /// </summary>
        public Func<Point, (double, double)?> ziel = null!;

        internal void ZeigerSenden(PointerEventArgs e)
        {
            var sitzung = app._sitzung;
            if (sitzung == null || ziel(e.GetPosition(app._bild)) is not { } punkt)
                return;
            // Drops any point outside the range 0 to 1 on either axis, e.g. (1.02, 0.5) is not
            // sent and the local pointer is not moved.
            if (punkt.Item1 < 0 || punkt.Item1 > 1 || punkt.Item2 < 0 || punkt.Item2 > 1)
                return;
            sitzung.Zeiger(punkt.Item1, punkt.Item2);
            // Each move that is sent pushes this mark to 400 ms from now, so it stays ahead for as
            // long as moves keep coming.
            app._eigeneBewegungBis = DateTime.UtcNow.AddMilliseconds(400);
            app.SetzeZeiger(punkt);
        }

        internal void Bewegt(object? sender, PointerEventArgs e)
        {
            // Only mouse pointers are handled here; touch and pen events are left unhandled for
            // other handlers.
            if (e.Pointer.Type != PointerType.Mouse)
                return;
            e.Handled = true;
            ZeigerSenden(e);
        }

        internal void Gedrueckt(object? sender, PointerPressedEventArgs e)
        {
            if (e.Pointer.Type != PointerType.Mouse || app._sitzung is not { } sitzung)
                return;
            e.Handled = true;
            app.ArbeitBemerkt();
            // A close callback for the tool, if there is one, wins over simply hiding the overlay.
            if (app._werkzeugSchliessen is { } schliessen)
                schliessen();
            else if (app._werkzeugUeberlage is { } ueberlage)
                ueberlage.IsVisible = false;
            // Focuses the image, then sends the position before the button-down, so the press
            // lands on the current point. Capturing the pointer sends later events, the release
            // among them, to the image even when the pointer leaves it.
            app._bild.Focus();
            ZeigerSenden(e);
            // PointerUpdateKind tells which mouse button changed state.
            sitzung.Taste(Maustaste(e.GetCurrentPoint(app._bild).Properties.PointerUpdateKind), true);
            e.Pointer.Capture(app._bild);
        }

        internal void Losgelassen(object? sender, PointerReleasedEventArgs e)
        {
            if (e.Pointer.Type != PointerType.Mouse || app._sitzung is not { } sitzung)
                return;
            e.Handled = true;
            // Sends the last position before the button-up, then releases the capture taken in
            // Gedrueckt.
            ZeigerSenden(e);
            sitzung.Taste(Maustaste(e.GetCurrentPoint(app._bild).Properties.PointerUpdateKind), false);
            e.Pointer.Capture(null);
        }

        internal void Gedreht(object? sender, PointerWheelEventArgs e)
        {
            // Unlike the button handlers, this one does not check the pointer type.
            var sitzung = app._sitzung;
            if (sitzung == null)
                return;
            e.Handled = true;
            // Scales the wheel delta by 120, e.g. a Delta.Y of 1 gives 120 and -0.5 gives -60; a
            // tiny delta such as 0.003 rounds to 0 and sends nothing.
            var schritte = (int)Math.Round(e.Delta.Y * 120);
            if (schritte != 0)
                sitzung.Rad(schritte);
        }

        internal void FokusVerloren(object? sender, FocusChangedEventArgs e) => app.LasseTastenLos();
    }

    private sealed class MacMenue
    {
        public App app = null!;
        public NativeMenu menue = null!;
        public IClassicDesktopStyleApplicationLifetime? leben;
        public Window fenster = null!;
        public NativeMenuItem trennen = null!;
        public NativeMenu edit = null!;

        /// <summary>
        /// Also sets this same native menu on the desktop settings window, if one exists after
        /// opening.
        /// </summary>
        internal void EinstellungenOeffnen(int nummer = -1)
        {
            app.DesktopEinstellungenOeffnen(nummer);
            if (app._desktopEinstellungsfenster is { } einstellungen)
                NativeMenu.SetMenu(einstellungen, menue);
        }

        /// <summary>
        /// Uses the first active window of the lifetime; falls back to the main window when none is
        /// active or there is no lifetime.
        /// </summary>
        internal Window AktivesFenster() =>
            leben?.Windows.FirstOrDefault(w => w.IsActive) ?? fenster;

        internal void UeberOeffnen() => EinstellungenOeffnen(4);

        internal void AlleEinstellungen() => EinstellungenOeffnen(-1);

        internal void AktualisierungSuchen()
        {
            EinstellungenOeffnen(4);
            // The update check is started without being awaited, after the settings have opened.
            app.AktualisierungPruefenAsync();
        }

        internal void Beenden()
        {
            // A DesktopBeenden callback, if set, replaces the lifetime's TryShutdown.
            if (DesktopBeenden is { } beenden)
            {
                beenden();
                return;
            }
            leben?.TryShutdown();
        }

        /// <summary>
        /// Adds a top-level entry that holds a new submenu and returns that submenu so the caller
        /// can fill it.
        /// </summary>
        internal NativeMenu Untermenue(string key)
        {
            var unter = new NativeMenu();
            menue.Items.Add(new NativeMenuItem { Header = MenueText(key), Menu = unter });
            return unter;
        }

        internal void StartseiteZeigen()
        {
            app._desktopReiter.SelectedIndex = 0;
            app.Zeige(1);
        }

        internal void StartseiteErneutZeigen()
        {
            app._desktopReiter.SelectedIndex = 0;
            app.Zeige(1);
        }

        internal void SitzungTrennen()
        {
            // List.Find returns a default tuple when no session matches, so Item1 is null and
            // nothing is closed.
            var sitzung = app._desktopSitzungen.Find(IstAktiverReiter);
            if (sitzung.Item1 != null)
                app.DesktopSitzungSchliessen(sitzung.Item1);
        }

        internal bool IstAktiverReiter((App, TabItem, string) s) =>
            s.Item2 == app._desktopReiter?.SelectedItem;

        /// <summary>
        /// The disconnect entry is enabled only while the selected tab belongs to an open desktop
        /// session.
        /// </summary>
        internal void TrennenAktualisieren(object? sender, EventArgs e) =>
            trennen.IsEnabled = app._desktopSitzungen.Any(IstAktiverReiter);

        internal TextBox? FokussiertesFeld() =>
            AktivesFenster().FocusManager?.GetFocusedElement() as TextBox;

        /// <summary>
        /// The entry acts on the focused TextBox of the active window and checks aktiv again at
        /// click time. Each time the edit menu needs an update, its enabled state is worked out
        /// again. It starts disabled until the first update.
        /// </summary>
        internal void Bearbeiten(string key, Key taste, Action<TextBox> aktion, Func<TextBox, bool> aktiv)
        {
            var eintrag = MenuePunkt(key, () =>
            {
                var feld = FokussiertesFeld();
                if (feld != null && aktiv(feld))
                    aktion(feld);
            }, taste, KeyModifiers.None);
            edit.Items.Add(eintrag);
            edit.NeedsUpdate += (_, _) =>
            {
                var feld = FokussiertesFeld();
                eintrag.IsEnabled = feld != null && aktiv(feld);
            };
            eintrag.IsEnabled = false;
        }

        internal void Minimieren() => AktivesFenster().WindowState = WindowState.Minimized;

        internal void Zoomen()
        {
            var aktiv = AktivesFenster();
            aktiv.WindowState = aktiv.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        internal void Vollbild()
        {
            var aktiv = AktivesFenster();
            aktiv.WindowState = aktiv.WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
        }

        internal void HilfeOeffnen() => EinstellungenOeffnen(8);

        /// <summary>
        /// Builds a mailto link whose subject is the program name plus the version, escaped with
        /// Uri.EscapeDataString so that spaces become %20.
        /// </summary>
        internal void RueckmeldungSchreiben() =>
            app.OeffneMacVerweis("mailto:hallo@support.example?subject=" + Uri.EscapeDataString("elvavik " + Fassungsnummer()));

        internal void DatenschutzOeffnen() => EinstellungenOeffnen(9);
    }

    private sealed partial class Telefonpflichtformular
    {
        public DirectoryCatalog katalog = null!;
        public App app = null!;
        public bool arbeitet;
        public Button senden = null!;
        public Button bestaetigen = null!;
        public string? token;
        public TextBlock zustand = null!;
        public TextBox nummer = null!;
        public TextBlock codeHinweis = null!;
        public TextBox code = null!;

        /// <summary>
        /// Always true in preview mode; otherwise it compares references and turns false once
        /// app._katalog points to a different catalog object.
        /// </summary>
        internal bool GehoertZumKatalog() => Vorschau || katalog == app._katalog;
    }
}
