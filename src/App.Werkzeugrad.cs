/*
 * Runs a tool wheel with an inner ring of sub-entries: keyboard stepping, fitting to the parent's
 * height, fly-in and fly-out, and async loading of ring pages. Small helper classes do the rest.
 * Some bind tiles back to the wheel by index, and some advance one animation frame, reporting
 * whether to keep running. A network tab shows the path, bitrate and frame rate and reacts to
 * vertical swipes, and a details window refreshes connection figures on a timer. The shared state
 * is the position fields of the wheel (stand, ringStand, einflug, ringAuf, puls) and the session
 * held by the app.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElvaVik.Probe.Kern;
using System.Diagnostics;
using ElvaVik.Transport.WebRtc;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    private sealed partial class Werkzeugrad
    {
        /// <summary>
        /// Moves focus one slot in the open ring, or otherwise on the wheel. The position is
        /// rounded before stepping so a step taken mid-animation lands on a whole slot: a stand of
        /// 2.4 with richtung 1 becomes 3. The running snap animation is disposed before the new
        /// position is written.
        /// </summary>
        internal void Schritt(int richtung)
        {
            if (ringOffen)
            {
                ringRaste?.Dispose();
                ringStand = Math.Round(ringStand) + richtung;
                RingHebe();
                // An empty page (the placeholder while loading) has no tile to focus.
                if (punkte.Count == 0) return;
                // Wraps negative positions back into range: ringStand -1 with 5 entries gives -1 %
                // 5 = -1, then (-1 + 5) % 5 = 4.
                var ringIndex = ((int)ringStand % punkte.Count + punkte.Count) % punkte.Count;
                ringKacheln[ringIndex].Focus(NavigationMethod.Tab, KeyModifiers.None);
                return;
            }
            raste?.Dispose();
            stand = Math.Round(stand) + richtung;
            SpurHebe();
            // The wheel wraps by anzahl, which can be larger than the number of built tiles, so
            // focus is set only when a tile exists at that index.
            var index = ((int)stand % anzahl + anzahl) % anzahl;
            if (index < kacheln.Count)
            {
                kacheln[index].Focus(NavigationMethod.Tab, KeyModifiers.None);
            }
        }

        internal void SchrittZurueck() => Schritt(-1);

        internal void SchliesseAufWunsch() => schliessen();

        internal void SchrittVor() => Schritt(1);

        /// <summary>
        /// Left and Right step in whichever layer is active. Escape backs out of the ring first and
        /// closes the whole wheel only when no ring is open.
        /// </summary>
        internal void BeiTaste(object? sender, KeyEventArgs e)
        {
            if (e.Key is Key.Left or Key.Right)
            {
                Schritt(e.Key == Key.Left ? -1 : 1);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                if (ringOffen)
                {
                    RingRueckweg();
                }
                else
                {
                    schliessen();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// The top offset is read from huelle.Tag when it holds a double; otherwise 34 is used.
        /// </summary>
        internal double Oberkante() => huelle.Tag is double oben ? oben : 34;

        /// <summary>
        /// Fits the wheel into the parent's height below the top offset, keeping a 12 px bottom
        /// gap. With inhaltHoehe 300 and 330 px available, the scale is 330 / 440 = 0.75. The ring
        /// list then gets 330 / 0.75 - 300 - 92 = 48, which is its lower clamp.
        /// </summary>
        internal void PasseGroesseAn()
        {
            // Without a parent, or before layout has given it a height, there is nothing to
            // measure against.
            if (huelle.Parent is not Control eltern || eltern.Bounds.Height <= 0)
            {
                return;
            }
            var verfuegbar = eltern.Bounds.Height - Oberkante() - 12;
            // In the large reading view the text area takes the height directly (at least 80) and
            // no scaling is applied.
            if (grossLesen is not null)
            {
                grossLesen.MaxHeight = Math.Max(80, verfuegbar);
                huelle.RenderTransform = null;
                return;
            }
            var inhaltHoehe = RadHoehe + Math.Max(RingHoehe(), 122);
            var massstab = Math.Clamp(verfuegbar / (inhaltHoehe + 140), 0.62, 1);
            ringLesen.MaxHeight = Math.Clamp(verfuegbar / massstab - inhaltHoehe - 92, 48, 150);
            // Changes under 0.005 keep the existing transform rather than allocating a new one on
            // every size event.
            if (huelle.RenderTransform is ScaleTransform skala && Math.Abs(skala.ScaleX - massstab) < 0.005)
            {
                return;
            }
            huelle.RenderTransform = new ScaleTransform(massstab, massstab);
        }

        internal void BeiAngehaengt(object? sender, VisualTreeAttachmentEventArgs e)
        {
            if (huelle.Parent is Control eltern)
            {
                // The delegate is cached with ??= so the same instance is later removed in
                // BeiAbgehaengt; a fresh method-group delegate would also work for -=, but caching
                // avoids repeated allocation.
                eltern.SizeChanged += beiGroessenwechsel ??= BeiGroessenwechsel;
            }
            PasseGroesseAn();
        }

        internal void BeiGroessenwechsel(object? sender, SizeChangedEventArgs e) => PasseGroesseAn();

        internal void BeiAbgehaengt(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Detaching stops all four animations, lets go of the parent's size, invalidates any
            // pending load and drops the session callbacks held by the app.
            istOffen = false;
            // BeiAngehaengt subscribes again on the next attach.
            if (huelle.Parent is Control eltern) eltern.SizeChanged -= beiGroessenwechsel;
            ladestand.Verwerfe();
            flug?.Dispose();
            raste?.Dispose();
            ringFlug?.Dispose();
            ringRaste?.Dispose();
            app._ringFortsetzen = null;
            app._ringAktualisieren = null;
            app._ringAntwort = null;
        }

        /// <summary>
        /// Shows the wheel at the current top offset and announces it via LascheOffen. The fly-in
        /// is posted at Background priority, so it runs after higher-priority dispatcher work.
        /// </summary>
        internal void Oeffne()
        {
            istOffen = true;
            zu?.Dispose();
            var rand = huelle.Margin;
            huelle.Margin = new Thickness(rand.Left, Oberkante(), rand.Right, rand.Bottom);
            PasseGroesseAn();
            // The fly-out of the last close hid the surface too.
            huelle.IsVisible = flaeche.IsVisible = true;
            huelle.Opacity = 1;
            LascheOffen?.Invoke(true);
            // StarteEinflug checks istOffen when it runs, so a close that happens before the
            // posted call does not start a fly-in.
            Dispatcher.UIThread.Post(starteEinflug ??= StarteEinflug, DispatcherPriority.Background);
        }

        internal void StarteEinflug()
        {
            if (istOffen)
            {
                // Flies to 1 over 460 ms, then focuses the current tile.
                Fliegeauf(1, 460, fokussiereAktuelle ??= FokussiereAktuelle);
            }
        }

        internal void FokussiereAktuelle()
        {
            if (istOffen && kacheln.Count > 0)
            {
                // Unlike Schritt, this wraps by the number of built tiles, so the index is always
                // valid here.
                kacheln[((int)Math.Round(stand) % kacheln.Count + kacheln.Count) % kacheln.Count].Focus(NavigationMethod.Tab, KeyModifiers.None);
            }
        }

        /// <summary>
        /// istOffen is cleared first, so the callbacks pending from the fly-in (focus) and fly-out
        /// (hide) see the closed state. Focus goes back to the wheel tab before the ring is reset
        /// and the 240 ms fly-out starts.
        /// </summary>
        internal void Einklappen()
        {
            istOffen = false;
            LascheOffen?.Invoke(false);
            app._radLasche?.Focus(NavigationMethod.Tab, KeyModifiers.None);
            zu?.Dispose();
            RingZurueck();
            Fliegeauf(0, 240, versteckeNachAusflug ??= VersteckeNachAusflug);
        }

        internal void VersteckeNachAusflug()
        {
            // A wheel reopened during the fly-out stays visible.
            if (!istOffen)
            {
                huelle.IsVisible = false;
            }
        }

        internal bool IstOffen() => istOffen;

        /// <summary>
        /// Shows the wheel only if it is closed; the ring's lower side is refreshed in both cases.
        /// </summary>
        internal void ZeigeOderAktualisiere()
        {
            if (!istOffen)
            {
                zeigeRad();
            }
            RingUnterseite();
        }

        /// <summary>
        /// Jumps straight to slot i without a snap animation.
        /// </summary>
        internal void SetzeStand(int i)
        {
            stand = i;
            SpurHebe();
        }

        /// <summary>
        /// Opening a sub-page pushes the current page and ring position onto the back stack, while
        /// a top-level page clears it. A placeholder is shown at once. The load token and the
        /// current session are taken before awaiting, so a late result is dropped if the wheel
        /// closed, a newer load began or the session changed.
        /// </summary>
        internal async Task ZeigeRingseiteAsync(string titel, Func<Task<Ringseite>> holen, bool unterseite)
        {
            if (!istOffen)
            {
                return;
            }
            if (unterseite && seite is not null)
            {
                rueckweg.Push((seite, ringStand));
            }
            else if (!unterseite)
            {
                rueckweg.Clear();
            }
            RingZeige(new Ringseite(titel, Array.Empty<Unterpunkt>(), Sprache.T("Werkzeuge werden geladen …")), 0);
            var lauf = ladestand.Beginne();
            var sitzung = app._sitzung;
            try
            {
                // WaitAsync throws a TimeoutException after 10 seconds; the catch below turns that
                // into the error page.
                var geladen = await holen().WaitAsync(TimeSpan.FromSeconds(10));
                if (!istOffen || !ladestand.Gilt(lauf) || !ReferenceEquals(sitzung, app._sitzung))
                {
                    return;
                }
                // An empty result keeps its own hint if it has one; otherwise it gets the generic
                // "nothing available" text.
                RingZeige(geladen.Punkte.Count != 0
                    ? geladen
                    : geladen with { Hinweis = geladen.Hinweis ?? Sprache.T("Keine Auswahl verfügbar.") }, 0);
            }
            catch (Exception)
            {
                // The same staleness check applies to failures, so an old error never replaces a
                // newer page.
                if (istOffen && ladestand.Gilt(lauf) && ReferenceEquals(sitzung, app._sitzung))
                {
                    RingZeige(new Ringseite(titel, Array.Empty<Unterpunkt>(), Sprache.T("Werkzeuge konnten nicht geladen werden. Bitte erneut versuchen.")), 0);
                }
            }
        }
    }

    /// <summary>
    /// Connects one wheel tile to the wheel's select and focus callbacks by its tool index. It also
    /// copies the button's IsEnabled onto the visual tile whenever that property changes.
    /// </summary>
    private sealed class WerkzeugkachelBindung
    {
        public Button knopf = null!;
        public int indexWerkzeug;
        public Aktionsflaeche kachel = null!;
        public Werkzeugrad rad = null!;

        internal void Auswaehlen() => rad.werkzeugAuswahl?.Invoke(indexWerkzeug);

        internal void BeiFokus(object? sender, FocusChangedEventArgs e) => rad.werkzeugFokus?.Invoke(indexWerkzeug);

        internal void BeiEigenschaftswechsel(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == InputElement.IsEnabledProperty)
            {
                kachel.IsEnabled = knopf.IsEnabled;
            }
        }
    }

    /// <summary>
    /// Moves einflug linearly from start to ziel, stretched by Zeitlupe. With ms 460 and Zeitlupe
    /// 1, after 230 ms einflug is halfway. danach runs on the frame that reaches the end, which is
    /// also the frame that returns false.
    /// </summary>
    private sealed class RadEinflug
    {
        public Stopwatch uhr = null!;
        public double ms;
        public double start;
        public double ziel;
        public Action? danach;
        public Werkzeugrad rad = null!;

        internal bool Schritt()
        {
            var anteil = Math.Min(1, uhr.ElapsedMilliseconds / (ms * Zeitlupe));
            rad.einflug = start + (ziel - start) * anteil;
            rad.SpurHebe();
            if (anteil >= 1)
            {
                danach?.Invoke();
            }
            return anteil < 1;
        }
    }

    /// <summary>
    /// Cubic ease-out of the wheel position: at half the time, 1 - 0.5³ = 0.875 of the distance is
    /// covered.
    /// </summary>
    private sealed class RadRastung
    {
        public Stopwatch uhr = null!;
        public double ms;
        public double start;
        public double ziel;
        public Werkzeugrad rad = null!;

        internal bool Schritt()
        {
            var anteil = Math.Min(1, uhr.ElapsedMilliseconds / ms);
            rad.stand = start + (ziel - start) * (1 - Math.Pow(1 - anteil, 3));
            rad.SpurHebe();
            return anteil < 1;
        }
    }

    /// <summary>
    /// Raises puls from 0 to 1 over 240 ms. On the final frame it resets puls to 0 and redraws, so
    /// the wheel ends in its resting look.
    /// </summary>
    private sealed class RadPuls
    {
        public Stopwatch pulsUhr = null!;
        public Werkzeugrad rad = null!;

        internal bool Schritt()
        {
            rad.puls = Math.Min(1, pulsUhr.ElapsedMilliseconds / 240d);
            rad.SpurHebe();
            if (rad.puls >= 1)
            {
                rad.puls = 0;
                rad.SpurHebe();
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Ring tile binding: selecting opens that sub-entry, and focusing sets ringStand to the tile
    /// index directly, without animation.
    /// </summary>
    private sealed class RingkachelBindung
    {
        public int index;
        public Werkzeugrad rad = null!;

        internal void Auswaehlen() => rad.ZeigeRingunterpunkt(index);

        internal void BeiFokus(object? sender, FocusChangedEventArgs e)
        {
            rad.ringStand = index;
            rad.RingHebe();
        }
    }

    /// <summary>
    /// Same linear scheme as RadEinflug but for ringAuf, and without the Zeitlupe factor.
    /// </summary>
    private sealed class RingEinflug
    {
        public Stopwatch uhr = null!;
        public double ms;
        public double start;
        public double ziel;
        public Action? danach;
        public Werkzeugrad rad = null!;

        internal bool Schritt()
        {
            var anteil = Math.Min(1, uhr.ElapsedMilliseconds / ms);
            rad.ringAuf = start + (ziel - start) * anteil;
            rad.RingHebe();
            if (anteil >= 1)
            {
                danach?.Invoke();
            }
            return anteil < 1;
        }
    }

    /// <summary>
    /// Cubic ease-out of the ring position over a fixed 220 ms.
    /// </summary>
    private sealed class RingRastung
    {
        public Stopwatch uhr = null!;
        public double start;
        public double ziel;
        public Werkzeugrad rad = null!;

        internal bool Schritt()
        {
            var anteil = Math.Min(1, uhr.ElapsedMilliseconds / 220d);
            rad.ringStand = start + (ziel - start) * (1 - Math.Pow(1 - anteil, 3));
            rad.RingHebe();
            return anteil < 1;
        }
    }

    /// <summary>
    /// State of the network tab, covering its content, the live status line and swipe tracking.
    /// stufe is 0 while undecided, 1 after a short downward swipe, 2 after a long one and -1 after
    /// an upward one.
    /// </summary>
    private sealed class NetzlascheZustand
    {
        public TextBlock zustand = null!;
        public App app = null!;
        public Empfangsraten messung = null!;
        public Button lasche = null!;
        public DispatcherTimer takt = null!;
        public Point? start;
        public int stufe;

        /// <summary>
        /// Builds fresh tab content around the shared status TextBlock. An Avalonia control can
        /// have only one parent, so the block is removed from the previous panel before it is added
        /// again.
        /// </summary>
        internal Control ErstelleInhalt(bool offen)
        {
            var zeile = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
            var bild = Uebersicht.Zeichenbild();
            if (bild is not null)
            {
                zeile.Children.Add(new Image { Source = bild, Width = 28, Height = 28 });
            }
            else
            {
                // Without a bitmap image a drawn fallback symbol is used.
                zeile.Children.Add(Symbol.Zeichne("M5.6,4 H8.4 A1.6,1.6 0 0 1 10,5.6 V8.4 A1.6,1.6 0 0 1 8.4,10 H5.6 A1.6,1.6 0 0 1 4,8.4 V5.6 A1.6,1.6 0 0 1 5.6,4 Z M14,7 A3,3 0 1 0 20,7 A3,3 0 1 0 14,7 Z M5.6,14 H8.4 A1.6,1.6 0 0 1 10,15.6 V18.4 A1.6,1.6 0 0 1 8.4,20 H5.6 A1.6,1.6 0 0 1 4,18.4 V15.6 A1.6,1.6 0 0 1 5.6,14 Z M15.6,14 H18.4 A1.6,1.6 0 0 1 20,15.6 V18.4 A1.6,1.6 0 0 1 18.4,20 H15.6 A1.6,1.6 0 0 1 14,18.4 V15.6 A1.6,1.6 0 0 1 15.6,14 Z", Skin.Action, 17, 1.7));
            }
            // The second glyph differs between the open and closed states.
            zeile.Children.Add(Symbol.Zeichne(offen ? "M7,14.5 L12,9.5 L17,14.5" : "M7,9.5 L12,14.5 L17,9.5", Skin.Subtle, 14, 2));
            zustand.IsVisible = offen;
            if (zustand.Parent is Panel eltern)
            {
                eltern.Children.Remove(zustand);
            }
            var inhalt = new StackPanel { Spacing = 1 };
            inhalt.Children.Add(zeile);
            inhalt.Children.Add(zustand);
            return inhalt;
        }

        internal void AktualisiereZustand()
        {
            var sitzung = app._sitzung;
            // Rates are measured against a monotonic time in seconds. A null result means no rates
            // are known, and then bitrate and fps are left out.
            var raten = messung.Messe(sitzung?.Empfangsmesswerte, (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
            var pfad = sitzung?.Netzdetails;
            // Any Kuerzel other than relay, vpn or direkt falls back to the Stun text key.
            var weg = pfad is null
                ? null
                : DesktopText("T.Netzweg.Kurz." + (pfad.Kuerzel switch
                {
                    "relay" => "Relay",
                    "vpn" => "Vpn",
                    "direkt" => "Direkt",
                    _ => "Stun",
                }));
            var teile = new List<string>();
            if (weg is not null)
            {
                teile.Add(weg);
            }
            if (raten is { } werte)
            {
                teile.Add($"{werte.Item1:0.0} Mbit/s");
                teile.Add($"{werte.Item2:0} fps");
            }
            zustand.Text = string.Join(" · ", teile);
            // The line is hidden when neither a path nor rates are known.
            zustand.IsVisible = teile.Count > 0;
        }

        internal void BeiTakt(object? sender, EventArgs e) => AktualisiereZustand();

        /// <summary>
        /// The refresh timer runs only while the tab is open. One immediate update avoids waiting
        /// for the first tick.
        /// </summary>
        internal void SetzeOffen(bool offen)
        {
            lasche.Background = offen ? Skin.Selected : Skin.Leiste;
            lasche.BorderBrush = offen ? Skin.Action : Skin.BorderSoft;
            lasche.Content = ErstelleInhalt(offen);
            if (offen)
            {
                AktualisiereZustand();
                takt.Start();
                return;
            }
            takt.Stop();
        }

        /// <summary>
        /// Records the press position in top-level coordinates and resets the gesture.
        /// </summary>
        internal void BeiDruck(object? sender, PointerPressedEventArgs e)
        {
            start = e.GetPosition(null);
            stufe = 0;
        }

        /// <summary>
        /// The first 22 px decide the direction. Down past 22 reports a swipe down, and continuing
        /// past 110 px from the press calls LascheWeiter once and ends tracking. Up past 22 reports
        /// a swipe up and ends tracking at once.
        /// </summary>
        internal void BeiBewegung(object? sender, PointerEventArgs e)
        {
            if (start is not { } anfang)
            {
                return;
            }
            var dy = e.GetPosition(null).Y - anfang.Y;
            if (stufe == 0 && dy > 22)
            {
                stufe = 1;
                LascheGestreift?.Invoke(true);
                return;
            }
            if (stufe == 0 && dy < -22)
            {
                stufe = -1;
                start = null;
                LascheGestreift?.Invoke(false);
                return;
            }
            if (stufe == 1 && dy > 110)
            {
                stufe = 2;
                start = null;
                LascheWeiter?.Invoke();
            }
        }

        internal void BeiLoslassen(object? sender, PointerReleasedEventArgs e)
        {
            start = null;
            // A release after any recognized swipe is marked handled, while a plain tap (stufe 0)
            // is left unhandled.
            if (stufe != 0)
            {
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Window listing connection figures in two-column rows. Each row's value TextBlock is kept in
    /// a field and rewritten on each timer tick.
    /// </summary>
    private sealed class VerbindungsdetailsFenster
    {
        public Window fenster = null!;
        public StackPanel inhalt = null!;
        public App app = null!;
        public TextBlock weg = null!;
        public TextBlock kandidaten = null!;
        public Empfangsraten messung = null!;
        public TextBlock rate = null!;
        public TextBlock fps = null!;
        public TextBlock aufloesung = null!;
        public TextBlock codec = null!;
        public TextBlock dauer = null!;
        public TextBlock luecken = null!;
        public DispatcherTimer takt = null!;

        internal void Schliesse() => fenster.Close();

        /// <summary>
        /// Appends a row with a 190 px title column and returns the value block, which the caller
        /// stores for later updates.
        /// </summary>
        internal TextBlock Zeile(string titel)
        {
            var wert = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Skin.Ink };
            var zeile = new Grid { ColumnDefinitions = new ColumnDefinitions("190,*"), ColumnSpacing = 16 };
            zeile.Children.Add(Werkzeugtext(titel));
            Grid.SetColumn(wert, 1);
            zeile.Children.Add(wert);
            inhalt.Children.Add(zeile);
            return wert;
        }

        internal void Aktualisiere()
        {
            var sitzung = app._sitzung;
            var messwerte = sitzung?.Empfangsmesswerte;
            var pfad = sitzung?.Netzdetails;
            var unbekannt = DesktopText("T.Details.Unbekannt");
            weg.Text = pfad is null
                ? unbekannt
                : DesktopText("T.Netzweg.Kurz." + (pfad.Kuerzel switch
                {
                    "relay" => "Relay",
                    "vpn" => "Vpn",
                    "direkt" => "Direkt",
                    _ => "Stun",
                }));
            // Shows the local and remote candidate type and address, joined by a double arrow.
            kandidaten.Text = pfad is null ? unbekannt : $"{pfad.EigeneArt} {pfad.EigeneAdresse} ↔ {pfad.FremdeArt} {pfad.FremdeAdresse}";
            var raten = messung.Messe(messwerte, (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
            rate.Text = raten is { } mbit ? $"{mbit.Item1:0.00} Mbit/s" : unbekannt;
            fps.Text = raten is { } bilder ? $"{bilder.Item2:0.0} fps" : unbekannt;
            // Resolution and codec are shown only once a frame bitmap exists for a live session.
            aufloesung.Text = sitzung is not null && app._bitmap is { } bild
                ? $"{bild.PixelSize.Width} × {bild.PixelSize.Height}"
                : unbekannt;
            codec.Text = sitzung is not null && app._bitmap is not null ? "H.264" : unbekannt;
            // Whole hours, so a session over a day does not start again at 00.
            dauer.Text = sitzung?.VerbundenSeit is { } seit && DateTimeOffset.UtcNow - seit is var lauf
                ? $"{(int)lauf.TotalHours:00}:{lauf:mm\\:ss}"
                : unbekannt;
            // Missing packets are shown only after some packets were counted, so a fresh session
            // reads as unknown rather than 0.
            luecken.Text = messwerte is { Pakete: > 0L } empfang
                ? empfang.FehlendePakete.ToString("N0")
                : unbekannt;
        }

        internal void BeiTakt(object? sender, EventArgs e) => Aktualisiere();

        /// <summary>
        /// Stops the timer and clears the app's reference only if it still points to this window,
        /// so a newer details window stays registered.
        /// </summary>
        internal void BeiGeschlossen(object? sender, EventArgs e)
        {
            takt.Stop();
            if (ReferenceEquals(app._desktopVerbindungsfenster, fenster))
            {
                app._desktopVerbindungsfenster = null;
            }
        }
    }

    private sealed partial class Geraetelistenanzeige
    {
        /// <summary>
        /// Each device row is paired with its action surface. warSchmal stays null until a width
        /// state has been recorded.
        /// </summary>
        public List<(Geraetezeile, Aktionsflaeche)> zeilen = null!;
        public App app = null!;
        public Border details = null!;
        public StackPanel liste = null!;
        public TextBox suche = null!;
        public Control aktion = null!;
        public bool? warSchmal;
        public Grid raster = null!;
    }
}
