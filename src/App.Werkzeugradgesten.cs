/*
 * Runs a horizontal tool wheel and, below it, a second ring of sub-entries. Each strip has a
 * fractional position (stand, ringStand). Every change to that position calls SpurHebe or
 * RingHebe, which place, scale and fade each tile by its wrapped distance from the centre. Timer
 * loops at 16 ms animate opening, snapping and a short pulse, and most of them keep a handle so
 * that a newer animation can dispose an older one. Taps and vertical swipes activate the centre
 * entry, open a sub-page, go back or close; pages arrive through the delegates wired in
 * Anschliessen, and ladestand tells late answers apart from current ones.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App
{
    /// <summary>
    /// Maps istVollbild true to Normal and false to FullScreen; istVollbild itself is not changed here.
    /// </summary>
    static void VollbildUmschalten(Window fenster, bool istVollbild) =>
        fenster.WindowState = istVollbild ? WindowState.Normal : WindowState.FullScreen;

    // The tool wheel: its state, and the drawing and gesture code that runs on it.
    private sealed partial class Werkzeugrad
    {
    public App app = null!;
    public Border huelle = null!;
    public Canvas flaeche = null!, ring = null!;
    public Control beschriftung = null!;
    public TextBlock ringTitel = null!, ringHinweis = null!;
    public ScrollViewer ringLesen = null!;
    public Control? grossLesen;
    public global::Avalonia.Controls.Shapes.Path bogen = null!, trenner = null!;
    public List<Border> kacheln = new(), ringKacheln = new();
    public IReadOnlyList<Button> knoepfe = [];
    public List<Unterpunkt> punkte = new();
    public Ringseite? seite;
    /// <summary>
    /// Earlier pages, each paired with the ring position it was left at, so going back restores
    /// both the page and its rotation.
    /// </summary>
    public Stack<(Ringseite, double)> rueckweg = new();
    public Ringstand ladestand = new();
    /// <summary>
    /// Number of wheel positions used for wrapping; the integer modulo in the index calculations
    /// needs it to be positive when a tap resolves an index.
    /// </summary>
    public int anzahl;
    public string? mitteName;
    public bool istOffen, ringOffen, oeffnend, gedreht, senkrecht, ringGedreht, ringSenkrecht;
    /// <summary>
    /// stand and ringStand are fractional tile indices at the centre; einflug, ringAuf and puls run
    /// from 0 to 1; tempo is horizontal drag speed in pixels per millisecond.
    /// </summary>
    public double stand, ringStand, einflug, ringAuf, puls, standBeiDruck, ringStandBeiDruck, tempo, letzteX;
    public long letzteZeit;
    public Point? druck, ringDruck;
    public IDisposable? flug, raste, ringFlug, ringRaste, zu;
    public Action schliessen = null!, zeigeRad = null!;
    public Action? fokussiereAktuelle, starteEinflug, versteckeNachAusflug;
    public EventHandler<SizeChangedEventArgs>? beiGroessenwechsel;
    public Action<int>? werkzeugAuswahl, werkzeugFokus;

    /// <summary>Hooks the gestures, keys and size changes and hands the ring pages to the app.</summary>
    internal void Anschliessen()
    {
        flaeche.PointerPressed += FlaecheGedrueckt;
        flaeche.PointerMoved += FlaecheBewegt;
        flaeche.PointerReleased += FlaecheLosgelassen;
        flaeche.PointerCaptureLost += FlaecheFangVerloren;
        flaeche.SizeChanged += FlaecheGroesse;
        ring.PointerPressed += RingGedrueckt;
        ring.PointerMoved += RingBewegt;
        ring.PointerReleased += RingLosgelassen;
        ring.PointerCaptureLost += RingFangVerloren;
        ring.SizeChanged += RingGroesse;
        huelle.KeyDown += BeiTaste;
        huelle.AttachedToVisualTree += BeiAngehaengt;
        huelle.DetachedFromVisualTree += BeiAbgehaengt;
        // These delegates let outside code close, open, select by index and focus by index without
        // calling the private methods directly.
        schliessen = Einklappen;
        zeigeRad = Oeffne;
        werkzeugAuswahl = ZeigeRing;
        werkzeugFokus = SetzeStand;
        // The app receives hooks for forward navigation, for refreshing a page in place, and a
        // factory that returns a callback bound to the current request.
        app._ringFortsetzen = RingAntwort;
        app._ringAktualisieren = AntwortAnkommen;
        app._ringAntwort = RingBeantwortung;
    }

    // Die mittlere Kachel ist der digitale Zeigefinger: an ihr steht, welcher Punkt wirklich ausgelöst wird.
    void Fokushebe()
    {
        for (var n = 0; n < kacheln.Count; n++)
        {
            // A tile counts as centred while it is less than half a step from the centre.
            kacheln[n].Background = Kachelgrund(Math.Abs(Verschiebung(n)) < 0.5);
        }
    }

    bool IstMitte(TextBlock t) => t.Text == mitteName;

    double Verschiebung(int i)
    {
        // C# % keeps the sign of the dividend, so the two corrections fold the result into
        // -anzahl/2..anzahl/2. Example: anzahl 8, stand 7, i 0 gives -7, then +8 gives 1, so tile
        // 0 sits one step right of centre.
        var d = (i - stand) % anzahl;
        if (d > anzahl / 2d) { d -= anzahl; }
        if (d < -anzahl / 2d) { d += anzahl; }
        return d;
    }

    internal void SpurHebe()
    {
        var mitte = flaeche.Bounds.Width / 2;
        for (var n = 0; n < kacheln.Count; n++)
        {
            var k = kacheln[n];
            var abstand = Verschiebung(n);
            var weg = Math.Abs(abstand);
            // Tiles 2.6 or more steps away are hidden and skip layout.
            var sichtbar = weg < 2.6;
            double x, y, groesse, sicht;
            if (sichtbar)
            {
                // Outer tiles start opening later, by 0.16 per step of distance (capped at two).
                // Example: einflug 0.5 gives 0.66 for the centre tile and 0.34 for a tile two
                // steps out.
                var lage = Math.Min(2, Math.Round(weg));
                var offen = Math.Clamp(einflug * 1.32 - 0.16 * lage, 0, 1);
                // Opening uses the spring curve; closing uses a square, so tiles accelerate as
                // they leave.
                var s = oeffnend ? Federkurve(offen) : offen * offen;
                var tuerx = mitte + abstand * RadAbstand - k.Width / 2;
                // The resting line is a parabola: offset 0 sits at 26, ±1 at 18 and ±2 at -6
                // (times RadMass), so outer tiles sit higher.
                var tuery = (26 - 8 * abstand * abstand) * RadMass;
                var augex = mitte - k.Width / 2;
                var augey = -58 * RadMass;
                // Each tile moves from a point centred above the wheel to its resting spot, in
                // proportion to s.
                x = augex + (tuerx - augex) * s;
                y = augey + (tuery - augey) * s;
                // Scale starts at 1.18 in the centre and loses 0.24 per step, with a floor of 0.6.
                // Example: two steps out gives 0.7. During fly-in it is further multiplied by 0.25
                // to 1.
                groesse = Math.Max(0.6, 1.18 - 0.24 * weg) * (0.25 + 0.75 * s);
                // Opacity is 1 within half a step. It falls from 0.92 to 0.72 across the next
                // step, then from 0.5 by 0.4 per step (0.1 at distance 2.5). It is also tied to
                // the opening progress.
                sicht = (weg < 0.5 ? 1 : weg < 1.5 ? 0.92 - 0.2 * (weg - 0.5) : Math.Max(0, 0.5 - 0.4 * (weg - 1.5)))
                    * Math.Clamp(offen * 1.4, 0, 1);
            }
            else
            {
                x = mitte; y = 0; groesse = 0.6; sicht = 0;
            }
            k.IsVisible = sichtbar;
            if (k.IsVisible)
            {
                Canvas.SetLeft(k, x);
                Canvas.SetTop(k, y);
                // The centred tile swells by up to 0.12 and returns to normal as puls runs from 0
                // to 1.
                groesse += weg < 0.5 ? 0.12 * Math.Sin(puls * Math.PI) : 0;
                if (k.RenderTransform is ScaleTransform ss) { ss.ScaleX = groesse; ss.ScaleY = groesse; }
                k.Opacity = sicht;
            }
        }
        flaeche.Height = RadHoehe;
        Fokushebe();
    }

    void Fliegeauf(double ziel, double ms, Action? danach = null)
    {
        // Disposing the running flight before starting lets a reversal begin from the current
        // einflug, so the wheel does not jump.
        flug?.Dispose();
        var start = einflug;
        oeffnend = ziel > start;
        var uhr = Stopwatch.StartNew();
        flug = DispatcherTimer.Run(() =>
        {
            var t = Math.Min(1, uhr.Elapsed.TotalMilliseconds / ms);
            einflug = start + (ziel - start) * Federkurve(t);
            SpurHebe();
            if (t < 1) { return true; }
            // Once a closing flight ends, the surface is hidden so it no longer takes pointer
            // input.
            if (!istOffen) { flaeche.IsVisible = false; }
            danach?.Invoke();
            return false;
        }, TimeSpan.FromMilliseconds(16));
    }

    void FlaecheGroesse(object? a, SizeChangedEventArgs e) => SpurHebe();

    void Einrasten(double ziel, double ms = 220)
    {
        raste?.Dispose();
        var start = stand;
        var uhr = Stopwatch.StartNew();
        raste = DispatcherTimer.Run(() =>
        {
            var t = Math.Min(1, uhr.Elapsed.TotalMilliseconds / ms);
            // Cubic ease-out. Example: at t = 0.5 the position has covered 0.875 of the distance.
            var k = 1 - Math.Pow(1 - t, 3);
            stand = start + (ziel - start) * k;
            SpurHebe();
            return t < 1;
        }, TimeSpan.FromMilliseconds(16));
    }

    void Pulsiere()
    {
        var pulsUhr = Stopwatch.StartNew();
        // No handle is kept, so each call runs its own 300 ms timer that writes puls.
        DispatcherTimer.Run(() =>
        {
            puls = Math.Min(1, pulsUhr.Elapsed.TotalMilliseconds / 300);
            SpurHebe();
            return puls < 1;
        }, TimeSpan.FromMilliseconds(16));
    }

    double RingHoehe()
    {
        var top = TopLevel.GetTopLevel(flaeche);
        // The result is a third of the window height minus the wheel height plus 40, clamped to
        // 112..172 and then scaled. The height falls back to 800 when there is no top level.
        return Math.Clamp((top?.Bounds.Height ?? 800) / 3 - RadHoehe + 40, 112, 172) * RadMass;
    }

    double RingVerschiebung(int i)
    {
        // Max(1, …) keeps an empty page from taking a modulo by zero.
        var m = Math.Max(1, punkte.Count);
        var d = (i - ringStand) % m;
        if (d > m / 2d) { d -= m; }
        if (d < -m / 2d) { d += m; }
        return d;
    }

    internal void RingHebe()
    {
        // Before the ring has been measured, the wheel's width gives the centre.
        var mitte = (ring.Bounds.Width > 0 ? ring.Bounds.Width : flaeche.Bounds.Width) / 2;
        // Turns the linear ringAuf into a cubic ease-out for height, drop and fade.
        var offen = 1 - Math.Pow(1 - Math.Clamp(ringAuf, 0, 1), 3);
        ring.Height = RingHoehe() * offen;
        ring.IsVisible = ringAuf > 0;
        beschriftung.IsVisible = ring.IsVisible;
        if (seite is { } s)
        {
            ringTitel.Text = s.Titel;
            // The double modulo maps negative positions into range. Example: 4 entries and
            // ringStand -1 give (-1 + 4) % 4 = 3.
            var mitteIndex = punkte.Count == 0 ? 0 : ((int)Math.Round(ringStand) % punkte.Count + punkte.Count) % punkte.Count;
            var markierungstext = punkte.Count > mitteIndex ? punkte[mitteIndex].Beschreibung : null;
            // The page hint and the centred entry's description are joined; blank texts are
            // dropped, and identical texts appear only once.
            var text = string.Join("\n", new[] { s.Hinweis, markierungstext }
                .Where(t => !string.IsNullOrWhiteSpace(t)).Distinct());
            ringHinweis.Text = text;
            ringLesen.IsVisible = !string.IsNullOrEmpty(text);
        }
        for (var n = 0; n < ringKacheln.Count; n++)
        {
            var k = ringKacheln[n];
            var d = RingVerschiebung(n);
            var weg = Math.Abs(d);
            k.IsVisible = weg < 2.6 && offen > 0.01;
            if (k.IsVisible)
            {
                Canvas.SetLeft(k, mitte + d * RingAbstand - k.Width / 2);
                // While opening, tiles slide down from 46 × RadMass above their line.
                Canvas.SetTop(k, RingY(d) - 46 * RadMass * (1 - offen));
                var groesse = Math.Max(0.62, 1.04 - 0.20 * weg) * (0.5 + 0.5 * offen);
                if (k.RenderTransform is ScaleTransform ss) { ss.ScaleX = groesse; ss.ScaleY = groesse; }
                // Relies on ringKacheln and punkte being built together in RingZeige, so index n
                // matches in both. Inactive entries are drawn at 55 % strength.
                k.Opacity = (weg < 0.5 ? 1 : weg < 1.5 ? 0.90 : 0.42) * offen * (punkte[n].Aktiv ? 1 : 0.55);
                k.Background = Kachelgrund(weg < 0.5);
            }
        }
        var bahn = new StreamGeometry();
        using (var ctx = bahn.Open())
        {
            // The arc is a polyline 42 × RadMass below the tile line. The loop bound 3.21 leaves
            // room for rounding in the repeated 0.2 steps, so the end near 3.2 is still drawn.
            ctx.BeginFigure(new Point(mitte - 3.2 * RingAbstand, RingY(3.2) + 42 * RadMass), false);
            for (var d = -3.0; d <= 3.21; d += 0.2)
            {
                ctx.LineTo(new Point(mitte + d * RingAbstand, RingY(d) + 42 * RadMass));
            }
            ctx.EndFigure(false);
        }
        bogen.Data = bahn;
        bogen.Opacity = offen * 0.9;
        var trennung = new StreamGeometry();
        using (var ctx = trennung.Open())
        {
            // The separator is built the same way, with finer 0.1 steps out to about 2.4.
            ctx.BeginFigure(new Point(mitte - 2.4 * RingAbstand, TrennerY(2.4)), false);
            for (var d = -2.3; d <= 2.41; d += 0.1)
            {
                ctx.LineTo(new Point(mitte + d * RingAbstand, TrennerY(d)));
            }
            ctx.EndFigure(false);
        }
        trenner.Data = trennung;
        trenner.Opacity = offen;
    }

    /// <summary>
    /// Builds a tile with an icon and a name label of at most two lines, plus a chevron when the
    /// entry has children.
    /// </summary>
    Border RingKachel(Unterpunkt p, int index)
    {
        var figur = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        figur.Children.Add(Symbol.Zeichne(p.Symbol, HudSymbol, 24, 1.4));
        var namenskarte = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#D90B1220")), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(3, 1),
            Child = new TextBlock
            {
                Text = p.Titel, Foreground = HudSchrift, FontSize = 10, FontWeight = FontWeight.Regular,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                MaxWidth = 84 * RadMass, MaxLines = 2, TextTrimming = TextTrimming.WordEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        };
        figur.Children.Add(namenskarte);
        if (p.Kinder is not null)
        {
            figur.Children.Add(Symbol.Zeichne("M7,9.5 L12,14.5 L17,9.5", HudSymbol, 12, 1.8));
        }
        // Hit testing is off, so presses fall through to the ring canvas gestures. Activation
        // through the tile's own action goes to ZeigeRingunterpunkt with this tile's index.
        var gehalten = new Aktionsflaeche
        { Width = 86 * RadMass, Height = 86 * RadMass, Child = figur, IsHitTestVisible = false,
            RenderTransformOrigin = RelativePoint.Center, RenderTransform = new ScaleTransform(1, 1),
            IsEnabled = p.Aktiv, Ausfuehren = () => ZeigeRingunterpunkt(index) };
        AutomationProperties.SetName(gehalten, p.Titel);
        gehalten.Classes.Add("rad"); AutomationProperties.SetHelpText(gehalten, p.Beschreibung ?? p.Titel);
        // Focusing a tile stops any running ring snap.
        gehalten.GotFocus += (_, _) => ringRaste?.Dispose();
        return gehalten;
    }

    void RingAnimiere(bool auf, Action? danach = null)
    {
        // ringOffen takes its target value at once, so checks made during the animation already
        // see the new state.
        ringOffen = auf;
        ringFlug?.Dispose();
        var start = ringAuf;
        var ziel = auf ? 1d : 0d;
        // Opening takes 320 ms and closing 220 ms, both scaled by Zeitlupe; progress is linear and
        // RingHebe applies the easing.
        var ms = (auf ? 320 : 220) * Zeitlupe;
        var uhr = Stopwatch.StartNew();
        ringFlug = DispatcherTimer.Run(() =>
        {
            var t = Math.Min(1, uhr.Elapsed.TotalMilliseconds / ms);
            ringAuf = start + (ziel - start) * t;
            RingHebe();
            if (t < 1)
            {
                return true;
            }
            danach?.Invoke();
            return false;
        }, TimeSpan.FromMilliseconds(16));
    }

    void RingBewege(double ziel)
    {
        var start = ringStand;
        var ms = 220 * Zeitlupe; var uhr = Stopwatch.StartNew();
        ringRaste?.Dispose();
        ringRaste = DispatcherTimer.Run(() =>
        {
            var t = Math.Min(1, uhr.Elapsed.TotalMilliseconds / ms);
            ringStand = start + (ziel - start) * Federkurve(t);
            RingHebe();
            return t < 1;
        }, TimeSpan.FromMilliseconds(16));
    }

    void RingZurueck()
    {
        // Dropping the current request makes answers that are still pending fail their Gilt check.
        ladestand.Verwerfe();
        ringRaste?.Dispose();
        rueckweg.Clear();
        if (!ringOffen && ringAuf <= 0d)
        {
            return;
        }
        RingAnimiere(false, () =>
        {
            // If a new page reopened the ring during the close animation, its tiles must not be
            // removed.
            if (ringOffen)
            {
                return;
            }
            foreach (var altKachel in ringKacheln)
            {
                ring.Children.Remove(altKachel);
            }
            ringKacheln.Clear();
            punkte = new();
            seite = null;
        });
    }

    void RingRueckweg()
    {
        // Returns to the previous page at its saved position; with no history, the ring closes.
        if (rueckweg.TryPop(out var vorher))
        {
            RingZeige(vorher.Item1, vorher.Item2);
            return;
        }
        RingZurueck();
    }

    void RingZeige(Ringseite neu, double position = 0)
    {
        ladestand.Verwerfe(); ringRaste?.Dispose();
        foreach (var altKachel in ringKacheln) { ring.Children.Remove(altKachel); }
        ringKacheln.Clear();
        seite = neu;
        // A Zurück entry is appended only when there is history, and it calls RingRueckweg.
        punkte = rueckweg.Count > 0
            ? new(neu.Punkte.Append(new Unterpunkt(Sprache.T("Zurück"), "M14,5 L7,12 L14,19", RingRueckweg, true, null, null, false))) : neu.Punkte.ToList();
        ringStand = position;
        for (var n = 0; n < punkte.Count; n++) { var kachel = RingKachel(punkte[n], n); ringKacheln.Add(kachel); ring.Children.Add(kachel); }
        RingHebe();
        // After opening, keyboard focus goes to the tile at the rounded position.
        RingAnimiere(true, () => { if (ringOffen && ringKacheln.Count > 0) { ringKacheln[((int)Math.Round(ringStand) % ringKacheln.Count + ringKacheln.Count) % ringKacheln.Count].Focus(NavigationMethod.Tab); } });
    }

    void RingUnterseite()
    {
        if (!istOffen) { return; }
        var index = ((int)Math.Round(stand) % anzahl + anzahl) % anzahl;
        if (index < knoepfe.Count && knoepfe[index].IsEnabled && Untermenues.TryGetValue(knoepfe[index], out var holen))
        {
            // The title is the first TextBlock in the button's content panel, or empty if there is
            // none.
            var titel = ((knoepfe[index].Content as StackPanel)?.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault()?.Text ?? "");
            _ = ZeigeRingseiteAsync(titel, async () =>
            {
                var kinder = await holen();
                return new Ringseite(titel, kinder, null);
            }, false);
        }
    }

    void RingAntwort(Ringseite neu)
    {
        if (!istOffen) { return; }
        // Forward navigation: the current page and its position are saved before the new page
        // replaces it.
        if (seite is not null) { rueckweg.Push((seite, ringStand)); }
        RingZeige(neu);
    }

    void AntwortAnkommen(Ringseite neu)
    {
        if (!istOffen) { return; }
        // For a refreshed page, history is popped up to and including the entry with the same
        // title. Example: history A, B, current C, new page B leaves history A and shows B. If no
        // entry has that title, history ends empty.
        if (seite?.Titel != neu.Titel)
        {
            while (rueckweg.TryPop(out var vorher) && vorher.Item1.Titel != neu.Titel) { }
        }
        RingZeige(neu);
    }

    Action<Ringseite> RingBeantwortung()
    {
        // The request token is captured now, so the returned callback forwards only an answer to
        // this request, and only while the wheel is open.
        var anfrage = ladestand.Aktuell;
        return neu =>
        {
            if (istOffen && ladestand.Gilt(anfrage))
            {
                app._ringFortsetzen?.Invoke(neu);
            }
        };
    }

    void ZeigeRing(int i)
    {
        if (!istOffen || i < 0 || i >= knoepfe.Count || !knoepfe[i].IsEnabled) { return; }
        // Any snap is stopped and the tapped index becomes the centre at once before acting on it.
        raste?.Dispose(); stand = i; SpurHebe(); Pulsiere();
        if (Untermenues.TryGetValue(knoepfe[i], out _)) { RingUnterseite(); }
        else { knoepfe[i].RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); }
    }

    internal void ZeigeRingunterpunkt(int j)
    {
        if (!istOffen || !ringOffen || j < 0 || j >= punkte.Count)
        {
            return;
        }
        var p = punkte[j];
        if (!p.Aktiv)
        {
            return;
        }
        ringRaste?.Dispose(); ringStand = j; RingHebe(); Pulsiere();
        // An entry with children opens a sub-page instead of running an action.
        if (p.Kinder is { } holen) { _ = ZeigeRingseiteAsync(p.Titel, holen, true); return; }
        var anfrage = ladestand.Beginne();
        p.Tun();
        // The ring closes unless the entry asks to stay open or Tun moved ladestand to another
        // request.
        if (!p.OffenLassen && ladestand.Gilt(anfrage)) { schliessen(); }
    }

    void RingGedrueckt(object? sender, PointerPressedEventArgs e)
    {
        if (!istOffen || !ringOffen) { return; }
        ringRaste?.Dispose();
        ringDruck = e.GetPosition(ring);
        ringGedreht = false;
        ringSenkrecht = false;
        ringStandBeiDruck = ringStand;
        e.Pointer.Capture(ring);
        e.Handled = true;
    }

    void RingBewegt(object? sender, PointerEventArgs e)
    {
        if (ringDruck is not { } start) { return; }
        var pos = e.GetPosition(ring);
        var dx = pos.X - start.X;
        var dy = pos.Y - start.Y;
        if (!ringGedreht && !ringSenkrecht)
        {
            // Axis lock: the gesture becomes vertical after more than 12 px of dominant vertical
            // motion, or a rotation after 8 px horizontally (only with more than one entry). The
            // choice holds until release.
            if (Math.Abs(dy) > 12 && Math.Abs(dy) > Math.Abs(dx)) { ringSenkrecht = true; }
            else if (Math.Abs(dx) > 8 && punkte.Count > 1) { ringGedreht = true; }
        }
        if (ringGedreht)
        {
            // Dragging left increases ringStand, so the strip follows the finger.
            ringStand = ringStandBeiDruck - dx / RingAbstand;
            RingHebe();
            return;
        }
        // An upward swipe of more than 36 px goes back one page.
        if (ringSenkrecht && dy < -36)
        {
            ringDruck = null;
            e.Pointer.Capture(null);
            RingRueckweg();
        }
    }

    void RingLosgelassen(object? sender, PointerReleasedEventArgs e)
    {
        if (ringDruck is not { } start) { return; }
        ringDruck = null;
        e.Pointer.Capture(null);
        e.Handled = true;
        if (!istOffen || !ringOffen) { return; }
        if (ringSenkrecht) { return; }
        if (ringGedreht)
        {
            RingBewege(Math.Round(ringStand));
            return;
        }
        // A tap's distance from the centre, in tile spacings, sets a rotation. Example: with
        // RingAbstand 90, a tap 100 px right gives round(1.11) = 1. Side tiles are brought to the
        // centre, and only a centre tap activates.
        var schritt = Math.Round((start.X - ring.Bounds.Width / 2) / RingAbstand);
        if (schritt != 0)
        {
            RingBewege(Math.Round(ringStand) + schritt);
            return;
        }
        var m = Math.Max(1, punkte.Count);
        ZeigeRingunterpunkt(((int)Math.Round(ringStand) % m + m) % m);
    }

    void RingGroesse(object? sender, SizeChangedEventArgs e) => RingHebe();

    void RingFangVerloren(object? sender, PointerCaptureLostEventArgs e) => ringDruck = null;

    void FlaecheGedrueckt(object? sender, PointerPressedEventArgs e)
    {
        if (!istOffen) { return; }
        // Pressing the wheel closes any open ring first.
        RingZurueck();
        raste?.Dispose();
        druck = e.GetPosition(flaeche);
        gedreht = false;
        senkrecht = false;
        standBeiDruck = stand;
        tempo = 0;
        letzteX = druck.Value.X;
        letzteZeit = Environment.TickCount64;
        e.Pointer.Capture(flaeche);
        e.Handled = true;
    }

    void FlaecheBewegt(object? sender, PointerEventArgs e)
    {
        if (druck is not { } start) { return; }
        var pos = e.GetPosition(flaeche);
        var x = pos.X;
        var dx = x - start.X;
        var dy = pos.Y - start.Y;
        var jetzt = Environment.TickCount64;
        if (jetzt > letzteZeit)
        {
            // Speed is a moving average that gives 0.3 weight to the newest sample; the update is
            // skipped when no millisecond has passed, which avoids dividing by zero.
            tempo = 0.7 * tempo + 0.3 * ((x - letzteX) / (jetzt - letzteZeit));
            letzteX = x;
            letzteZeit = jetzt;
        }
        if (!gedreht && !senkrecht)
        {
            if (Math.Abs(dy) > 12 && Math.Abs(dy) > Math.Abs(dx)) { senkrecht = true; }
            else if (Math.Abs(dx) > 8) { gedreht = true; }
        }
        if (gedreht)
        {
            stand = standBeiDruck - dx / RadAbstand;
            SpurHebe();
            return;
        }
        // A vertical swipe over 40 px opens the sub-page downwards if the ring is closed, or
        // closes the wheel upwards.
        if (senkrecht && Math.Abs(dy) > 40)
        {
            druck = null;
            e.Pointer.Capture(null);
            if (dy > 0)
            {
                if (!ringOffen) { RingUnterseite(); }
            }
            else
            {
                schliessen();
            }
        }
    }

    void FlaecheLosgelassen(object? sender, PointerReleasedEventArgs e)
    {
        if (druck is not { } start) { return; }
        druck = null;
        e.Pointer.Capture(null);
        e.Handled = true;
        if (!istOffen) { return; }
        if (senkrecht) { return; }
        if (gedreht)
        {
            // A release faster than 0.45 px/ms adds momentum of up to ±3 steps and uses a longer
            // 420 ms snap. Example: tempo 1.0 with RadAbstand 100 adds -2.6 steps.
            var schwung = Math.Abs(tempo) > 0.45 ? Math.Clamp(-tempo * 260 / RadAbstand, -3, 3) : 0;
            Einrasten(Math.Round(stand + schwung), schwung == 0 ? 220 : 420);
            return;
        }
        var mitte = flaeche.Bounds.Width / 2;
        // As in the ring, tapping a side tile rotates it to the centre, and a centre tap activates
        // the tile at the rounded, wrapped position.
        var schritt = Math.Round((start.X - mitte) / RadAbstand);
        if (schritt == 0)
        {
            ZeigeRing(((int)Math.Round(stand) % anzahl + anzahl) % anzahl);
            return;
        }
        Einrasten(Math.Round(stand) + schritt);
    }

    void FlaecheFangVerloren(object? sender, PointerCaptureLostEventArgs e) => druck = null;
    }
}
