/*
 * Connects to the chosen device and builds the session screen for it. If the call is not handed
 * off to the desktop route and the device can be reached, it first awaits the end of the old
 * session. It then raises a generation counter and builds a fresh view around the shared image,
 * pointer layer and bars. After that it runs either a preview driven by environment variables or
 * the live path: it fetches a token, opens the session off the UI thread through a
 * Sitzungsbegleiter, wires the session's events and starts a frame watchdog timer. After each
 * await it compares its captured generation with _verbindungsGeneration, and stops if a newer call
 * has started.
 */
using Avalonia;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Interactivity;
using System.Diagnostics;
using ElvaVik.Console.Wpf;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;
using ElvaVik.Codec.Abstractions;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>Baut die Fernsitzung zum gewählten Gerät auf und zeigt sie an.</summary>
    private async System.Threading.Tasks.Task VerbindeAsync(Geraetezeile g,
        System.Threading.CancellationToken abbruch = default, bool automatisch = false)
    {
        // Arbeitsfenster mit Besitzer: der Gerätewechsel läuft über den Desktop-Weg.
        if (Desktop && _desktopBesitzer is null && !_desktopStart)
        {
            // The desktop route takes over the whole connect here; nothing below runs, so no state
            // of the current session is touched.
            DesktopVerbinde(g);
            return;
        }
        // Cleared on entry and set again only in the final catch, so every early return and every
        // success leaves it false.
        _aufbauWiederholbar = false;
        if (abbruch.IsCancellationRequested) return;
        // Das Standbild gilt nur für das Gerätekonto, zu dem es gehört.
        string konto = _konto;
        // True only for a device with a host id that is not the one-time host and is listed in
        // _geraete. It is checked again after the awaits, together with the account, before the
        // companion uses it.
        bool eigenesGeraet = g.HostId.Length > 0 && g.HostId != _einmalHostId
            && _geraete is not null && _geraete.Any(z => z.HostId == g.HostId);
        // Both preview flags need Vorschau, and werkzeugradbild implies schutzbilder. For example,
        // with Vorschau true and ELVAVIK_SCHUTZBILDER=1, schutzbilder is true, ringvorschau is
        // null and no network step runs.
        bool werkzeugradbild = Vorschau && Environment.GetEnvironmentVariable("ELVAVIK_WERKZEUGRADBILD") == "1";
        bool schutzbilder = werkzeugradbild || Vorschau && Environment.GetEnvironmentVariable("ELVAVIK_SCHUTZBILDER") == "1";
        string? ringvorschau = schutzbilder ? null : Ringvorschau;
        // The live path needs a catalog, a host id, a decoder factory and an online device.
        // Preview modes skip this check entirely.
        if (!schutzbilder && ringvorschau is null && (_katalog is null || g.HostId.Length == 0 || LiveDekoder is null || !g.Online))
        {
            Zeige(1); // ohne Vermittlung oder Dekoder: zurück zu den Einstellungen
            return;
        }
        // Erst die alte Sitzung beenden.
        await AbbrechenAsync();
        // Taken after the old session has been cancelled. If call A gets 5 and a later call B
        // raises the field to 6 while A awaits its token, A sees 5 != 6 and returns without
        // changing the view.
        var gen = ++_verbindungsGeneration;
        // A one-time host id queued at startup is consumed by the first connect only. It becomes
        // _einmalHostId and turns off the still image for this device.
        if (_desktopEinmalBeimStart is not null)
        {
            _einmalHostId = _desktopEinmalBeimStart;
            _desktopEinmalBeimStart = null;
            eigenesGeraet = false;
        }
        // Previews are not remembered as real connections.
        if (!schutzbilder && ringvorschau is null) MerkeVerbunden(g);
        _aktuellesGeraet = g;
        // This single status text is shown in the header and, on desktop, mirrored into the bottom
        // status bar through a binding.
        TextBlock status = new() { Foreground = Skin.Subtle, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        // Writing the text may throw once the view is gone, so the error is ignored.
        void Melde(string m) { try { status.Text = m; } catch { } }
        string aufbaugrund = ""; // Grund der letzten Absage
        // The waiting ring shows progress steps (10, 25, then 55/75 from the companion, 85) until
        // the first frame arrives, which calls Fertig.
        Ringwartefeld wartefeld = new(g.Name);
        Button trennen = new()
        {
            Name = "SitzungTrennen",
            Content = Sprache.T("Trennen"), FontSize = 14, FontWeight = FontWeight.SemiBold,
            Foreground = Skin.OnAction, Background = Skin.Action,
            CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 6),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Kept in a field so code outside this method can reach the current session's disconnect
        // button.
        _trennenKnopf = trennen;
        // The frame's state for the disconnect button and for the session's companion below.
        var rahmen = new Sitzungsrahmen
        {
            app = this, trennen = trennen, g = g, abbruch = abbruch, wartefeld = wartefeld,
            ZeigeStand = m => Dispatcher.UIThread.Post(() => Melde(m)),
            Verbindungshinweis = h => Dispatcher.UIThread.Post(() => Melde(aufbaugrund = Sprache.T(h))),
            ErstesBild = wartefeld.Fertig,
        };
        // The frame's status callbacks post to the UI thread, so they may be called from any
        // thread. Verbindungshinweis also keeps the translated hint in aufbaugrund, which is shown
        // if opening the session returns nothing.
        trennen.Click += rahmen.TrennenGeklickt;
        // _bild is shared by all sessions, so its source, opacity, hit testing, pointer spot and
        // zoom are reset before the new tree is built.
        _bild.Source = null;
        _bild.Opacity = 1;
        _bild.IsHitTestVisible = true;
        _zeigerstelle = null;
        ZoomZuruecksetzen?.Invoke();
        Aushaengen(_bild);    // alte Elemente abhängen: der neue Aufbau setzt
        Aushaengen(_zeigerebene); // sie in seinen frischen Baum
        Aushaengen(Uebertragungsleiste());
        // Stays hidden unless the session companion cannot be set up.
        Uebertragungsleiste().IsVisible = false;
        // Each overlay is added only if it has no parent, because an Avalonia control that already
        // has a parent cannot be added to another panel.
        if (_zeiger.Parent is null)
            _zeigerebene.Children.Add(_zeiger);
        if (_zeigerform.Parent is null)
            _zeigerebene.Children.Add(_zeigerform);
        if (_ring.Parent is null)
            _zeigerebene.Children.Add(_ring);
        if (Hinweis().Parent is null)
            _zeigerebene.Children.Add(Hinweis());
        // Assigned below. Outside the work window, werkzeug, schluessel and the three toolbar
        // delegates are replaced by the strip versions.
        Grid ansicht;
        Border kopfzeile, werkzeug;
        DockPanel sitzungsbild;
        Button schluessel;
        Action zeigeWerkzeug, versteckeWerkzeug;
        Func<bool> werkzeugOffen;

        var leiste = new DockPanel { Margin = new Thickness(12, 6) };
        // Docked right before the name stack is added, so the last child fills the remaining
        // width.
        DockPanel.SetDock(trennen, Dock.Right);
        leiste.Children.Add(trennen);
        // Oben links der Gerätename, darunter klein der Verbindungsstand.
        leiste.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = g.Name, Foreground = Skin.Ink, FontSize = Desktop ? 14 : 16,
                    FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
                },
                status,
            },
        });
        kopfzeile = new Border
        {
            Background = Skin.Leiste,
            BorderBrush = Skin.BorderSoft,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = leiste,
        };
        // schwebende Werkzeugleiste über dem Bild
        werkzeug = new Border
        {
            Background = Skin.Panel,
            BorderBrush = Skin.Border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(8, 8, 62, 0),
            Padding = new Thickness(2, 6, 2, 2),
            VerticalAlignment = VerticalAlignment.Top,
            IsVisible = false,
            Opacity = 0.97,
            Child = Werkzeugleiste(Tastaturknopf(), Melde),
        };
        // Width 46 with a corner radius of 23 makes a round toggle for the floating toolbar.
        schluessel = new Button
        {
            Width = 46, Height = 46,
            CornerRadius = new CornerRadius(23), Padding = new Thickness(0),
            Background = Skin.Panel, BorderBrush = Skin.Action, BorderThickness = new Thickness(1.5),
            Opacity = 0.9,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 8, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = Symbol.Zeichne(
                "M14.7,6.3 A4.5,4.5 0 0 1 20.3,11.9 L17.6,9.2 L15,9.2 L14.8,6.4 Z " +
                "M14.7,6.3 A4.5,4.5 0 0 0 14.6,12.3 L4.6,19.4 A1.4,1.4 0 0 0 4.6,19.4 " +
                "M14.6,12.3 A4.5,4.5 0 0 0 20.3,11.9 " +
                "M14.6,12.3 L5.3,20.4 L3.6,18.7 L12.7,9.4",
                Skin.Action, 22, 1.7),
        };
        // Showing and hiding swap the key icon between two path sets. Hiding restores exactly the
        // icon the button starts with.
        zeigeWerkzeug = () =>
        {
            werkzeug.IsVisible = true;
            schluessel.Content = Symbol.Zeichne(
                "M14.7,6.3 A4.5,4.5 0 0 0 14.6,12.3 L4.6,19.4 A1.4,1.4 0 0 0 4.6,19.4 " +
                "M14.6,12.3 A4.5,4.5 0 0 0 20.3,11.9 " +
                "M14.6,12.3 L5.3,20.4 L3.6,18.7 L12.7,9.4",
                Skin.Action, 22, 1.7);
        };
        versteckeWerkzeug = () =>
        {
            werkzeug.IsVisible = false;
            schluessel.Content = Symbol.Zeichne(
                "M14.7,6.3 A4.5,4.5 0 0 1 20.3,11.9 L17.6,9.2 L15,9.2 L14.8,6.4 Z " +
                "M14.7,6.3 A4.5,4.5 0 0 0 14.6,12.3 L4.6,19.4 A1.4,1.4 0 0 0 4.6,19.4 " +
                "M14.6,12.3 A4.5,4.5 0 0 0 20.3,11.9 " +
                "M14.6,12.3 L5.3,20.4 L3.6,18.7 L12.7,9.4",
                Skin.Action, 22, 1.7);
        };
        // Read the visibility live, not stored once, so the state is correct after the strip
        // replaces these delegates.
        werkzeugOffen = () => werkzeug.IsVisible;
        // Außerhalb des Arbeitsfensters liegen die Werkzeuge im Laufband.
        if (!Desktop)
        {
            // The toolbar panel is taken out of the border first so Laufband can put it into its
            // own container. A control with a parent cannot be added again.
            var hauptleiste = werkzeug.Child as Panel;
            if (hauptleiste is not null)
            {
                werkzeug.Child = null;
                werkzeug = Laufband(hauptleiste, out zeigeWerkzeug, out versteckeWerkzeug, out werkzeugOffen);
                // The round button built above is dropped in favour of the strip's own button.
                schluessel = LaufbandKnopf();
            }
        }
        // Set only outside the work window. ZeigeEnde uses _werkzeugSchliessen to close the strip
        // before showing the end field.
        _werkzeugSchliessen = Desktop ? null : versteckeWerkzeug;
        _werkzeugZeigen = Desktop ? null : zeigeWerkzeug;
        // The lambda captures the variables themselves, so it always toggles the final werkzeug
        // and delegates, including the strip versions. Failures in logging or toggling are
        // ignored.
        schluessel.Click += (_, _) =>
        {
            // Restarted on each click outside the work window. The log lines record the elapsed
            // milliseconds before and after the toggle.
            if (!App.Desktop) _laufbandVorlaufSw = System.Diagnostics.Stopwatch.StartNew();
            if (werkzeug.IsVisible)
            {
                try
                {
                    App.Protokoll?.Invoke("PROBE-MESSUNG schluessel.Click-Laufband-vor-versteckeWerkzeug=" + _laufbandVorlaufSw.Elapsed.TotalMilliseconds.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "ms Lauf=Laufband");
                    versteckeWerkzeug();
                    App.Protokoll?.Invoke("PROBE-MESSUNG schluessel.Click-Laufband-nach-versteckeWerkzeug=" + _laufbandVorlaufSw.Elapsed.TotalMilliseconds.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "ms Lauf=Laufband Gen=0");
                }
                catch { }
                return;
            }
            try
            {
                App.Protokoll?.Invoke("PROBE-MESSUNG schluessel.Click-Laufband-vor-zeigeWerkzeug=" + _laufbandVorlaufSw.Elapsed.TotalMilliseconds.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "ms Lauf=Laufband");
                zeigeWerkzeug();
                App.Protokoll?.Invoke("PROBE-MESSUNG schluessel.Click-Laufband-nach-zeigeWerkzeug=" + _laufbandVorlaufSw.Elapsed.TotalMilliseconds.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "ms Lauf=Laufband Gen=0");
            }
            catch { }
        };
        if (!App.Desktop)
            LascheGestreift = gestreift => schluessel.Background = gestreift ? Skin.Panel : Skin.Action;
        // A preview aid that opens the toolbar 600 ms after the view is built.
        if (App.Vorschau && Environment.GetEnvironmentVariable("ELVAVIK_LAUFBANDBILD") is "1" or "2")
            DispatcherTimer.RunOnce(() => zeigeWerkzeug(), TimeSpan.FromMilliseconds(600));
        _werkzeugUeberlage = werkzeug;
        // Im Arbeitsfenster liegt die Werkzeugleiste im Sitzungskopf statt über dem Bild.
        if (Desktop)
        {
            // On desktop the overlay border is emptied and a second toolbar is built for the
            // header.
            werkzeug.Child = null;
            var kompaktleiste = Werkzeugleiste(Tastaturknopf(), Melde);
            // Clearing the bar removes trennen from its parent so DesktopSitzungskopf can place it
            // in the new header.
            leiste.Children.Clear();
            kopfzeile.Child = DesktopSitzungskopf(kompaktleiste, trennen);
            schluessel.IsVisible = false; // nur außerhalb des Arbeitsfensters: der schwebende Schalter
        }
        // "Zur Geräteliste" closes the session's view; "Neu verbinden" connects to the same device again.
        var endfeld = BaueEndfeld(out var zeigeEndfeld, rahmen.SchliessenAsync,
            () => { WiederverbindenAbbrechen(); Verbinde(g); });
        // Closes the toolbar, shows the end field with the reason and, on desktop, hides the ring.
        // Any exception is ignored so an end report cannot break the caller.
        void ZeigeEnde(string ende)
        {
            try
            {
                _werkzeugSchliessen?.Invoke();
                zeigeEndfeld(ende);
                if (Desktop) wartefeld.Verbergen();
            }
            catch { }
        }
        // Stored both in the field and on the frame, so the frame's handlers and other code can
        // show the same end field.
        _zeigeSitzungsende = rahmen.ZeigeEnde = ZeigeEnde;

        // Anzeigefläche: Bild, Zeiger, Warte-Ring, Leisten und Endfeld übereinander.
        var flaeche = new Border
        {
            Background = Brushes.Black,
            ClipToBounds = true,
            Child = new Panel
            {
                Children =
                {
                    _tastaturfeld,
                    _bild,
                    _zeigerebene,
                    wartefeld.Ansicht,
                    Uebertragungsleiste(),
                    werkzeug,
                    schluessel,
                    Sondertastenzeile(),
                    endfeld,
                },
            },
        };
        // The panel stacks its children in order, so the end field lies above everything and the
        // keyboard field below the image. Dropping items onto the surface reports through Melde.
        AblegenErlauben(flaeche, Melde);
        var schutzband = SchutzengelHinweis();
        // The protection band and the lock band are docked on top and start hidden. The display
        // surface is added last and fills the rest.
        sitzungsbild = new DockPanel();
        DockPanel.SetDock(schutzband, Dock.Top);
        sitzungsbild.Children.Add(schutzband);
        // The band's button sends Ctrl+Alt+Del so the user can sign in on the device.
        var sperrband = rahmen.sperrband = Sperrschild(() => _sitzung?.StrgAltEntf());
        rahmen.schutzband = schutzband;
        DockPanel.SetDock(sperrband, Dock.Top);
        sitzungsbild.Children.Add(sperrband);
        sitzungsbild.Children.Add(flaeche);
        // Row 0 is the header and row 1 the session image (set further down). ZIndex 1 keeps the
        // header above the image where they overlap.
        ansicht = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(kopfzeile, 0);
        kopfzeile.ZIndex = 1;
        ansicht.Children.Add(sitzungsbild);
        ansicht.Children.Add(kopfzeile);
        if (Desktop)
        {
            // Desktop adds a third Auto row for the status bar, placed in row 2 below.
            ansicht.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var statustext = new TextBlock
            {
                Foreground = Skin.Subtle,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Bound to the header's status text, so every Melde call updates both places.
            statustext.Bind(TextBlock.TextProperty, new Binding(nameof(TextBlock.Text)) { Source = status });
            var sitzungstitel = new TextBlock
            {
                Text = g.Name,
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Foreground = Skin.Ink,
                MaxWidth = 240,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // The title is cut off at 240 pixels, so the tooltip carries the full device name.
            ToolTip.SetTip(sitzungstitel, g.Name);
            var statusleiste = new Grid
            {
                Name = "DesktopSitzungszustand",
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    sitzungstitel
                }
            };
            Grid.SetColumn(statustext, 1);
            statusleiste.Children.Add(statustext);
            var details = DesktopKnopf(DesktopText("T.Statuszeile.Details"), "Hinweis",
                DesktopVerbindungsdetails, true, Skin.Ink, 16, 28, new Thickness(3));
            details.Name = "DesktopVerbindungsdetails";
            Grid.SetColumn(details, 2);
            statusleiste.Children.Add(details);
            var unten = DesktopStatusleiste(statusleiste);
            Grid.SetRow(unten, 2);
            ansicht.Children.Add(unten);
        }
        // Bild in die Sitzungssicht, Kopfzeile darüber.
        Grid.SetRow(sitzungsbild, 1);
        // The view is shown before the token is fetched, so the ring and status are visible while
        // the connection is being set up.
        ZeigeRahmen(ansicht);
        // Lets other code write connection states into the same status line, ignoring failures.
        _meldeVerbindungsstand = s => { try { status.Text = s; } catch { } };
        // Preview branches use no network. The ring is hidden and only a band is shown.
        if (schutzbilder)
        {
            wartefeld.Verbergen();
            if (werkzeugradbild)
            {
                status.Text = F("vorschau");
            }
            else if (Environment.GetEnvironmentVariable("ELVAVIK_SPERRSCHILD") == "1")
            {
                sperrband.IsVisible = true;
                status.Text = F("vorschau");
            }
            else
            {
                schutzband.IsVisible = true;
                // Defaults to "bankfenster". The message is active unless the reason is
                // "nicht-verfuegbar", and it is dated two minutes ago.
                string grund = Environment.GetEnvironmentVariable("ELVAVIK_SCHUTZGRUND")
                    ?? "bankfenster";
                SchutzengelAnzeigen(schutzband, new Schutzmeldung(grund, grund is not "nicht-verfuegbar", DateTime.UtcNow.AddMinutes(-2)));
                status.Text = F("vorschau");
            }
        }
        else if (ringvorschau is not null)
        {
            RingvorschauZeigen(wartefeld, ringvorschau, Melde);
        }
        else
        {
            try
            {
                Protokoll?.Invoke("Sprache: " + Sprachmanager.Stand);
                Melde(Sprache.T("Hole Anmeldung …"));
                wartefeld.Schritt(10);
                // A null token becomes an exception, so the catch below shows it as an error end.
                string token = await _katalog!.HoleTokenAsync()
                    ?? throw new InvalidOperationException("Kein Token von der Vermittlung");
                // A newer connect started during the await, so this one stops without touching the
                // view.
                if (gen != _verbindungsGeneration) return;
                Melde(Sprache.T("Verbinde über die Vermittlung …"));
                wartefeld.Schritt(25);
                // The session's companion: frame counting, watchdog and end handling for this session.
                var begleiter = new Sitzungsbegleiter
                {
                    rahmen = rahmen, token = token, uhr = System.Diagnostics.Stopwatch.StartNew(),
                    bildfortschritt = new Bildwachenstand(),
                };
                // The frame callback runs outside the UI thread; the companion stamps the output for
                // the watchdog.
                _dekoder = begleiter.dekoder = LiveDekoder!(begleiter.ZeigeBild);
                // Logs the watchdog settings and the decoder type once per session.
                Protokoll?.Invoke(Bildstreckenwerte.Diagnose("AppAnzeige: StillMs=2500 ms, AbstandMs=3000 ms, TaktMs=500 ms",
                    typeof(App).Assembly.GetName().Version,
                    $"decoder={begleiter.dekoder.GetType().Name}; stillMs={BildwacheStillMs}; abstandMs={BildwacheAbstandMs}; taktMs={BildwacheTaktMs}; verlustfreiesStandbild=false"));
                // Nur wenn Konto und Gerät noch dieselben sind, gilt das Standbild.
                begleiter.eigenesGeraet = eigenesGeraet && _konto == konto && g.HostId != _einmalHostId
                    && _geraete is not null && _geraete.Any(z => z.HostId == g.HostId);
                // The session is built off the UI thread. The first progress step moves the ring to
                // 55, every later one to 75.
                var sitzung = await System.Threading.Tasks.Task.Run(begleiter.OeffneAsync);
                // The opened session is no longer wanted, so it is disposed here. Nothing else
                // holds it yet.
                if (gen != _verbindungsGeneration || abbruch.IsCancellationRequested)
                {
                    if (sitzung is not null) await sitzung.DisposeAsync();
                    return;
                }
                // A null session means the connection was refused. The last hint is shown if there
                // was one, otherwise "Getrennt".
                if (sitzung is null)
                {
                    ZeigeEnde(aufbaugrund.Length > 0 ? aufbaugrund : Sprache.T("Getrennt"));
                    return;
                }
                // Kept in the field for other handlers, such as the lock band, and on the
                // companion for its own handlers.
                _sitzung = begleiter.sitzung = sitzung;
                try
                {
                    begleiter.begleitung = Sitzungsbegleitung?.Invoke(g.Name, begleiter.GetrenntMelden);
                    _sitzungsbegleitung = begleiter.begleitung;
                }
                catch (Exception ex)
                {
                    Protokoll?.Invoke("Sitzungsbegleitung: " + ex.GetType().Name);
                    Uebertragungsleiste().IsVisible = true;
                    BeendeUebertragung(Sprache.T("Die Sitzung kann im Hintergrund unterbrochen werden. Bitte die App geöffnet lassen."), Melde, null);
                }
                // The companion is ended when the session's end token fires, whether or not
                // Beendet is raised.
                sitzung.Sitzungsende.Register(begleiter.BegleitungBeenden);
                // Focus on the image sends keyboard input to the session in the work window.
                if (Desktop) _bild.Focus();
                sitzung.DazuFrage = frage => FrageDazuAsync(g.Name, frage);
                sitzung.SchutzstandGemeldet += begleiter.SchutzAnzeigen;
                sitzung.SperreGemeldet += begleiter.SperreAnzeigen;
                sitzung.Beendet += begleiter.SperreAufgehoben;
                sitzung.Beendet += begleiter.SchutzAufgehoben;
                // Shows the current protection state at once. "frei" with false is used when the
                // session has not reported one.
                begleiter.SchutzAnzeigen(sitzung.Schutzstand ?? new Schutzmeldung("frei", false, DateTime.UtcNow));
                // Keeps the screen awake for the session and releases it when the session ends.
                sitzung.Beendet += _ => BildschirmWach?.Invoke(false);
                BildschirmWach?.Invoke(true);
                sitzung.Beendet += begleiter.Ende;
                // The session may have ended before Ende was subscribed. Then Ende is called
                // directly so the end field still appears.
                if (sitzung.Sitzungsende.IsCancellationRequested)
                    begleiter.Ende(sitzung.Endgrund ?? Sprache.T("Getrennt"));
                // The device's pointer echo waits while the own pointer moves, so it does not jump back.
                var rueckmeldung = new ZeigerRueckmeldung(aktion => Dispatcher.UIThread.Post(aktion), SetzeZeiger,
                    begleiter.Laeuft, () => DateTime.UtcNow, () => _eigeneBewegungBis);
                // Subscribed before the request, so the reply is not missed.
                sitzung.ZielzeigerGemeldet += rueckmeldung.Empfange;
                sitzung.ZielzeigerAnfordern();
                sitzung.ZielzeigerformGemeldet += begleiter.Zeigerform;
                // Started without waiting; its result is handled elsewhere.
                _ = sitzung.SystemErfragenAsync();
                WerkzeugeAnschliessen(sitzung, Melde);
                // Any watchdog from an earlier session is disposed first. The new one ticks every
                // BildwacheTaktMs and is disposed when this session ends.
                _bildwacheTakt?.Dispose();
                // Replaces the previous session's watchdog and checks frame progress every
                // BildwacheTaktMs. WacheBeenden disposes it when the session ends.
                _bildwacheTakt = begleiter.wache = new System.Threading.Timer(begleiter.WacheTick, null, BildwacheTaktMs, BildwacheTaktMs);
                sitzung.Beendet += begleiter.WacheBeenden;
                // Frames are subscribed last, after every other handler and the watchdog are in
                // place.
                sitzung.Bild += begleiter.BildEingang;
                Melde(Sprache.T("Verbunden, warte auf das erste Bild …"));
                wartefeld.Schritt(85);
            }
            catch (Exception ex)
            {
                // A superseded or cancelled attempt fails silently, so it does not cover the newer
                // session's view.
                if (gen != _verbindungsGeneration || abbruch.IsCancellationRequested) return;
                // Only network errors mark the attempt as repeatable.
                _aufbauWiederholbar = Wiederanlauf.IstNetzfehler(ex);
                ZeigeEnde(Sprache.T("Fehler: ") + Sprache.T(ex.Message));
            }
        }
    }
}
